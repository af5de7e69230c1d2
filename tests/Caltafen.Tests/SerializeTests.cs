/*
 * Tests Parse from CaltafenSerialize using a tags map that names the keys a parsed record uses for
 * name, attributes, child nodes, meta, type and data. dklStr, xmlStr and xmlFile build records,
 * and buildXml turns one back into XML. Errors for a missing key, a non-record map and an unknown
 * node type are checked too.
 */
using System;
using System.Collections.Generic;
using Caltafen.Serialize;
using Xunit;

namespace Caltafen.Tests
{
    /// <summary>
    /// Rules of CaltafenSerialize: the tags map and building XML.
    /// </summary>
    public class SerializeTests
    {
        /// <summary>
        /// Returns a fresh map on each call, because tests add or remove keys.
        /// </summary>
        static Dictionary<string, object> Tags() => new Dictionary<string, object>
        {
            { "name", "n" }, { "attributes", "a" }, { "nodes", "c" }, { "meta", "m" }, { "type", "t" }, { "data", "d" }
        };

        [Fact]
        public void Records_FollowTheTagsMapAndBuildBack()
        {
            // The #set line goes into the meta record, a quoted string becomes a node of type
            // text, and !"raw" becomes a node of type cdata.
            var rec = Parse.dklStr(Tags(), "#set \"m1\" \"v\"\nroot(x=\"1\") { \"txt\" !\"raw\" leaf(y=\"2\") }");
            Assert.Equal("root", rec["n"]);
            Assert.Equal("v", ((IDictionary<string, object>)rec["m"])["m1"]);
            var nodes = (List<object>)rec["c"];
            Assert.Equal("text", ((IDictionary<string, object>)nodes[0])["t"]);
            Assert.Equal("cdata", ((IDictionary<string, object>)nodes[1])["t"]);
            Assert.Equal("<root x=\"1\">txt<![CDATA[raw]]><leaf y=\"2\" /></root>", Parse.buildXml(Tags(), rec));

            var prefixed = Tags();
            // xml_prefixes binds prefix p to a namespace so that p:a parses. The ISO-8859-1 text
            // is checked both as a string and as a file written in Latin1.
            prefixed["xml_prefixes"] = new Dictionary<string, object> { { "p", "urn:p" } };
            var latin = "<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?><p:a>ñandú</p:a>";
            Assert.Equal("ñandú", ((IDictionary<string, object>)((List<object>)Parse.xmlStr(prefixed, latin)["c"])[0])["d"]);
            var file = System.IO.Path.Combine(Run.Folder(), "latin.xml");
            System.IO.File.WriteAllText(file, latin, System.Text.Encoding.Latin1);
            Assert.Equal("ñandú", ((IDictionary<string, object>)((List<object>)Parse.xmlFile(prefixed, file)["c"])[0])["d"]);

            var missing = Tags();
            missing.Remove("meta");
            // A tags map without meta throws KeyNotFoundException, and a string in place of the
            // map throws a Spanish message.
            Assert.Throws<KeyNotFoundException>(() => Parse.xmlStr(missing, "<a/>"));
            Assert.Equal("El registro de etiquetas no es del tipo esperado, use un 'record'", Assert.Throws<Exception>(() => Parse.xmlStr("tags", "<a/>")).Message);
            var bad = new Dictionary<string, object> { { "t", "element" }, { "n", "a" }, { "c", new List<object> { new Dictionary<string, object> { { "t", "comment" } } } } };
            Assert.Equal("Tipo de nodo no reconocido", Assert.Throws<Exception>(() => Parse.buildXml(Tags(), bad)).Message);
        }
    }
}
