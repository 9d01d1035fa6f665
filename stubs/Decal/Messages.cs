// Stand-in for Decal's network message types (Decal.Adapter, Decal.Interop.Filters): a
// message is backed by JSON that the host or a test writes; fields are read by name.
using System;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Decal.Interop.Filters
{
    public class MessageStruct
    {
        protected readonly JToken Token;
        public MessageStruct(JToken token) { Token = token; }

        /// <summary>A field: whole numbers come back as int (long when larger), text as string.</summary>
        public object this[string name]
        {
            get
            {
                var t = Token[name];
                if (t == null) return null;
                if (t.Type == JTokenType.Integer)
                {
                    long v = (long)t;
                    return v >= int.MinValue && v <= int.MaxValue ? (object)(int)v : v;
                }
                return ((JValue)t).Value;
            }
        }

        public T Value<T>(string name) => Token[name].ToObject<T>();
        public MessageStruct Struct(string name) => new MessageStruct(Token[name]);
        public MessageStruct Struct(int index) => new MessageStruct(Token[index]);
        public int Count => Token is JArray a ? a.Count : Token.Children().Count();

        /// <summary>The message's bytes, written as hex in the "raw" field.</summary>
        public byte[] RawData => Decal.Adapter.World.Hex((string)Token["raw"] ?? "");
    }
}

namespace Decal.Adapter
{
    public class Message : Decal.Interop.Filters.MessageStruct
    {
        public Message(JObject json) : base(json) { }
        public static Message Parse(string json) => new Message(JObject.Parse(json));
        public int Type => World.Int(Token["type"]);
    }
}
