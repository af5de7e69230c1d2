/*
 * Records one included file: its name, whether it was found and loaded, its full path, line and
 * source.
 */
namespace Caltafen.MetaData
{
    public class IncludeFile {
        public string FileName { get; set; }
        public bool Founded { get; set; }
        public bool Loaded { get; set; }
        public string FullPath { get; set; }
        public int Line { get; set; }
        public string Source { get; set; }
    }
}
