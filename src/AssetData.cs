/*
 * A ScriptableObject that holds a list of T, filled either from a list of ready objects or from a
 * JSON string. ParseRawManual decodes the JSON and passes each top-level value to ConvertData,
 * which builds a new T by reflection and sets its public fields by key name or by alias. Arrays of
 * string, int or float are converted from ArrayList; other values are assigned as they are. Both
 * fill methods clear the list first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public class AssetData<T> : ScriptableObject
{
    public List<T> dataList = new List<T>();

    public System.Type DataType()
    {
        return typeof ( T );
    }

    /// <summary>
    /// Each item is cast to T, so an item of another type throws partway through and leaves only
    /// the items added before it.
    /// </summary>
    public void FillWithList ( List<object> list )
    {
        dataList.Clear();
        foreach ( object v in list )
        {
            dataList.Add( (T)v );
        }
    }

    public virtual void ParseRawManual ( string jsonString )
    {
        dataList.Clear();
        JsonHashtable json = JsonUtils.jsonDecode( jsonString ) as JsonHashtable;
        // Only the values of the top-level object are used; its keys are ignored.
        foreach ( object go in json.ValueList )
        {
            dataList.Add( (T)ConvertData( go ) );
        }
    }

    protected virtual object ConvertData ( object go )
    {
        System.Collections.Hashtable o = go as Hashtable;

        System.Type datatype = DataType();
        // CreateInstance needs T to be a value type or have a public parameterless constructor.
        object outputObject = System.Activator.CreateInstance( datatype );

        foreach ( string p in o.Keys )
        {
            // GetField finds only public fields whose name matches the key exactly, including
            // case.
            FieldInfo field = datatype.GetField( p );
            if ( field == null )
            {
                field = FieldAliasAttribute.GetFieldInfoByAliasName( outputObject, p );
            }
            if ( field == null )
            {
                // An unknown key is logged and skipped; the remaining keys still load.
                UnityEngine.Debug.LogError ( datatype + " has no field named " + p + " !(Did you use a correct FieldAlias?)");
            }
            else
            {
                object fielddata = o[p];

                // An ArrayList goes into a field only if the field is string[], int[] or float[];
                // for any other field type it is not set.
                if ( fielddata is System.Collections.ArrayList )
                {
                    if ( field.FieldType == typeof( System.String[] ) )
                    {
                        string[] arr = (string[])( fielddata as System.Collections.ArrayList ).ToArray( typeof( System.String ) );
                        field.SetValue( outputObject, arr );
                    }
                    else if ( field.FieldType == typeof( int[] ) )
                    {
                        int[] arr = (int[])( fielddata as System.Collections.ArrayList ).ToArray( typeof( int ) );
                        field.SetValue( outputObject, arr );
                    }
                    else if ( field.FieldType == typeof( float[] ) )
                    {
                        float[] arr = (float[])( fielddata as System.Collections.ArrayList ).ToArray( typeof( float ) );
                        field.SetValue( outputObject, arr );
                    }
                }
                else
                {
                    // SetValue throws ArgumentException if the decoded value's type cannot be
                    // assigned to the field.
                    field.SetValue( outputObject, fielddata );
                }
            }
        }

        return outputObject;
    }
}
