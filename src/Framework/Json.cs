using System;
using System.Collections.Generic;

namespace SelnoRa.Framework.Json
{
    public abstract class JsonObject
    {
        public abstract string String();
    }

    public class JsonMap : JsonObject
    {
        public JsonMembers Members { get; } = new JsonMembers();
        public override string String() { throw new NotImplementedException(); }
    }

    public class JsonMembers : List<KeyValuePair<string, JsonObject>>
    {
        public void Add(string name, JsonObject value) { Add(new KeyValuePair<string, JsonObject>(name, value)); }
    }

    public class JsonArray : JsonObject
    {
        public List<JsonObject> Members { get; } = new List<JsonObject>();
        public override string String() { throw new NotImplementedException(); }
    }

    public class JsonString : JsonObject
    {
        public JsonString(string value) { throw new NotImplementedException(); }
        public override string String() { throw new NotImplementedException(); }
    }

    public class JsonInt : JsonObject
    {
        public JsonInt(int value) { throw new NotImplementedException(); }
        public override string String() { throw new NotImplementedException(); }
    }
}
