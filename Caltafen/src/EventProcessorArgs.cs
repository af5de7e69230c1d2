using System;

namespace Caltafen
{
    /// <summary>
    /// Arguments of Processor's property events: the object and property being replaced.
    /// </summary>
    public class EventPropertySet : EventArgs
    {
        public SourceObject Current { get; set; }
        public string PropertyName { get; set; }
        public string PropertyValue { get; set; }
        public string CodeBase { get; set; }
        public string Code { get; set; }
        public bool Skip { get; set; }
        public bool flgReplaceCodeBase { get; set; }
    }

    /// <summary>
    /// Arguments of Processor's template events: the object and template being applied.
    /// </summary>
    public class EventProcessorArgs : EventArgs
    {
        public SourceObject Current { get; set; }
        public string TemplateFileName { get; set; }
        public string CodeBase { get; set; }
        public string Code { get; set; }
        public bool Skip { get; set; }
        public bool flgReplaceCodeBase { get; set; }
    }
}
