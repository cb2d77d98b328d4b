using System;
using System.Reflection;

[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
public class FieldAliasAttribute : Attribute {
    public string AliasName;
    public FieldAliasAttribute(string alias) {
        this.AliasName = alias;
    }


    /// <summary>
    /// Searches public fields only. Returns the first whose alias matches exactly (case-sensitive),
    /// or null when none does.
    /// </summary>
    public static FieldInfo GetFieldInfoByAliasName(object obj, string aliasName) {
        Type type = obj.GetType();
        FieldInfo[] fields = type.GetFields();
        foreach (FieldInfo filed in fields) {
            FieldAliasAttribute[] arr = filed.GetCustomAttributes(typeof(FieldAliasAttribute), true) as FieldAliasAttribute[];
            if (arr.Length > 0) {
                FieldAliasAttribute attr = arr[0];
                if (attr.AliasName == aliasName) {
                    return filed;
                }
            }
        }

        return null;
    }
}
