using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace Caltafen
{
    /// <summary>
    /// A DKL document: its root element, loaded from DKL code, a DKL file or XML, run by the
    /// interpreter and written out as XML.
    /// </summary>
    public class Document
    {
        /// <summary>
        /// Include search paths shared by every document; each new parser gets a copy.
        /// </summary>
        public static HashSet<string> Paths { get; } = new HashSet<string>();

        public Element Root { get; set; }

        /// <summary>
        /// The line written before the tree by GetXml.
        /// </summary>
        public string XML_FirstLine { get; set; } = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";

        /// <summary>
        /// The file the document was loaded from, if any.
        /// </summary>
        internal string FileName { get; set; }

        public static Element NewElementTyped(string name)
        {
            Element element = new Element();
            element.Name = name;
            return element;
        }

        public void Load(string code)
        {
            if (Program.settings == null) Program.settings = new Settings();
            Syntax syntax = new Syntax(1);
            syntax.CopyPaths(Paths, syntax.Paths);
            syntax.Load(code);
            SetRoot(syntax.GetNodes());
        }

        public void LoadFile(string file)
        {
            LoadFile(file, Encoding.UTF8);
        }

        /// <summary>
        /// Loads a DKL file; include tells that it is loaded as an include, which the skip
        /// settings may leave unread.
        /// </summary>
        public void LoadFile(string file, Encoding encoding, bool include = false)
        {
            if (Program.settings == null) Program.settings = new Settings();
            Syntax syntax = new Syntax(1);
            syntax.FileName = file;
            syntax.CopyPaths(Paths, syntax.Paths);
            syntax.LoadFile(file, encoding, include);
            FileName = syntax.FileName;
            SetRoot(syntax.GetNodes());
        }

        private void SetRoot(List<IChild> nodes)
        {
            Root = null;
            foreach (var node in nodes)
                if (node is Element) { Root = (Element)node; return; }
        }

        public void LoadXml(string xml)
        {
            // Control characters that GetXml writes as character references are accepted back.
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(XmlReader.Create(new StringReader(xml), new XmlReaderSettings() { CheckCharacters = false }));
            LoadXmlDoc(xmlDoc);
        }

        public void LoadXmlFile(string file)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(file);
            FileName = file;
            LoadXmlDoc(xmlDoc);
        }

        public void LoadXmlDoc(XmlDocument xmlDoc)
        {
            Root = xmlDoc.DocumentElement == null ? null : (Element)FromXmlNode(xmlDoc.DocumentElement);
        }

        private static IChild FromXmlNode(XmlNode node)
        {
            switch (node.NodeType)
            {
                case XmlNodeType.Element:
                    Element element = NewElementTyped(node.Name);
                    foreach (XmlAttribute attribute in node.Attributes)
                        element.Attributes[attribute.Name] = attribute.Value;
                    foreach (XmlNode child in node.ChildNodes)
                    {
                        IChild c = FromXmlNode(child);
                        if (c != null) element.Childs.Add(c);
                    }
                    return element;
                case XmlNodeType.Text:
                case XmlNodeType.SignificantWhitespace:
                    return new TextChild() { Text = node.Value };
                case XmlNodeType.CDATA:
                    return new CDataChild() { Data = node.Value };
            }
            return null;
        }

        /// <summary>
        /// Runs the document. The data is stored as the object variable named id, so the script
        /// reads and changes it in place. An error the script leaves unhandled is thrown.
        /// </summary>
        public Document Perform(string id, object data)
        {
            if (Program.settings == null) Program.settings = new Settings();
            ContextBlock context = new ContextBlock();
            if (!string.IsNullOrWhiteSpace(id))
                Interpreter.CreateVar(context, "&" + id, context.StoreObject(data));
            Document result = new Document();
            if (Root == null) return result;
            Interpreter interpreter = new Interpreter();
            List<IChild> nodes = interpreter.Perform(Root, context);
            if (context.ExceptionState && context.Exceptions.Count > 0)
                throw context.Exceptions.Peek();
            result.FileName = FileName;
            result.SetRoot(nodes);
            return result;
        }

        public string GetXml()
        {
            if (Root == null) return XML_FirstLine ?? "";
            string xml = GetXML(Root, 0);
            if (string.IsNullOrEmpty(XML_FirstLine)) return xml;
            return XML_FirstLine + Environment.NewLine + xml;
        }

        /// <summary>
        /// Writes a node as XML, elements indented by level. Raw data ($"...") is written as it
        /// is, other CDATA in a CDATA section.
        /// </summary>
        public static string GetXML(IChild child, int level)
        {
            if (child == null) return "";
            switch (child.Type)
            {
                case childTypes.Text:
                    return Escape(((TextChild)child).Text, false);
                case childTypes.CData:
                    CDataChild cdata = (CDataChild)child;
                    if (cdata.NoBlock) return cdata.Data ?? "";
                    return "<![CDATA[" + (cdata.Data ?? "").Replace("]]>", "]]]]><![CDATA[>") + "]]>";
            }
            Element element = (Element)child;
            string indent = new string(' ', level * 2);
            StringBuilder sb = new StringBuilder();
            sb.Append(indent).Append('<').Append(element.Name);
            foreach (var attribute in element.Attributes)
                sb.Append(' ').Append(attribute.Key).Append("=\"").Append(Escape(attribute.Value, true)).Append('"');
            if (element.Childs.Count < 1) return sb.Append(" />").ToString();
            sb.Append('>');
            bool onlyElements = element.Childs.TrueForAll(c => c.Type == childTypes.Node);
            foreach (var c in element.Childs)
            {
                if (onlyElements) sb.Append(Environment.NewLine);
                // Between text, an element is written without its indentation; text is kept as it is.
                string xml = GetXML(c, level + 1);
                sb.Append(onlyElements || c.Type != childTypes.Node ? xml : xml.TrimStart());
            }
            if (onlyElements) sb.Append(Environment.NewLine).Append(indent);
            return sb.Append("</").Append(element.Name).Append('>').ToString();
        }

        private static string Escape(string text, bool attribute)
        {
            if (text == null) return "";
            StringBuilder sb = new StringBuilder();
            foreach (char c in text)
            {
                switch (c)
                {
                    case '&': sb.Append("&amp;"); break;
                    case '<': sb.Append("&lt;"); break;
                    case '>': sb.Append("&gt;"); break;
                    case '"': sb.Append(attribute ? "&quot;" : "\""); break;
                    default:
                        // Control characters, such as DKTable's "\0" null marker, are written as
                        // character references.
                        if (c < ' ' && c != '\t' && c != '\n' && c != '\r') sb.Append("&#x").Append(((int)c).ToString("x")).Append(';');
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
