// Stand-in for the fastJSON library, which no registry here serves: only the members that
// CaltafenSerialize calls, handing the work on to System.Text.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace fastJSON
{
    public class JSONParameters
    {
        /// <summary>
        /// When set, objects that are not dictionaries or lists carry their type as "$type".
        /// </summary>
        public bool UseExtensions { get; set; } = true;
    }

    public static class JSON
    {
        public static string ToJSON(object obj, JSONParameters param)
        {
            return ToNode(obj, param ?? new JSONParameters())?.ToJsonString() ?? "null";
        }

        private static JsonNode ToNode(object obj, JSONParameters param)
        {
            switch (obj)
            {
                case null: return null;
                case string s: return JsonValue.Create(s);
                case bool b: return JsonValue.Create(b);
                case DateTime d: return JsonValue.Create(d);
                // A Guid is written here in its standard text form. fastJSON by default
                // (UseFastGuid) writes the Guid's bytes in Base64 instead.
                case Guid g: return JsonValue.Create(g.ToString());
                case Enum e: return JsonValue.Create(e.ToString());
                case byte[] bytes: return JsonValue.Create(Convert.ToBase64String(bytes));
                case IDictionary dictionary:
                    var o = new JsonObject();
                    foreach (DictionaryEntry entry in dictionary) o[entry.Key.ToString()] = ToNode(entry.Value, param);
                    return o;
                case IEnumerable list:
                    var a = new JsonArray();
                    foreach (var item in list) a.Add(ToNode(item, param));
                    return a;
            }
            if (obj is IConvertible && obj.GetType().IsPrimitive || obj is decimal)
                return JsonValue.Create(Convert.ToDecimal(obj));
            var node = new JsonObject();
            if (param.UseExtensions) node["$type"] = obj.GetType().AssemblyQualifiedName;
            foreach (var p in obj.GetType().GetProperties())
                if (p.CanRead && p.GetIndexParameters().Length == 0) node[p.Name] = ToNode(p.GetValue(obj), param);
            return node;
        }

        /// <summary>
        /// Objects become Dictionary&lt;string, object&gt;, arrays List&lt;object&gt;, numbers decimal
        /// (double when out of decimal's range), and true, false and null themselves.
        /// </summary>
        public static object Parse(string json)
        {
            using (var doc = JsonDocument.Parse(json))
                return FromElement(doc.RootElement);
        }

        private static object FromElement(JsonElement e)
        {
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    var o = new Dictionary<string, object>();
                    foreach (var p in e.EnumerateObject()) o[p.Name] = FromElement(p.Value);
                    return o;
                case JsonValueKind.Array:
                    var a = new List<object>();
                    foreach (var item in e.EnumerateArray()) a.Add(FromElement(item));
                    return a;
                case JsonValueKind.String: return e.GetString();
                case JsonValueKind.Number:
                    // Every number comes back as decimal here, whole numbers included. fastJSON
                    // gives whole numbers back as long.
                    if (e.TryGetDecimal(out decimal d)) return d;
                    return e.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
            }
            return null;
        }
    }
}
