/*
 * Holds one message record and writes it to a JsonObject under "id", "type", "amount", "source"
 * and "message".
 */
using SimpleJson;
using ALRALOR;

public class serverMessage
{
    public int _amount;
    public string _type = string.Empty;
    public string _source = string.Empty;
    public string _msg = string.Empty;
    public string _id = string.Empty;

	public serverMessage()
	{
	}

    public void addMessage(string type, int amount, string source, string msg = "") {
        // The id is the timestamp divided by 1000, as text, so two messages in the same second
        // share an id.
        _id = (TimeUtils.GetTimeStamp() / 1000).ToString();
        _type = type;
        _amount = amount;
        _source = source;
        _msg = msg;
    }

    public void parseToJson(JsonObject obj) {
        obj.Add("id", _id);
        obj.Add("type", _type);
        obj.Add("amount", _amount);
        obj.Add("source", _source);
        obj.Add("message", _msg);
    }
}
