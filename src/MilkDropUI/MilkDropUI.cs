/*
 * Holds a clock flag constant, a favorite's active state and color, and WaitCursor, which shows
 * the WPF wait cursor for the lifetime of a using block.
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
        public System.Windows.Media.Color Color;
    }

    /// <summary>
    /// Sets Mouse.OverrideCursor to the wait cursor on construction and puts back the override
    /// that was in place before on Dispose, so nested uses restore correctly.
    /// </summary>
    public sealed class WaitCursor : System.IDisposable
    {
        private readonly System.Windows.Input.Cursor _previous;

        public WaitCursor()
        {
            _previous = System.Windows.Input.Mouse.OverrideCursor;
            System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        }

        public void Dispose()
        {
            System.Windows.Input.Mouse.OverrideCursor = _previous;
        }
    }
}
