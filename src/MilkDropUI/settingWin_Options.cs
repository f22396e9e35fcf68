/*
 * Event handlers for a settings window that write the user's choices into the main window object,
 * call its methods to apply them (restart the live preview, open MIDI or projector outputs, start
 * or stop OSC and Ableton Link), and usually set SetupChanged so the settings count as modified.
 * Most per-deck handlers take the deck index from the last character of the sending control's
 * name, so names such as cbProjOutputDeck3 drive which deck is touched. Slider dragging shares the
 * TargetSlider and TargetThumb fields across mouse events, and drag-and-drop of deck settings uses
 * DragSourcePosL to arm one drag per press. ShowOSC_Path climbs the visual tree from a pointed-at
 * element to a named control and shows its OSC path and value range. Closing only hides the window
 * so the same instance can be shown again.
 */
using Microsoft.Win32;
using Nest;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;

namespace MilkDropUI
{
	/// <summary>
	/// Interaction logic for settingWin.xaml
	/// </summary>
	public partial class settingWin : Window
	{
		/// <summary>
		/// Reads sHardcutThresh rather than the sender, and the cast drops the fraction, so a value
		/// of 12.7 is stored as 12.
		/// </summary>
		private void slHardcutThresh_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			if (_MainWindow != null)
			{
				_MainWindow.HardCutThreshold = (int)sHardcutThresh.Value;
				_MainWindow.SetupChanged = true;
			}
		}

		private void cbAudioDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Returns early while no main window is attached, so selections made before then are
			// ignored.
			if (_MainWindow == null)
				return;
			ComboBox combo = (ComboBox)sender;

