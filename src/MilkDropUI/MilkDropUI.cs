/*
 * Holds a clock flag constant and a favorite's active state and color.
 */
using System.Windows.Media;

namespace MilkDropUI
{
    static class Constants
    {
        public const int CLOCK = 0x00010000;
    }

    public struct stFav
    {
        public bool Active;
        public System.Windows.Media.Color f;
    }
}
