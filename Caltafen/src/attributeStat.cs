/*
 * A plain holder of prefix, name, count, element link and ID, with no behaviour.
 */
namespace Caltafen
{
    class attributeStat
    {
        public string prefix { get; set; }
        public string name { get; set; }
        public int count { get; set; }
        public elementStat element { get; set; }
        public string ID { get; set; }
    }
}
