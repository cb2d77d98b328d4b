using System.Collections;

/// <summary>
/// A Hashtable that also remembers the order in which keys were added (ValueList follows it).
/// </summary>
public class JsonHashtable : Hashtable
{
    private readonly ArrayList keyOrder = new ArrayList();

    public override void Add(object key, object value)
    {
        base.Add(key, value);
        keyOrder.Add(key);
    }

    public override object this[object key]
    {
        get { return base[key]; }
        set
        {
            if (!ContainsKey(key))
            {
                keyOrder.Add(key);
            }
            base[key] = value;
        }
    }

    public override void Remove(object key)
    {
        base.Remove(key);
        keyOrder.Remove(key);
    }

    public override void Clear()
    {
        base.Clear();
        keyOrder.Clear();
    }

    /// <summary>
    /// Keys in insertion order.
    /// </summary>
    public ArrayList KeyList
    {
        get { return new ArrayList(keyOrder); }
    }

    /// <summary>
    /// Values in insertion order.
    /// </summary>
    public ArrayList ValueList
    {
        get
        {
            ArrayList values = new ArrayList(keyOrder.Count);
            foreach (object key in keyOrder)
            {
                values.Add(base[key]);
            }
            return values;
        }
    }
}
