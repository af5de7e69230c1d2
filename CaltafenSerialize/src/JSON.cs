/*
 * Thin wrappers over the fastJSON library: both To overloads serialize any object to a JSON
 * string, with the serializer's UseExtensions option off unless true is passed, and From parses
 * JSON text into an untyped object.
 */
using Caltafen;

namespace Caltafen.Serialize
{
    public class JSON
    {
        public static string To(object rec)
        {
            var parameters = new fastJSON.JSONParameters {
                UseExtensions = false
            };
            return fastJSON.JSON.ToJSON(rec, parameters);
        }
        public static string To(object rec, bool useext)
        {
            var parameters = new fastJSON.JSONParameters {
                UseExtensions = useext
            };
            return fastJSON.JSON.ToJSON(rec, parameters);
        }
        public static object From(string data)
        {
            return fastJSON.JSON.Parse(data);
        }
    }
}
