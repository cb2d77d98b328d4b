using System.Collections;
using System.Text.Json;

/// <summary>
/// Decodes JSON into plain collections: objects become JsonHashtable (key order kept), arrays
/// ArrayList, whole numbers boxed int (long when too large), other numbers float.
/// </summary>
public static class JsonUtils
{
    /// <summary>
    /// Null when the text is not valid JSON.
    /// </summary>
    public static object jsonDecode(string json)
    {
        try
        {
            using (JsonDocument doc = JsonDocument.Parse(json))
            {
                return Convert(doc.RootElement);
            }
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static object Convert(JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                JsonHashtable table = new JsonHashtable();
                foreach (JsonProperty p in e.EnumerateObject())
                {
                    table[p.Name] = Convert(p.Value);
                }
                return table;
            case JsonValueKind.Array:
                ArrayList list = new ArrayList();
                foreach (JsonElement item in e.EnumerateArray())
                {
                    list.Add(Convert(item));
                }
                return list;
            case JsonValueKind.String:
                return e.GetString();
            case JsonValueKind.Number:
                int i;
                if (e.TryGetInt32(out i))
                {
                    return i;
                }
                long l;
                if (e.TryGetInt64(out l))
                {
                    return l;
                }
                return (float)e.GetDouble();
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            default:
                return null;
        }
    }
}
