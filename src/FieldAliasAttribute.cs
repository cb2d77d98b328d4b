/*
 * Tags a field with an alias name so code can find that field by its alias through reflection.
 */
using System;
using System.Reflection;

[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
public class FieldAliasAttribute : Attribute {
    public string AliasName;
    public FieldAliasAttribute(string alias) {
        this.AliasName = alias;
    }


    /// <summary>
    /// Checks the object's public fields in order and returns the first whose alias matches
    /// exactly, or null when none does.
    /// </summary>
    public static FieldInfo GetFieldInfoByAliasName(object obj, string aliasName) {
        Type type = obj.GetType();
        FieldInfo[] fields = type.GetFields();
        foreach (FieldInfo field in fields) {
            FieldAliasAttribute[] aliases = field.GetCustomAttributes(typeof(FieldAliasAttribute), true) as FieldAliasAttribute[];
            if (aliases.Length > 0) {
                FieldAliasAttribute attr = aliases[0];
                if (attr.AliasName == aliasName) {
                    return field;
                }
            }
        }

        return null;
    }
}
