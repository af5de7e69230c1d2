/*
 * Holds CData text and a NoBlock flag; its Type is fixed at CData.
 */
namespace Caltafen
{
    public class CDataChild : baseObject, IChild
    {
        public childTypes Type { get { return childTypes.CData; } }
        public string Data { get; set; }
        public bool NoBlock { get; set; }
    }
}
