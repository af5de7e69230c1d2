/*
 * Node of the data tree that Processor fills templates from: Properties feed placeholders, Objects
 * hold children, Parent serves '!' lookups, defaults hold directives.
 */
using System.Collections.Generic;

namespace Caltafen
{
    public class SourceObject
    {
        public  Dictionary<string, string> Properties;
        public  Dictionary<string, SourceObject> Objects;
        internal  Dictionary<string, default_property> default_property_values;
        public SourceObject Parent { get; set; }
        public SourceObject()
        {
            Properties = new Dictionary<string, string>();
            Objects = new Dictionary<string, SourceObject>();
            default_property_values = new Dictionary<string, default_property>();
        }
    }
}
