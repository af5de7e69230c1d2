/*
 * Holds the last element and result recorded by if and return.
 */
namespace Caltafen
{
    class ConditionalLayer
    {
        public Element LastElement { get; set; }
        public bool LastResult { get; set; }
    }
}
