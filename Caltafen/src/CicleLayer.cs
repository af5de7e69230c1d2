/*
 * Holds one loop layer's Break flag for whoever runs the loop.
 */
namespace Caltafen
{
    class CicleLayer
    {
        public bool Break { get; set; }
    }
}
