/*
 * Declares the fields and constants of the settings window class. It holds seven private integer
 * constants and three fields for the main window and for a slider and thumb being targeted. The
 * named controls are declared and created in settingWin_Controls.cs.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Nest;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Control = System.Windows.Controls.Control;
using Label = System.Windows.Controls.Label;
using Point = System.Windows.Point;
using ProgressBar = System.Windows.Controls.ProgressBar;
using Screen = System.Windows.Forms.Screen;
using TextBox = System.Windows.Controls.TextBox;

namespace MilkDropUI
{
    /// <summary>
    /// settingWin.xaml の相互作用ロジック
    /// </summary>
    public partial class settingWin : Window
    {
        /// <summary>
        /// Private compile-time constants, so they are visible only in this class and each use is
        /// fixed when the class is built; the values run 0 through 5 in sequence.
        /// </summary>
        private const int SPLITTER = 0;
        private const int PRESET = 1;
        private const int SPRITE = 2;
        private const int TEXT = 3;
        private const int MIDI = 4;
        private const int SETTING = 5;
        /// <summary>
        /// This value breaks the 0 to 5 run with a gap over 6 to 11, so an array indexed by these
        /// constants needs at least 13 slots, not 6.
        /// </summary>
        private const int SPOUTSPRITE = 12;
        /// <summary>
        /// Reference to the main window; as a reference field it starts null, so any use before it
        /// is set throws a NullReferenceException.
        /// </summary>
        private MainWindow _MainWindow;
        /// <summary>
        /// Typed as Control rather than Slider, so it can refer to any control, including ones that
        /// are not a Slider; reading Slider members from it needs a cast or type check first.
        /// </summary>
        private Control TargetSlider = null;
        /// <summary>
        /// A Thumb is the draggable part of a WPF track; like TargetSlider it starts null, so code
        /// must check it before use.
        /// </summary>
        private Thumb TargetThumb = null;
    }
}
