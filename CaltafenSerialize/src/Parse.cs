/*
 * Converts XML, or text and files that Document loads itself, into nested dictionary records, and
 * builds XML back from such records. The tags record maps the role keys "name", "attributes",
 * "nodes", "meta", "type" and "data" to the key names the caller wants in the records, so every
 * lookup goes through tags. The four public readers each load a Document in their own way and then
 * hand it to dkl, which walks down recursively from Root. buildXml runs the other way, with
 * buildNode choosing a builder from each record's type value.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Caltafen;
using System.Xml;

namespace Caltafen.Serialize
{
    public class Parse
    {
        public static IDictionary<string, object> xmlFile(object tags, string file)
        {
            if (!(tags is IDictionary<string, object>)) throw new Exception("El registro de etiquetas no es del tipo esperado, use un 'record'");

            Document doc = new Document();
            if (((IDictionary<string, object>)tags).ContainsKey("xml_prefixes")) {
                // With non-null prefixes the file is read whole, in the encoding its declaration
                // names, and handed to xmlStr, because only that path can register the prefixes;
                // otherwise the file loads directly.
                if (((IDictionary<string, object>)tags)["xml_prefixes"] != null)
                {
                    Encoding declared;
                    // With Namespaces off, reading just the first node does not reject prefixes
                    // the file never declares; the reader's Encoding is then used to reread the
                    // whole file as text.
                    using (XmlTextReader r = new XmlTextReader(file) { Namespaces = false }) { r.Read(); declared = r.Encoding; }
                    return xmlStr(tags, System.IO.File.ReadAllText(file, declared));
                }
            }

            // Reached when tags has no "xml_prefixes" key or its value is null.
            doc.LoadXmlFile(file);
            return dkl((IDictionary<string, object>)tags, doc);
        }

        public static IDictionary<string, object> xmlStr(object tags, string str)
        {
            if (!(tags is IDictionary<string, object>)) throw new Exception("El registro de etiquetas no es del tipo esperado, use un 'record'");


            Document doc = new Document();
            XmlDocument xmlDoc = new XmlDocument();

            if (((IDictionary<string, object>)tags).ContainsKey("xml_prefixes")) {
                if (((IDictionary<string, object>)tags)["xml_prefixes"] != null)
                {
                        // Each entry maps a prefix to a namespace URI taken from the value's
                        // ToString, so a null value throws; for example {"x": "urn:a"} lets
                        // <x:item> parse without an xmlns attribute.
                        IDictionary<string, object> prefixes = (IDictionary<string, object>)((IDictionary<string, object>)tags)["xml_prefixes"];
                    XmlReaderSettings settings = new XmlReaderSettings();
                    // The namespace manager is built on this same name table, so the reader
                    // settings and the parser context share one table.
                    settings.NameTable = new NameTable();
                    XmlNamespaceManager ns = new XmlNamespaceManager(settings.NameTable);

                    foreach (KeyValuePair<string, object> item in prefixes)
                    {
                        ns.AddNamespace(item.Key, item.Value.ToString());
                    }

                    // The prefix map is passed through a parser context so prefixed names in the
                    // input resolve without their own xmlns declarations; a null string is read as
                    // empty. The text is read as it is, whatever encoding its declaration names.
                    xmlDoc.Load(XmlReader.Create(new StringReader(str ?? ""), settings,
                                                    new XmlParserContext(null, ns, null, XmlSpace.Default)));

                } else {
                    // Unlike the prefix path, a null str is passed on here unchanged.
                    xmlDoc.LoadXml(str);
                }
            } else 
                xmlDoc.LoadXml(str);            

            // Document is filled from the already parsed XmlDocument, so XML syntax errors surface
            // in the load calls above.
            doc.LoadXmlDoc(xmlDoc);
            return dkl((IDictionary<string, object>)tags, doc);
        }

        /// <summary>
        /// Same flow as xmlStr, except the text goes straight to Document.Load with no XmlDocument
        /// step and no prefix handling.
        /// </summary>
        public static IDictionary<string, object> dklStr(object tags, string str)
        {
            if (!(tags is IDictionary<string, object>)) throw new Exception("El registro de etiquetas no es del tipo esperado, use un 'record'");

            Document doc = new Document();
            doc.Load(str);

            return dkl((IDictionary<string, object>)tags, doc);
        }

        /// <summary>
        /// File counterpart of dklStr: Document.LoadFile reads the file, and no prefix handling
        /// applies.
        /// </summary>
        public static IDictionary<string, object> dklFile(object tags, string file)
        {
            if (!(tags is IDictionary<string, object>)) throw new Exception("El registro de etiquetas no es del tipo esperado, use un 'record'");

            Document doc = new Document();
            doc.LoadFile(file);

            return dkl((IDictionary<string, object>)tags, doc);
        }

        /// <summary>
        /// The result is the record for the root element; all other nodes are nested under its
        /// nodes list.
        /// </summary>
        private static IDictionary<string, object> dkl(IDictionary<string, object> tags, Document doc)
        {
            return dklElement(tags, doc.Root);
        }

        /// <summary>
        /// With tags mapping each role to itself, &lt;a x="1"&gt;hi&lt;/a&gt; becomes {name:"a",
        /// attributes:{x:"1"}, nodes:[{type:"text", data:"hi"}], meta:{}, type:"element"}. Null
        /// attribute, child or meta collections give an empty dictionary or list rather than a
        /// missing key.
        /// </summary>
        private static IDictionary<string, object> dklElement(IDictionary<string, object> tags, Element element)
        {
            var result = new Dictionary<string, object>();
            // tags must contain "name", "attributes", "nodes", "meta" and "type", or the indexer
            // throws.
            result[tags["name"].ToString()] = element.Name;
            var attr = new Dictionary<string, object>();
            if (element.Attributes != null) {
                foreach (var at in element.Attributes) attr[at.Key] = at.Value;
            }
            result[tags["attributes"].ToString()] = attr;
            var childs = new List<object>();

            if (element.Childs != null) {
                foreach (var child in element.Childs)
                {
                    // A child whose type matches none of the three cases is left out of the nodes
                    // list.
                    switch (child.Type)
                    {
                        case childTypes.Node:
                            childs.Add(dklElement(tags, (Element)child));
                            break;
                        case childTypes.Text:
                            childs.Add(dklText(tags, (TextChild)child));
                            break;
                        case childTypes.CData:
                            childs.Add(dklCData(tags, (CDataChild)child));
                            break;
                    }
                }
            }
            result[tags["nodes"].ToString()] = childs;

            // Meta attributes are exported here, but buildElement never reads them, so they are
            // lost on a round trip through buildXml.
            var metafields = new Dictionary<string, object>();
            if (element.Meta_Attributes != null) {
                foreach (var id in element.Meta_Attributes) metafields[id.Key] = id.Value;
            }

            result[tags["meta"].ToString()] = metafields;
            result[tags["type"].ToString()] = "element";
            return result;
        }

        /// <summary>
        /// Text and CDATA records carry only the type and data keys, and are told apart solely by
        /// the type value.
        /// </summary>
        private static IDictionary<string, object> dklText(IDictionary<string, object> tags, TextChild txt)
        {
            var result = new Dictionary<string, object>();
            result[tags["type"].ToString()] = "text";
            result[tags["data"].ToString()] = txt.Text;
            return result;
        }

        private static IDictionary<string, object> dklCData(IDictionary<string, object> tags, CDataChild txt)
        {
            var result = new Dictionary<string, object>();
            result[tags["type"].ToString()] = "cdata";
            result[tags["data"].ToString()] = txt.Data;
            return result;
        }

        /// <summary>
        /// The data record must describe an element, since buildElement throws for any other type;
        /// nested records are converted through buildNode.
        /// </summary>
        public static string buildXml(object tags, object data)
        {
            if (!(tags is IDictionary<string, object>)) throw new Exception("El registro de etiquetas no es del tipo esperado, use un 'record'");
            if (!(data is IDictionary<string, object>)) throw new Exception("El registro de datos no es del tipo esperado, use un 'record'");

            var doc = new Document();
            doc.Root = buildElement((IDictionary<string, object>)tags, (IDictionary<string, object>)data);
            doc.XML_FirstLine = "";

            return doc.GetXml();
        }

        /// <summary>
        /// A type value matching none of "element", "cdata" or "text" throws, and so does a record
        /// with no type key.
        /// </summary>
        private static IChild buildNode(IDictionary<string, object> tags, IDictionary<string, object> data)
        {
            var type = data[tags["type"].ToString()].ToString();

            switch (type)
            {
                case "element":
                    return buildElement(tags, data);
                case "cdata":
                    return buildCDataNode(tags, data);
                case "text":
                    return buildTextNode(tags, data);
                default:
                    throw new Exception("Tipo de nodo no reconocido");
            }
        }

        private static CDataChild buildCDataNode(IDictionary<string, object> tags, IDictionary<string, object> data)
        {
            var type = data[tags["type"].ToString()].ToString();

            if (type != "cdata") throw new Exception("El registro de datos no es del tipo 'cdata' esperado.");

            var result = new CDataChild();
            // A null data value becomes an empty string, while a missing data key throws.
            result.Data = (data[tags["data"].ToString()] ?? "").ToString();

            return result;
        }

        private static TextChild buildTextNode(IDictionary<string, object> tags, IDictionary<string, object> data)
        {
            var type = data[tags["type"].ToString()].ToString();

            if (type != "text") throw new Exception("El registro de datos no es del tipo 'text' esperado.");

            var result = new TextChild();
            result.Text = (data[tags["data"].ToString()] ?? "").ToString();

            return result;
        }

        /// <summary>
        /// Only the type and name keys are required; missing or null attributes and nodes keys give
        /// an element without attributes or children. The meta key is ignored.
        /// </summary>
        private static Element buildElement(IDictionary<string, object> tags, IDictionary<string, object> data)
        {
            var type = data[tags["type"].ToString()].ToString();

            if (type != "element") throw new Exception("El registro de datos no es del tipo 'element' esperado.");

            var result = new Element();
            result.Name = data[tags["name"].ToString()].ToString();

            if (data.ContainsKey(tags["attributes"].ToString())) {
                if (data[tags["attributes"].ToString()] != null)
                {
                    // The attributes value must be a string-keyed dictionary, otherwise the cast
                    // throws; null attribute values are written as empty strings.
                    foreach (var attr in (IDictionary<string, object>)data[tags["attributes"].ToString()])
                    {
                        result.Attributes[attr.Key] = (attr.Value ?? "").ToString();
                    }
                }
            }
            if (data.ContainsKey(tags["nodes"].ToString()))
            {
                if (data[tags["nodes"].ToString()] != null)
                {
                    // The nodes value must be an IList<object> whose items are records themselves;
                    // each item is converted through buildNode, so the nesting is rebuilt
                    // recursively.
                    foreach (var node in (IList<object>)data[tags["nodes"].ToString()])
                    {
                        result.Childs.Add(buildNode(tags, (IDictionary<string, object>)node));
                    }
                }
            }          

            return result;
        }
    }
}
