/*
 * Builds JSON text from a tree of value objects. Each subclass renders itself through String(),
 * and maps and arrays join their members' String() output with commas. Strings and map keys are
 * escaped through System.Text.Json, and integers are formatted culture-free.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SelnoRa.Framework.Json
{
    /// <summary>A JSON value; String() gives its JSON text.</summary>
    public abstract class JsonObject
    {
        public abstract string String();
    }

    /// <summary>A JSON object whose members keep the order they were added in.</summary>
    public class JsonMap : JsonObject
    {
        public JsonMembers Members { get; } = new JsonMembers();

        public override string String()
        {
            // Each key goes through the same quoting as string values, so quotes and control
            // characters inside names are escaped.
            return "{" + string.Join(",", Members.Select(m => JsonString.Quote(m.Key) + ":" + m.Value.String())) + "}";
        }
    }

    /// <summary>
    /// This is a list of pairs rather than a dictionary, so a repeated name is written twice and
    /// members keep their insertion order.
    /// </summary>
    public class JsonMembers : List<KeyValuePair<string, JsonObject>>
    {
        /// <summary>
        /// This two-argument Add lets collection initialisers be written as { { "name", value } }.
        /// </summary>
        public void Add(string name, JsonObject value) { Add(new KeyValuePair<string, JsonObject>(name, value)); }
    }

    public class JsonArray : JsonObject
    {
        public List<JsonObject> Members { get; } = new List<JsonObject>();

        public override string String()
        {
            return "[" + string.Join(",", Members.Select(m => m.String())) + "]";
        }
    }

    public class JsonString : JsonObject
    {
        private readonly string _value;

        public JsonString(string value) { _value = value; }
        public override string String() { return Quote(_value); }

        /// <summary>The string as a JSON literal, escaped; null gives null.</summary>
        internal static string Quote(string value) { return System.Text.Json.JsonSerializer.Serialize(value); }
    }

    public class JsonInt : JsonObject
    {
        private readonly int _value;

        public JsonInt(int value) { _value = value; }
        /// <summary>
        /// The invariant culture keeps the output valid JSON whatever the thread culture is. For
        /// example, -5 is always written as "-5".
        /// </summary>
        public override string String() { return _value.ToString(CultureInfo.InvariantCulture); }
    }
}