			if (combo.SelectedIndex >= 0)
			{
				// Only a different device is stored and restarts the live preview, but the ASIO
				// channel list below is rebuilt even when the same device is selected again.
				if (_MainWindow.DefaultAudioDevice != (AudioInfo)combo.SelectedItem)
				{
					_MainWindow.DefaultAudioDevice = (AudioInfo)combo.SelectedItem;
					_MainWindow.SetupChanged = true;
					_MainWindow.RestartLivePreview();
				}

				if (_MainWindow.DefaultAudioDevice?.IsAsio == true)
				{
					// asio device = multiple input support
					// check number of input channel
					if (_MainWindow.DefaultAudioDevice.NumChannelIN == 0)
					{
						// The input channel count is read from the driver once and cached in
						// NumChannelIN; if opening the driver fails it stays 0 and the pair list
						// below ends up empty.
						try
						{
							using var asioDriver = new AsioOut(_MainWindow.DefaultAudioDevice.AsioName);
							_MainWindow.DefaultAudioDevice.NumChannelIN = asioDriver.DriverInputChannelCount;
						}
						catch (Exception)
						{
							// no input, will still try to open as output
						}
					}

					// display input select
					cbAudioDeviceInputNum.Visibility = Visibility.Visible;
					tbAudioDeviceInputNum.Visibility = Visibility.Visible;

					// Integer division drops an odd last channel: 5 inputs give 2 pairs, "1/2" and
					// "3/4", and 0 inputs give none.
					int StereoInput = _MainWindow.DefaultAudioDevice.NumChannelIN / 2;

					// Clearing the items resets the selection to -1, which
					// cbAudioDeviceInputNum_SelectionChanged ignores.
					cbAudioDeviceInputNum.Items.Clear();
					for (int i = 0; i < StereoInput; i++)
					{
						int c1 = i * 2 + 1;
						int c2 = i * 2 + 2;
						cbAudioDeviceInputNum.Items.Add(c1.ToString() + "/" + c2.ToString());
					}

					// StartChannelIN is a zero-based first channel, so a value of 2 selects index
					// 1, "3/4"; setting the index fires cbAudioDeviceInputNum_SelectionChanged.
					cbAudioDeviceInputNum.SelectedIndex = _MainWindow.DefaultAudioDevice.StartChannelIN / 2;
				}
				else
				{
					// standard device = single input support
					cbAudioDeviceInputNum.Visibility = Visibility.Collapsed;
					tbAudioDeviceInputNum.Visibility = Visibility.Collapsed;
				}
			}
		}

		private void cbAudioDeviceInputNum_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if ((cbAudioDeviceInputNum.SelectedIndex < 0) || (_MainWindow.DefaultAudioDevice == null))
				return;

			// Reverse of the mapping used when filling the list: index 1 becomes first channel 2.
			// The preview restarts only when the value actually changes.
			if (_MainWindow.DefaultAudioDevice.StartChannelIN != (cbAudioDeviceInputNum.SelectedIndex * 2))
			{
				_MainWindow.DefaultAudioDevice.StartChannelIN = cbAudioDeviceInputNum.SelectedIndex * 2;
				_MainWindow.SetupChanged = true;
				_MainWindow.RestartLivePreview();
			}
		}

		private void cbMidiDevicesOut_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (_MainWindow == null)
				return;
			ComboBox combo = (ComboBox)sender;
			if (combo.SelectedIndex >= 0)
			{
				// Only a different device name reopens the MIDI output.
				if (_MainWindow.MidiOutputDevice != (string)combo.SelectedItem)
				{
					_MainWindow.MidiOutputDevice = (string)combo.SelectedItem;
					_MainWindow.SetupChanged = true;
					_MainWindow.OpenMidiDeviceOut(_MainWindow.MidiOutputDevice);
				}
			}
		}

		private void cbProjOutput_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (_MainWindow == null)
				return;
			ComboBox combo = (ComboBox)sender;
			// The deck index is the last character of the combo name, e.g. cbProjOutputDeck3 gives
			// 3; a non-digit leaves it at 0. The projector is reopened only when the selected
			// index differs, and that index may be -1 when nothing is selected.
			Int32.TryParse(combo.Name.Substring(combo.Name.Length - 1, 1), out int i);
			if (_MainWindow.Decks[i].ProjId != combo.SelectedIndex)
			{
				_MainWindow.Decks[i].ProjId = combo.SelectedIndex;
				_MainWindow.OpenProjector(i);
			}
		}

		private void SettingWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Cancelling the close and hiding the window keeps this instance alive for later
			// reuse.
			this.Visibility = Visibility.Hidden;
			e.Cancel = true;
		}

		private void cbAudioDevices_DropDownOpened(object sender, EventArgs e)
		{
		}

		private void MinLabel_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Clicking this label moves the auto-change slider to its minimum end.
			sAutoChangeMode.Value = sAutoChangeMode.Minimum;
		}

		private void MaxLabel_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Clicking this label moves the auto-change slider to its maximum end.
			sAutoChangeMode.Value = sAutoChangeMode.Maximum;
		}

		private void btnLock_Click(object sender, RoutedEventArgs e)
		{
			// Toggles whether the deck-count slider can be edited; green marks the locked
			// (disabled) state.
			sNbDecks.IsEnabled = !sNbDecks.IsEnabled;
			if (sNbDecks.IsEnabled)
				bLock.Background = new SolidColorBrush(Colors.Black);
			else
				bLock.Background = new SolidColorBrush(Colors.Green);
		}


		private void btnTop_Click(object sender, RoutedEventArgs e)
		{
			// toggle topmost flag
			SetAlwaysOnTop(!GetAlwaysOnTop());
			// Stores the new state on the main window; SetAlwaysOnTop has already set
			// SetupChanged.
			_MainWindow.SettingWindowOnTop = GetAlwaysOnTop();
		}
		#region "Always On Top override winform aoto"
		public bool GetAlwaysOnTop()
		{
			return Topmost;
		}
		/// <summary>
		/// Besides setting Topmost, this paints bTop green when on and flags the setup as changed,
		/// so every caller marks settings dirty.
		/// </summary>
		public void SetAlwaysOnTop(bool Value)
		{
			Topmost = Value;  
			if (Value)  
				bTop.Background = new SolidColorBrush(Colors.Green);  
			else  
				bTop.Background = null;  
			
			_MainWindow.SetupChanged = true;  
		}  
		#endregion
		private void cbRedBlue3D_Click(object sender, RoutedEventArgs e)
		{
			// Writes the same DWORD, 1 or 0, into the Deck1 to Deck4 subkeys under the current
			// user, creating the subkeys if absent.
			bool b = cbRedBlue3D.IsChecked.Value;
			RegistryKey rkApp;
			for (int i = 1; i <= 4; i++)
			{
				rkApp = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\NI\BDN\Deck" + i);
				rkApp.SetValue("RedBlueStereo", (b ? 1 : 0), RegistryValueKind.DWord);
				rkApp.Close();
			}

			_MainWindow.SetupChanged = true;
		}

		private void bDeckTop_Click(object sender, RoutedEventArgs e)
		{
			Button bt = (Button)sender;
			Int32.TryParse(bt.Name.Substring(bt.Name.Length - 1, 1), out int i);
			// The button's background is the toggle state: null means off, so a click on a button
			// with no background turns the option on and paints it green.
			_MainWindow.Decks[i].TopMost = (bt.Background == null);
			bt.Background = _MainWindow.Decks[i].TopMost ? new SolidColorBrush(Colors.Green) : null;
			_MainWindow.SetDeckTopMost(i);
			_MainWindow.SetupChanged = true;
		}

		private void bOutputTop_Click(object sender, RoutedEventArgs e)
		{
			Button bt = (Button)sender;
			Int32.TryParse(bt.Name.Substring(bt.Name.Length - 1, 1), out int i);
			_MainWindow.Decks[i].OutputTopMost = (bt.Background == null);
			bt.Background = _MainWindow.Decks[i].OutputTopMost ? new SolidColorBrush(Colors.Green) : null;
			_MainWindow.SetOutputTopMost(i);
			// When the output chosen for this deck has a '*' in its text, the settings window is
			// forced on top. Deck index 0 is not checked here.
			if ((i == 1 && ((string)cbProjOutputDeck1.SelectedItem)?.Contains('*') == true) ||
				(i == 2 && ((string)cbProjOutputDeck2.SelectedItem)?.Contains('*') == true) ||
				(i == 3 && ((string)cbProjOutputDeck3.SelectedItem)?.Contains('*') == true) ||
				(i == 4 && ((string)cbProjOutputDeck4.SelectedItem)?.Contains('*') == true))
			{
				SetAlwaysOnTop(true);
			}
		}

		private void cbChannel_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			if (_MainWindow == null)
				return;
			ComboBox combo = (ComboBox)sender;
			// Channels are stored 1-based: combo index 0 becomes Channel 1. An empty selection
			// keeps the previous channel.
			Int32.TryParse(combo.Name.Substring(combo.Name.Length - 1, 1), out int i);
			if (combo.SelectedIndex >= 0)
				_MainWindow.Decks[i].Channel = combo.SelectedIndex + 1;
			// Deck 1's channel is mirrored to deck 0.
			if (i == 1)
				_MainWindow.Decks[0].Channel = _MainWindow.Decks[i].Channel;
			if (i == 1)
			{
				// Setting a linked deck's index fires this same handler for that combo, which
				// stores the channel on that deck.
				if (cbLink2.IsChecked == true)
					cbChannelDeck2.SelectedIndex = combo.SelectedIndex;
				if (cbLink3.IsChecked == true)
					cbChannelDeck3.SelectedIndex = combo.SelectedIndex;
				if (cbLink4.IsChecked == true)
					cbChannelDeck4.SelectedIndex = combo.SelectedIndex;
			}
			_MainWindow.SetupChanged = true;
		}

		/// <summary>
		/// Copies deck 1's channel and bass, mid and treble values to every deck whose link box is
		/// checked, not only the one just clicked.
		/// </summary>
		private void cbLink_Click(object sender, RoutedEventArgs e)
		{
			if (cbLink2.IsChecked == true)
			{
				cbChannelDeck2.SelectedIndex = cbChannelDeck1.SelectedIndex;
				sBassDeck2.Value = sBassDeck1.Value;
				sMidDeck2.Value = sMidDeck1.Value;
				sTrebleDeck2.Value = sTrebleDeck1.Value;
			}
			if (cbLink3.IsChecked == true)
			{
				cbChannelDeck3.SelectedIndex = cbChannelDeck1.SelectedIndex;
				sBassDeck3.Value = sBassDeck1.Value;
				sMidDeck3.Value = sMidDeck1.Value;
				sTrebleDeck3.Value = sTrebleDeck1.Value;
			}
			if (cbLink4.IsChecked == true)
			{
				cbChannelDeck4.SelectedIndex = cbChannelDeck1.SelectedIndex;
				sBassDeck4.Value = sBassDeck1.Value;
				sMidDeck4.Value = sMidDeck1.Value;
				sTrebleDeck4.Value = sTrebleDeck1.Value;
			}
		}

		private void cbNDIOut_Click(object sender, RoutedEventArgs e)
		{
			CheckBox cb = (CheckBox)sender;
			// If the name's last character is not a digit, no deck is changed, yet SetupChanged is
			// still set.
			if (Int32.TryParse(cb.Name.Substring(cb.Name.Length - 1, 1), out int i))
				_MainWindow.Decks[i].NDI_Enable = cb.IsChecked.GetValueOrDefault();
			_MainWindow.SetupChanged = true;
		}

		/// <summary>
		/// Depth-first search of the visual tree that returns the first element of type T whose
		/// Name equals childName, or null. Children of type T with another name are still searched
		/// below, and the loop stops at the first match so a later branch cannot overwrite it.
		/// </summary>
		private static T FindChild<T>(DependencyObject parent, string childName) where T : DependencyObject
		{
			if (parent == null) return null;
			T foundChild = default(T);

			int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
			for (int i = 0; i < childrenCount; i++)
			{
				var child = VisualTreeHelper.GetChild(parent, i);
				// If the child is not of the request child type child
				T typedChild = child as T;
				if (typedChild == null)
				{
					// recursively drill down the tree
					foundChild = FindChild<T>(child, childName);
					// If the child is found, break so we do not overwrite the found child. 
					if (foundChild != null) break;
				}
				else
				{
					var frameworkElement = child as FrameworkElement;
					// If the child's name is set for search
					if (frameworkElement != null && frameworkElement.Name == childName)
					{
						// if the child's name is of the request name
						foundChild = (T)child;
						break;
					}
					else
					{
						// recursively drill down the tree
						foundChild = FindChild<T>(child, childName);
						// If the child is found, break so we do not overwrite the found child. 
						if (foundChild != null) break;
					}
				}
			}

			return foundChild;
		}


        /// <summary>
        /// Marks the touch as handled so later handlers on the route do not act on it.
        /// </summary>
        private void Slider_TouchDown(object sender, TouchEventArgs e)
		{
			e.Handled = true;
		}

        private void Slider_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Reuses the move logic so a single click sets the value at the pointer without
            // waiting for a move.
            MouseEventArgs args = new MouseEventArgs(e.MouseDevice, e.Timestamp);
            Slider_OnMouseMove(sender, args);
        }

        /// <summary>
        /// TargetSlider locks onto the first slider pressed, so dragging across other sliders does
        /// not change them; it is released by a move with the button up.
        /// </summary>
        private void Slider_OnMouseMove(object sender, MouseEventArgs e)
		{
			if (e.LeftButton == MouseButtonState.Pressed)
			{
                if (TargetSlider == null)
                {
                    Slider SenderSlider = sender as Slider;
                    MyRangeSlider SenderRange = sender as MyRangeSlider;
                    if (SenderSlider != null)
                    {
                        TargetSlider = SenderSlider;
                    }
                    else
                    if (SenderRange != null)
                    {
                        TargetSlider = SenderRange;

                        Point p = e.GetPosition(SenderRange.MaxThumb);

                        // Picks the thumb nearer to the pointer horizontally, so a press between
                        // thumbs moves the closer end.
                        if (Math.Abs(p.X) < Math.Abs(e.GetPosition(SenderRange.MinThumb).X))
                        {
                            TargetThumb = SenderRange.MaxThumb;
                        }
                        else
                        {
                            TargetThumb = SenderRange.MinThumb;
                        }
                    }
                }
                if (TargetSlider != null)
                {
                    if (TargetSlider is Slider)
                    {
                        Slider MySlider = (Slider)TargetSlider;
                        Point p = e.GetPosition(MySlider);
                        // Maps the pointer to a fraction of the track with a 5-pixel margin at
                        // each end: width 210 and x 105 give (105-5)/200 = 0.5, so with range 0 to
                        // 10 the value becomes 5.
                        double fraction = 1.0 / (MySlider.ActualWidth - 10) * (p.X - 5);
                        double value = (MySlider.Maximum - MySlider.Minimum) * fraction;
                        MySlider.Value = value + MySlider.Minimum;
                    }
                    else
                    if (TargetSlider is MyRangeSlider)
                    {
                        MyRangeSlider MyRange = (MyRangeSlider)TargetSlider;
                        Point p = e.GetPosition(MyRange);
                        // Same 5-pixel-margin mapping as for a plain slider; the result goes only
                        // to the thumb chosen when the drag began.
                        double fraction = 1.0 / (MyRange.ActualWidth - 10) * (p.X - 5);
                        double value = (MyRange.Maximum - MyRange.Minimum) * fraction;
                        if (TargetThumb == MyRange.MaxThumb)
                        {
                            MyRange.RangeMax = (value + MyRange.Minimum);
                        }
                        else
                        {
                            MyRange.RangeMin = (value + MyRange.Minimum);
                        }
                    }
                }
            }
            else
            {
                // Releasing the button clears the lock so the next press may pick another slider.
                TargetSlider = null;
            }
        }

		private void btnAbletonOn_Click(object sender, RoutedEventArgs e)
		{
			// Unchecking stops Ableton Link; checking restarts it through a forced BPM resync.
			if (cbAbletonOn.IsChecked == false)
				_MainWindow.StopAbletonLink();
			else
				_MainWindow.BpmResync(true);
			_MainWindow.SetupChanged = true;
		}

		/// <summary>
		/// Shows the OSC path and value range for the control under an element while the OSC help
		/// toggle is checked. Returns true only for labels other than the two colour labels; every
		/// other case returns false.
		/// </summary>
		private bool ShowOSC_Path(object sender, FrameworkElement e)
		{
			if (plOSC.IsChecked == true && e != null)
			{
				FrameworkElement c = e;
				// Climbs to the nearest ancestor whose name starts with one of these prefixes;
				// none found leaves c null and the method returns false.
				c = FindNamedParent(c, new String[] { "bt", "s", "cbS", "lbStrobeColor", "lbChromaKeyColor" }) as FrameworkElement;

				String ctrlName = c?.Name;

				if ((ctrlName==null) || (ctrlName is "sNbDecks")) return false;

				String[] sParams = new String[] { "", ctrlName };
				// Splits names that contain "Deck": "sBassDeck2" gives "Deck2/" and "sBass", so
				// the path is /Controls/Deck2/sBass. Names without "Deck" give /Controls/ followed
				// by the whole name. Only one digit after "Deck" is kept.
				int deckAt = ctrlName.IndexOf("Deck");
				if (deckAt>=0)
				{
                    sParams[0] = ctrlName.Substring(deckAt, 5) + "/";
					sParams[1] = ctrlName.Substring(0, deckAt);
				}
				if (c is Button)
				{
					tbOscPath.Text = "/Controls/" + String.Concat(sParams);
					lbOscRange.Content = "0 or 1, Integer";
					return false;
				}
				// CheckBox derives from ToggleButton, so check boxes end up here as well.
				if (c is ToggleButton)
				{
					tbOscPath.Text = "/Controls/" + String.Concat(sParams);
					lbOscRange.Content = "0 or 1, Integer";
					return false;
				}
				if (c is Slider)
				{
					Slider s = c as Slider;
					tbOscPath.Text = "/Controls/" + String.Concat(sParams);
					// The strobe speed range text is fixed here instead of being read from the
					// slider's limits.
					if (ctrlName.StartsWith("sStrobeSpeed"))
					{
						lbOscRange.Content = "0.01 to 30, float";
					}
					else
					{
						lbOscRange.Content = s.Minimum.ToString() + " to " + s.Maximum.ToString() + ", float";
					}
					return false;
				}

				if (c is ComboBox)
				{
					ComboBox combo = c as ComboBox;
					tbOscPath.Text = "/Controls/" + String.Concat(sParams);
					// A combo with 4 items shows "0 to 3, Integer".
					lbOscRange.Content = "0 to "+ (combo.Items.Count - 1).ToString()+", Integer";
					return false;
				}

				if (c is MyRangeSlider)
				{
					MyRangeSlider s = c as MyRangeSlider;
					tbOscPath.Text = "/Controls/" + String.Concat(sParams) + "/Max [/Min]";
					lbOscRange.Content = s.Minimum.ToString() + " to " + s.Maximum.ToString() + ", float";
					return false;
				}

				if (c is Label)
				{
					// btAuto gets its range text but no early return, so it falls through to
					// return true like the other labels.
					if (ctrlName== "btAuto")
					{
						tbOscPath.Text = "/Controls/" + String.Concat(sParams);
						lbOscRange.Content = "0=AutoChange Off, 1= On, integer";
					}
					else if (sParams[1] == "lbStrobeColor" || sParams[1] == "lbChromaKeyColor")
					{
						tbOscPath.Text = "/Controls/" + String.Concat(sParams);
						lbOscRange.Content = "#rrggbb, String";
						return false;
                    }
                    else
					{
						// Remaining labels get a path template with a Deck0 to Deck4 placeholder;
						// the range text depends on whether the name starts with "b" or "s", and
						// any other name leaves the previous text.
						tbOscPath.Text = "/Controls/Deck0[1-4]/" + String.Concat(sParams);
						if (ctrlName.StartsWith("b"))
						{
							lbOscRange.Content = "Deck0=All, val. 0=hard, 1=trans, int";
						}
						else if (ctrlName.StartsWith("s"))
						{
							lbOscRange.Content = "Deck0=All Deck, value 0 to 1, float";
						}
					}
					return true;
				}

			}
			return false;
		}

		/// <summary>
		/// Walks up the visual tree until an element with a non-empty name starting with one of the
		/// prefixes is found, or returns null at the root. The prefix "s" matches any name that
		/// starts with s.
		/// </summary>
		private static DependencyObject FindNamedParent(DependencyObject child, String[] StartWith= null)
		{
			//get parent item
			if (child == null)
				return null;

			FrameworkElement c = child as FrameworkElement;
			if (c.Name != "")
			{
				foreach (String s in StartWith)
				{
					if (c.Name.StartsWith(s))
						return child;
				}
			}

            DependencyObject parentObject = VisualTreeHelper.GetParent(child);

			return FindNamedParent(parentObject, StartWith);
		}

		private void btCopy_Click(object sender, RoutedEventArgs e) 
		{
            // Copies the displayed OSC path so it can be pasted into an OSC controller.
            Clipboard.SetText(tbOscPath.Text);
        }

		/// <summary>
		/// Returns the first IPv4 address that DNS lists for this host; if there is none, a message
		/// string is returned and shown as is.
		/// </summary>
		public static string GetLocalIPAddress()
		{
			var host = Dns.GetHostEntry(Dns.GetHostName());
			foreach (var ip in host.AddressList)
			{
				if (ip.AddressFamily == AddressFamily.InterNetwork)
				{
					return ip.ToString();
				}
			}
			return "No IPv4 address found";
		}

		private void cbOscEnable_Checked(object sender, RoutedEventArgs e)
		{
			// Starts OSC input on every check, also when it is checked from code; the IP and port
			// are shown only if the input ended up enabled.
			_MainWindow.StartOscInput();

			if (_MainWindow?.OscInputEnable == true)
			{
				lbOscIP.Content = "My IP:"+ GetLocalIPAddress();
				tbOscPort.Text = _MainWindow.Osc.InputPort.ToString();
			}
		}

		private void cbOscEnable_Click(object sender, RoutedEventArgs e)
		{
			// Only unchecking stops OSC input here, because starting is handled by the Checked
			// event.
			if (cbOscEnable.IsChecked == false)
				_MainWindow.StopOscInput();
			_MainWindow.SetupChanged = true;
		}

		private void cbOscOutputEnable_Checked(object sender, RoutedEventArgs e)
		{
			// The box reflects whether the output actually started; setting it false raises
			// Unchecked, not this handler again.
			cbOscOutputEnable.IsChecked = _MainWindow.StartOscOutput();
		}

		private void cbOscOutputEnable_Click(object sender, RoutedEventArgs e)
		{
			// Only unchecking stops OSC output; checking is handled by cbOscOutputEnable_Checked.
			if (cbOscOutputEnable.IsChecked == false)
				_MainWindow.StopOscOutput();
			_MainWindow.SetupChanged = true;
		}

		private void tbOscPort_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// only authorize numeric, escape =revert, return =validate

			if (e.Key == Key.Escape)
			{
				// Escape restores the port currently in use and swallows the key.
				tbOscPort.Text = _MainWindow.Osc.InputPort.ToString();
				e.Handled = true;
				return;
			}

			// The virtual key code is compared as a character: '0' to '9' are the top-row digits
			// and '`' to 'i' cover the numpad digit codes 0x60 to 0x69. Backspace, Tab and the
			// left and right arrows also pass; anything else is blocked.
			char c = (char)KeyInterop.VirtualKeyFromKey(e.Key);

			if (c < '0' || c > '9')
			{
				// not numeric: tab back right left
				if ((c < '`' || c > 'i') && e.Key != Key.Back && e.Key != Key.Tab && e.Key != Key.Right && e.Key != Key.Left)
				{
					e.Handled = true;
				}
			}

			// if neither shift or ctrl or alt maybe more
			if (e.KeyboardDevice.Modifiers != 0)
				e.Handled = true;

			// Return is blocked as a character but moves focus away, which raises LostFocus and
			// applies the value.
			if (e.Key == Key.Return)
			{
				cbOscEnable.Focus();
			}
		}

		private void tbOscOutputPort_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// only authorize numeric, escape =revert, return =validate

			if (e.Key == Key.Escape)
			{
				// Escape restores the output port currently in use.
				tbOscOutputPort.Text = _MainWindow.Osc.OutputPort.ToString();
				e.Handled = true;
				return;
			}

			char c = (char)KeyInterop.VirtualKeyFromKey(e.Key);

			if (c < '0' || c > '9')
			{
				// not numeric: tab back right left
				if ((c < '`' || c > 'i') && e.Key != Key.Back && e.Key != Key.Tab && e.Key != Key.Right && e.Key != Key.Left)
				{
					e.Handled = true;
				}
			}

			// if neither shift or ctrl or alt maybe more
			if (e.KeyboardDevice.Modifiers != 0)
				e.Handled = true;

			if (e.Key == Key.Return)
			{
				cbOscOutputEnable.Focus();
			}
		}

		private void tbOscIp_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// only authorize numeric, escape =revert, return =validate

			if (e.Key == Key.Escape)
			{
				// Escape restores the current output IP; unlike the port boxes, the period key is
				// also allowed below so dotted addresses can be typed.
				tbOscOutputIp.Text = _MainWindow.Osc.OutputIp;
				e.Handled = true;
				return;
			}

			char c = (char)KeyInterop.VirtualKeyFromKey(e.Key);

			if (c < '0' || c > '9')
			{
				// not numeric: tab back right left
				if ((c < '`' || c > 'i') && e.Key != Key.OemPeriod && e.Key != Key.Back && e.Key != Key.Tab && e.Key != Key.Right && e.Key != Key.Left)
				{
					e.Handled = true;
				}
			}

			// if neither shift or ctrl or alt maybe more
			if (e.KeyboardDevice.Modifiers != 0)
				e.Handled = true;

			// Return moves focus to the input enable box, which makes this box lose focus and
			// store its text.
			if (e.Key == Key.Return)
			{
				cbOscEnable.Focus();
			}
		}

		private void tbOscPort_LostFocus(object sender, RoutedEventArgs e)
		{
			// validate entry
			try
			{
				// Convert.ToInt32 throws on empty, non-numeric or out-of-range text such as
				// 99999999999; the catch then leaves the old port and SetupChanged untouched. No
				// check against the 0 to 65535 port range is made.
				_MainWindow.Osc.InputPort = Convert.ToInt32(tbOscPort.Text);
				_MainWindow.SetupChanged = true;
			}
			catch { }

		}

		private void tbOscOutputPort_LostFocus(object sender, RoutedEventArgs e)
		{
			// validate entry
			try
			{
				_MainWindow.Osc.OutputPort = Convert.ToInt32(tbOscOutputPort.Text);
				_MainWindow.SetupChanged = true;
			}
			catch { }
		}

		private void tbOscIp_LostFocus(object sender, RoutedEventArgs e)
		{
			// validate entry
			try
			{
				// The text is stored as typed, without checking that it is a valid address.
				_MainWindow.Osc.OutputIp = tbOscOutputIp.Text;
				_MainWindow.SetupChanged = true;
			}
			catch { }
		}

		private void tbBpmModulateSpeedRef_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// only authorize numeric, escape =revert, return =validate

			if (e.Key == Key.Escape)
			{
				// Escape restores the BPM reference currently in use.
				tbBpmModulateSpeedRef.Text = _MainWindow.BpmSpeedReference.ToString();
				e.Handled = true;
				return;
			}

			char c = (char)KeyInterop.VirtualKeyFromKey(e.Key);

			if (c < '0' || c > '9')
			{
				// not numeric: tab back right left
				if ((c < '`' || c > 'i') && e.Key != Key.Back && e.Key != Key.Tab && e.Key != Key.Right && e.Key != Key.Left)
				{
					e.Handled = true;
				}
			}

			// if neither shift or ctrl or alt maybe more
			if (e.KeyboardDevice.Modifiers != 0)
				e.Handled = true;

			if (e.Key == Key.Return)
			{
				cbBpmModulateSpeed.Focus();
			}
		}

		private void tbBpmModulateSpeedRef_LostFocus(object sender, RoutedEventArgs e)
		{
			// validate entry
			try
			{
				// The reference is stored even when zero or negative, but the animation speed is
				// updated only for a positive one: bpm 128 with reference 64 gives speed 2. The
				// text is parsed with the current culture.
				_MainWindow.BpmSpeedReference = Convert.ToDouble(tbBpmModulateSpeedRef.Text);
				if (_MainWindow.BpmSpeedReference > 0)
					_MainWindow.SetAnimationSpeed(_MainWindow.bpm / _MainWindow.BpmSpeedReference);
				_MainWindow.SetupChanged = true;
			}
			catch {}

		}

		private void imgTimeSetting_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Remembers where the press happened; a non-zero point arms one drag, and
			// ButtonDragSource is cleared so this drag is not taken for a button drag.
			DragSourcePosL = e.GetPosition(this);
  			_MainWindow.ButtonDragSource = null;
		}

		private void imgTimeSetting_MouseMove(object sender, MouseEventArgs e)
		{
			// drag drop requires to press mouse for some time
			// before real drag start if GiveFeedback and other event are in the main form
			// fire event even if left click immediately after drag started since we are in the winform event handler
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				if (_MainWindow == null)
				{
					return;
				}
				if (!_MainWindow.InitDone)
				{
					return;
				}

				// (0,0) is the marker for a drag already started during this press, so a press
				// exactly at the window origin never starts a drag.
				if (DragSourcePosL.X == 0 && DragSourcePosL.Y == 0)
				{
					// we already started a drag from a mouve move
					return;
				}

				Point pos = e.GetPosition(this);
				Vector Vector = DragSourcePosL - pos;

				// A drag starts only once the pointer has moved past the system's minimum drag
				// distance on either axis.
				if (Math.Abs(Vector.X) > SystemParameters.MinimumHorizontalDragDistance * 1 || Math.Abs(Vector.Y) > SystemParameters.MinimumVerticalDragDistance * 1)
				{
					DataObject helper = new DataObject();
					String name = "";
					SettingCapture capture = null;
					// A border name such as "imgColorSettingDeck2" gives prefix "imgColorSetting"
					// and deck 2. A name whose last character is not a digit leaves deck 0, and an
					// unknown prefix leaves capture null.
					name = ((Border)sender).Name;
					int deckAt = name.IndexOf("Deck");
					int iDeck;
					Int32.TryParse(name.Substring(name.Length - 1, 1), out iDeck);

					if (deckAt >= 0)
						name = name.Substring(0, deckAt);

					switch (name)
					{
						case "imgTimeSetting":
							capture = new SettingCapture(SettingCapture.Types.Time, _MainWindow.Decks[iDeck], _MainWindow.Decks[iDeck].dEffects);
							break;
						case "imgColorSetting":
							capture = new SettingCapture(SettingCapture.Types.Color, _MainWindow.Decks[iDeck], _MainWindow.Decks[iDeck].dEffects);
							break;
						case "imgStrobeSetting":
							capture = new SettingCapture(SettingCapture.Types.Strobe, _MainWindow.Decks[iDeck], _MainWindow.Decks[iDeck].dEffects);
							break;
						case "imgAudioSetting":
							capture = new SettingCapture(SettingCapture.Types.Audio, _MainWindow.Decks[iDeck], _MainWindow.Decks[iDeck].dEffects);
							break;
					}
					helper.SetData("SettingCapture", capture);
					// DoDragDrop blocks until the drop ends; the marker is set afterwards so
					// further moves in the same press do nothing.
					DragDrop.DoDragDrop(this, helper, DragDropEffects.Copy | DragDropEffects.Move);
					DragSourcePosL = new Point(0, 0);
				}
			}
		}

		private void pDeck_MouseMove(object sender, MouseEventArgs e)
		{
			// drag drop requires to press mouse for some time
			// before real drag start if GiveFeedback and other event are in the main form
			// fire event even if left click immediately after drag started since we are in the winform event handler
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				if (_MainWindow == null)
				{
					return;
				}
				if (!_MainWindow.InitDone)
				{
					return;
				}

				if (DragSourcePosL.X == 0 && DragSourcePosL.Y == 0)
				{
					// we already started a drag from a mouve move
					return;
				}

				Point pos = e.GetPosition(this);
				Vector Vector = DragSourcePosL - pos;

				// The horizontal threshold is twice the system minimum while the vertical one is
				// not, so sideways moves need more travel before a drag starts.
				if (Math.Abs(Vector.X) > SystemParameters.MinimumHorizontalDragDistance * 2 || Math.Abs(Vector.Y) > SystemParameters.MinimumVerticalDragDistance * 1)
				{
					DataObject helper = new DataObject();
					String name = ((ToggleButton)sender).Name;
					
					if (Int32.TryParse(name.Substring(name.Length - 1, 1), out int i))
					{
						// deck settings
						Border deckPanel = GetDeckPanel(i);
						if (deckPanel != null)
						{
							// The deck's settings panel itself is the drag payload, found by name
							// through GetDeckPanel.
							helper.SetData("DeckSettings", deckPanel);
							DragDrop.DoDragDrop(this, helper, DragDropEffects.Move);
							DragSourcePosL = new Point(0, 0);
						}
					}
				}
			}
		}

		/// <summary>
		/// Expects a deck number from 1 to 4 and returns null when no panel of that name exists.
		/// </summary>
		public Border GetDeckPanel(int Deck) // 1..4
		{
			return FindChild<Border>(spDecks, "lbSettingDeck" + Deck.ToString());
		}

		private void btStrobeTrigger_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			Control c = (Control)sender;
			Int32.TryParse(c.Name.Substring(c.Name.Length - 1, 1), out int i);
			// The strobe takes the current BPM before starting and runs until the matching
			// button-up handler stops it.
			_MainWindow.Decks[i].Strobe.Bpm = _MainWindow.bpm;
			_MainWindow.Decks[i].Strobe.StartStrobe(false);
		}

		private void btStrobeTrigger_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			Control c = (Control)sender;
			Int32.TryParse(c.Name.Substring(c.Name.Length - 1, 1), out int i);
			_MainWindow.Decks[i].Strobe.StopStrobe(false);
		}

		private void btStrobeTrigger_PreviewTouchDown(object sender, TouchEventArgs e)
		{
			// Passes null for the mouse arguments, which the mouse handler does not read, so touch
			// and mouse start the strobe the same way.
			btStrobeTrigger_PreviewMouseLeftButtonDown(sender, null);
			e.Handled = true;
		}

		private void btStrobeTrigger_PreviewTouchUp(object sender, TouchEventArgs e)
		{
			// Stops the strobe through the mouse handler, again with null arguments.
			btStrobeTrigger_PreviewMouseLeftButtonUp(sender, null);
			e.Handled = true;
		}

		private void Label_PreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			// Swallows the press so controls further along the route do not react to it.
			e.Handled = true;
		}
    }
}
