/*
 * Holds a named definition with an optional element string and a list of arguments, each carrying
 * only a name.
 */
using System.Collections.Generic;

namespace Caltafen
{
    public class def
    {
        private List<defArg> _Args;
        public string Name { get; set; }

        public List<defArg> Arguments { get { return _Args; } }
        public string Element { get; set; }

        public def(string name)
        {
            Name = name;
            // Created empty here; Arguments hands out this same list.
            _Args = new List<defArg>();
        }
    }

    public class defArg
    {
        public string Name { get; set; }

        public defArg()
        {

        }
    }
}
