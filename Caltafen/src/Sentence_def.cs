using System.Collections.Generic;

namespace Caltafen
{
    /// <summary>
    /// Representa una definición de atributo y bloque de datos escrito en el código fuente, por ejemplo, de una sentencia nativa de Texto DKL
    /// </summary>
    internal class sentence_def
    {
        /// <summary>
        /// The parse code maps a defined name to one of these, and the pattern matcher takes its
        /// text value.
        /// </summary>
        public string id { get; set; }
        
        /// <summary>
        /// Nombres de los argumentos de la sentencia, si los tiene
        /// </summary>
        public HashSet<string> args { get; set; }
        public string text { get; set; }
        public bool onlyElementName { get; set; }
        public Dictionary<string, string> defaultAttributes { get; set; }

        /// <summary>
        /// args and defaultAttributes start empty, so callers can add to them without a null check.
        /// </summary>
        public sentence_def()
        {
            args = new HashSet<string>();
            defaultAttributes = new Dictionary<string, string>();
        }
    }

    /// <summary>
    /// Holds a file and a template name; both start as null.
    /// </summary>
    internal class sentence_include
    {
        public string file { get; set; }
        public string template { get; set; }

        public sentence_include()
        {
            ;
        }
    }
}
