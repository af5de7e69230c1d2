using System.Collections.Generic;

namespace Caltafen
{
    /// <summary>
    /// An element node: a name, attributes, meta attributes set with #set, and children. Perform
    /// marks it as an interpreter sentence.
    /// </summary>
    public class Element : baseObject, IChild
    {
        public childTypes Type { get { return childTypes.Node; } }
        public string Name { get; set; }
        public Dictionary<string, string> Attributes { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, string> Meta_Attributes { get; set; } = new Dictionary<string, string>();
        public List<IChild> Childs { get; set; } = new List<IChild>();
        public bool Perform { get; set; }
        public int LineNumber { get; set; }
        public string File { get; set; } = "";

        /// <summary>
        /// Copies name, flags, position and both attribute dictionaries, without the children.
        /// </summary>
        public Element SoftCopy()
        {
            Element copy = new Element();
            copy.Name = Name;
            copy.Perform = Perform;
            copy.SourceCodePosition = SourceCodePosition;
            copy.LineNumber = LineNumber;
            copy.File = File;
            copy.Attributes = new Dictionary<string, string>(Attributes);
            copy.Meta_Attributes = new Dictionary<string, string>(Meta_Attributes);
            return copy;
        }
    }

    /// <summary>
    /// A text node in the document tree.
    /// </summary>
    public class TextChild : baseObject, IChild
    {
        public childTypes Type { get { return childTypes.Text; } }
        public string Text { get; set; }
    }

    /// <summary>
    /// Named by attributeStat; holds no data of its own.
    /// </summary>
    class elementStat
    {
    }

    /// <summary>
    /// A "##default" entry of a template: a name and either a constant value or the name of
    /// another property.
    /// </summary>
    internal class default_property
    {
        public string name { get; set; }
        public string value { get; set; }
        public bool is_constant { get; set; }
    }
}
