using System.Collections.Generic;
using System.Text;
using SimpleJson;

namespace VallaNex
{
    /// <summary>
    /// One chat frame: a line of UTF-8 JSON {"room": ..., "message": {...}} ended by '\n'.
    /// Commands carry their name under "command" in the message.
    /// </summary>
    public class ChatMessage
    {
        public string Room;
        public JsonObject MessageJson;

        public ChatMessage(string room, JsonObject messageJson)
        {
            Room = room;
            MessageJson = messageJson ?? new JsonObject();
        }

        /// <summary>A command message: data's keys plus "command".</summary>
        public static ChatMessage CreateCommand(string room, string command, JsonObject data)
        {
            JsonObject json = new JsonObject();
            if (data != null)
            {
                foreach (var kv in data)
                {
                    json[kv.Key] = kv.Value;
                }
            }
            json["command"] = command;
            return new ChatMessage(room, json);
        }

        public byte[] Serialize()
        {
            JsonObject frame = new JsonObject();
            frame["room"] = Room;
            frame["message"] = MessageJson;
            return Encoding.UTF8.GetBytes(frame.ToString() + "\n");
        }

        /// <summary>
        /// Splits received bytes into frames. An unfinished last line is kept in overflow and put
        /// in front of the next data.
        /// </summary>
        public static List<ChatMessage> ParseMessages(byte[] data, ref byte[] overflow)
        {
            List<byte> bytes = new List<byte>();
            if (overflow != null)
            {
                bytes.AddRange(overflow);
            }
            bytes.AddRange(data);
            List<ChatMessage> result = new List<ChatMessage>();
            int start = 0;
            for (int i = 0; i < bytes.Count; i++)
            {
                if (bytes[i] != (byte)'\n')
                {
                    continue;
                }
                string line = Encoding.UTF8.GetString(bytes.GetRange(start, i - start).ToArray()).Trim();
                start = i + 1;
                if (line.Length == 0)
                {
                    continue;
                }
                JsonObject frame = line.ToJson();
                result.Add(new ChatMessage(frame.GetString("room", string.Empty), frame.GetJson("message")));
            }
            overflow = start < bytes.Count ? bytes.GetRange(start, bytes.Count - start).ToArray() : null;
            return result;
        }
    }
}
