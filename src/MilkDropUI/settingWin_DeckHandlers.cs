/*
 * Event handlers for the settings window, each writing a control's value into one deck of the main
 * window's Decks array. The handlers find the deck by reading the last character of the sending
 * control's Name as a digit, so the deck controls in the markup must follow that naming. Strobe
 * values and colours are read from the deck's own stored combo boxes or from dialogs. Most
 * handlers then set SetupChanged so the main window knows the setup was modified. Several handlers
 * also pass the sender to ShowOSC_Path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
//Project
using Nest;

namespace MilkDropUI
{
    /// <summary>
    /// Interaction logic for settingWin.xaml
    /// </summary>
    public partial class settingWin : Window
    {
        //Strobe Selection Control---------
        private void cbStrobeRamp_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            Control ctrl = (Control)sender;
            // For example, "cbStrobeRamp2" yields "2" and deck 2. If the last character is not a
            // digit, TryParse leaves i at 0, so deck 0 is changed. Only one character is read, so
            // only decks 0 to 9 can be reached.
            Int32.TryParse(ctrl.Name.Substring(ctrl.Name.Length - 1, 1), out int i);
            // When the deck has no stored ramp combo box, Ramp keeps its old value, but
            // SetupChanged is still set below.
            if (_MainWindow.Decks[i].ComboBoxs[DeckInfo.cDeckInfo.Effects.cStrobeRamp] != null)
                _MainWindow.Decks[i].Strobe.Ramp = _MainWindow.Decks[i].ComboBoxs[DeckInfo.cDeckInfo.Effects.cStrobeRamp].SelectedIndex;
            _MainWindow.SetupChanged = true;
        }
        private void btStrobeOnOff_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Control ctrl = (Control)sender;
            Int32.TryParse(ctrl.Name.Substring(ctrl.Name.Length - 1, 1), out int i);
            // This acts as a toggle. An enabled strobe goes to the trigger's button-up handler,
            // and a disabled one goes to its button-down handler. Both calls pass null event args.
            if (_MainWindow.Decks[i].Strobe.Enable) btStrobeTrigger_PreviewMouseLeftButtonUp(sender, null);
            else btStrobeTrigger_PreviewMouseLeftButtonDown(sender, null);
        }
        private void btStrobeOnOff_PreviewTouchDown(object sender, TouchEventArgs e)
        {
            // Touch reuses the mouse path and passes null args.
            btStrobeOnOff_PreviewMouseLeftButtonDown(sender, null);
            e.Handled = true;
        }
        private void ctn_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops the mouse-down from bubbling to parent elements.
            e.Handled = true;
        }
        private void tbSpecificIP_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = (TextBox)sender;
            // The address is stored only when the box loses focus, and this does not set
            // SetupChanged.
            _MainWindow.NDIExtraIP = tb.Text;
        }
        private void tbSpecificGroup_LostFocus(object sender, RoutedEventArgs e)
        {
            TextBox tb = (TextBox)sender;
            _MainWindow.NDIGroups = tb.Text;
        }
        private void btSpace_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ShowOSC_Path(sender, sender as FrameworkElement);
        }
        private void btnClearCache_Click(object sender, RoutedEventArgs e)
        {
            // Afterwards Topmost is not restored to its earlier value. It is set from whether bTop
            // has a background.
            Topmost = true;
            // The default result is No, so pressing Enter cancels the clearing.
            if (MessageBox.Show("Do you really want to delete all NestDrop Shader cache files?", "Clear Cache", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes)
                _MainWindow.ClearCache();
            Topmost = bTop.Background != null;
        }
        private void btOverlaySprites_Click(object sender, RoutedEventArgs e)
        {
            CheckBox ctrl = (CheckBox)sender;
            // Unlike the other handlers, this one changes a deck only when the name ends in a
            // digit.
            if (Int32.TryParse(ctrl.Name.Substring(ctrl.Name.Length - 1, 1), out int i))
            {
                // An indeterminate (null) check state is stored as false.
                _MainWindow.Decks[i].OverlaySprites = ((CheckBox)sender).IsChecked.GetValueOrDefault();
            }
            // e can be null when this handler is called directly, and in that case ShowOSC_Path is
            // skipped.
            if (e != null) e.Handled = ShowOSC_Path(sender, e.OriginalSource as FrameworkElement);
            _MainWindow.SetupChanged = true;
        }
        private void btOverlaySprites_Drop(object sender, DragEventArgs e)
        {

        }
        private void TextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Height follows the content while the width stays as it is.
            this.SizeToContent = SizeToContent.Height;
        }
        private void cbStrobeEffect_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            Control ctrl = (Control)sender;
            if (ctrl == null) return;
            Int32.TryParse(ctrl.Name.Substring(ctrl.Name.Length - 1, 1), out int i);
            if (_MainWindow.Decks[i].ComboBoxs[DeckInfo.cDeckInfo.Effects.cStrobeEffect] != null)
                _MainWindow.Decks[i].Strobe.Effect = (cStrobe.Effects)_MainWindow.Decks[i].ComboBoxs[DeckInfo.cDeckInfo.Effects.cStrobeEffect].SelectedIndex;
            // The colour picker shows only for the Color effect. Hidden still keeps its layout
            // space.
            _MainWindow.Decks[i].lbStrobeColorPicker.Visibility = _MainWindow.Decks[i].Strobe.Effect == cStrobe.Effects.Color ? Visibility.Visible : Visibility.Hidden;
            _MainWindow.SetupChanged = true;
        }
        private void cbStrobeTrigger_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            Control ctrl = (Control)sender;
            if (ctrl == null) return;
            Int32.TryParse(ctrl.Name.Substring(ctrl.Name.Length - 1, 1), out int i);
            if (_MainWindow.Decks[i].ComboBoxs[DeckInfo.cDeckInfo.Effects.cTriggerSource] != null)
                _MainWindow.Decks[i].Strobe.TriggerSource = (cStrobe.TriggerSources)_MainWindow.Decks[i].ComboBoxs[DeckInfo.cDeckInfo.Effects.cTriggerSource].SelectedIndex;
            _MainWindow.SetupChanged = true;
        }
        private void sStrobeEffectSpan_RangeMaxEvent(object sender, double e)
        {
            MyRangeSlider sl = (MyRangeSlider)sender;
            Int32.TryParse(sl.Name.Substring(sl.Name.Length - 1, 1), out int i);
            // e is the slider's new upper bound. The min handler below stores the lower bound the
            // same way.
            _MainWindow.Decks[i].Strobe.EffectSpanMax = e;
            ShowOSC_Path(sender, sender as FrameworkElement);
            _MainWindow.SetupChanged = true;
        }
        private void sStrobeEffectSpan_RangeMinEvent(object sender, double e)
        {
            MyRangeSlider sl = (MyRangeSlider)sender;
            Int32.TryParse(sl.Name.Substring(sl.Name.Length - 1, 1), out int i);
            _MainWindow.Decks[i].Strobe.EffectSpanMin = e;
            ShowOSC_Path(sender, sender as FrameworkElement);
            _MainWindow.SetupChanged = true;
        }
        private void lbStrobeColor_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Topmost is saved and raised so the colour dialog comes up over this window, then
            // restored at the end.
            bool wasTopmost = Topmost;
            Topmost = true;
            if (e != null) e.Handled = ShowOSC_Path(sender, e.OriginalSource as FrameworkElement);
            Label lb = (Label)sender;
            Int32.TryParse(lb.Name.Substring(lb.Name.Length - 1, 1), out int i);
            using System.Windows.Forms.ColorDialog MyDialog = new System.Windows.Forms.ColorDialog();
            // The shared custom colours are loaded into the dialog so they carry over between
            // openings.
            MyDialog.CustomColors = _MainWindow.CustomColors.ToArray();
            // The name prefix picks the target. "lbStrobe..." edits the strobe colour, and any
            // other label edits the chroma-key colour of the same deck.
            if (lb.Name.StartsWith("lbStrobe"))
                MyDialog.Color = _MainWindow.Decks[i].Strobe.StrobeColor;
            else MyDialog.Color = _MainWindow.Decks[i].ChromaKeyColor;
            if (MyDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (lb.Name.StartsWith("lbStrobe"))
                    _MainWindow.Decks[i].Strobe.StrobeColor = MyDialog.Color;
                else _MainWindow.Decks[i].ChromaKeyColor = MyDialog.Color;
                // The custom colours are saved only on OK, so palette edits made in a cancelled
                // dialog are lost.
                _MainWindow.CustomColors = new List<int>(MyDialog.CustomColors);
                _MainWindow.SetupChanged = true;
            }
            Topmost = wasTopmost;
        }
    }
}
