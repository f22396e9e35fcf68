/*
 * Handles the main window's library interactions: category show/hide toggles, text search, a
 * custom maximize and drag for the window, cycling between favourite windows, drag-and-drop of
 * library buttons and files onto category panels, and rating and preview capture. Handlers that
 * change the library edit Presets, PresetWraps or button visibility first and then call
 * UpdatePresetLibrary. Drops resolve a target folder with GetDropPath and pick a collision-free
 * name with GetUniqueFileName. They then copy or move the file with its same-named .jpg, .comp and
 * .warp companions and insert the button into its category list in ButtonComparer order. Favourite
 * capture runs one task per open category and applies the collected ratings only after all tasks
 * finish.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Rug.Osc;
using MilkDropUI;
using System.Net.Sockets;
using SharpSpout;
using System.Text.RegularExpressions;
using System.Windows.Controls.Primitives;
using System.Drawing;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.Window;
using System.Drawing.Imaging;
using System.Runtime.InteropServices.ComTypes;
using System.Xml.Serialization;
using Forms = System.Windows.Forms;

namespace MilkDropUI
{
	public partial class MainWindow : Window
	{
		/// <summary>
		/// The clicked image's Tag is the category key into PresetCatButtons, and an unknown key
		/// does nothing. With All set, every category except the four header entries is switched to
		/// the opposite of the clicked category's current state, so one click on an open category
		/// closes them all.
		/// </summary>
		private void ToggleCatVisibility(object sender, bool All)
		{
			string Dir = (string)((System.Windows.Controls.Image)sender).Tag;
			if (PresetCatButtons.ContainsKey(Dir))
			{
				bool Hide = (string)PresetCatButtons[Dir].Tag == "CatOpen";
				if (All)
				{
					foreach (string fDir in PresetCatButtons.Keys)
					{
						if (fDir == "--- Presets ---" || fDir == "--- Image Sprites ---" || fDir == "--- Spout Sprites ---" || fDir == "--- NDI Sprites ---")
							continue;

						CatVisibility(fDir, !Hide);
					}
				}
				else
				{
					CatVisibility(Dir, !Hide);
				}

				// Called after the Tags change because those Tags decide open or closed state,
				// e.g. StartFavoriteCapture only scans categories tagged CatOpen.
				UpdatePresetLibrary();
			}
		}
		/// <summary>
		/// Swaps the category icon to the open or hidden image and records the state as CatOpen or
		/// CatHide in the panel's Tag. ToggleCatVisibility and StartFavoriteCapture read the Tag,
		/// not the icon.
		/// </summary>
		private void CatVisibility(string Cat, bool Visible)
		{
			string Path = @"pack://application:,,,/NestDrop;component/image/";
			Path += (Visible ? "CatOpen.png" : "CatHide.png");

			((System.Windows.Controls.Image)PresetCatButtons[Cat].Children[0]).Source = new ImageSourceConverter().ConvertFromString(Path) as ImageSource;
			PresetCatButtons[Cat].Tag = (Visible ? "CatOpen" : "CatHide");
		}
		#region winbutton handling

		/// <summary>
		/// A double-click on the title area toggles the custom maximize, while single-button drags
		/// are handled in SP1_MouseMove.
		/// </summary>
		private void SP1_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (e.ClickCount == 2)
			{
				btnMax_Click(sender, null);
				return;
			}
		}

		private void SP1_MouseMove(object sender, MouseEventArgs e)
		{
			if (e.MouseDevice.LeftButton == MouseButtonState.Pressed)
			{
				// Dragging a maximized window first restores it, keeping the saved left, width and
				// height but the current Top. It returns without DragMove, so the drag only takes
				// effect on a later move event.
				if (_isMaximized)
				{
					_restoreBounds = new Rect(_restoreBounds.Left, Top, _restoreBounds.Width, _restoreBounds.Height);
					btnMax_Click(sender, null);
					return;
				}
				DragMove();
			}
		}

		private void btnMin_Click(object sender, RoutedEventArgs e)
		{
			if (WindowState != WindowState.Minimized)
				WindowState = WindowState.Minimized;
		}

		/// <summary>
		/// Maximize is emulated by sizing the window to the working area of the screen that holds
		/// it, so the taskbar stays visible. _restoreBounds keeps the normal position and size, and
		/// _isMaximized, not WindowState, tracks the state. Example: on a 1920x1080 screen with a
		/// 40-pixel bottom taskbar, the window becomes 1920x1040 at 0,0.
		/// </summary>
		private void btnMax_Click(object sender, RoutedEventArgs e)
		{
			if (!_isMaximized)
			{
				_restoreBounds = new Rect(Left, Top, Width, Height);
				var wih = new WindowInteropHelper(this);
				var screen = Forms.Screen.FromHandle(wih.Handle);
				Top = screen.WorkingArea.Top;
				Left = screen.WorkingArea.Left;
				this.Height = screen.WorkingArea.Height;
				this.Width = screen.WorkingArea.Width;
				_isMaximized = true;
				btnMaxImg.Source = new ImageSourceConverter().ConvertFromString("pack://application:,,,/NestDrop;component/image/max0.png") as ImageSource;
			}
			else
			{
				Left = _restoreBounds.Left;
				Top = _restoreBounds.Top;
				this.Width = _restoreBounds.Width;
				this.Height = _restoreBounds.Height;
				_isMaximized = false;
				btnMaxImg.Source = new ImageSourceConverter().ConvertFromString("pack://application:,,,/NestDrop;component/image/max1.png") as ImageSource;
			}
			ButtonDragSource = null;

			UpdatePresetLibrary();
		}

		/// <summary>
		/// A system maximize, such as a Windows snap, is turned back into Normal and replaced by
		/// the custom maximize, so _isMaximized remains the only record of the state. If the window
		/// is already custom-maximized, only the system state is undone.
		/// </summary>
		private void Window_StateChanged(object sender, EventArgs e)
		{
			if (WindowState == WindowState.Maximized)
			{
				WindowState = WindowState.Normal;
				if (!_isMaximized)
					btnMax_Click(sender, null);
			}
		}

		private void btnClose_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		/// <summary>
		/// There are three modes. An empty box restores the favourites filter through
		/// ApplyPresetFavFilter(false). Text with exactly two double quotes is one phrase with the
		/// quotes removed, and anything else is split on spaces and kept if any word matches.
		/// Matching ignores case and checks the file path and comments. Example: "deep blue" keeps
		/// only presets containing deep blue, while deep blue keeps those containing deep or blue.
		/// </summary>
		private void txtSearch_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (txtSearch.Text == "")
			{
				ApplyPresetFavFilter(false);
			}
			else if (txtSearch.Text.Count(f => f == '"') == 2)
			{
				var SearchText = txtSearch.Text.Replace("\"", "");
				foreach (var Preset in Presets.Values)
				{
					// Child buttons, Type 3 buttons and trashed presets are skipped, so the search
					// leaves their Visibility as it was.
					if (Preset.PresetParent != null || Preset.Type == 3 || Preset.IsTrashed)
						continue;

					var keep = false;
					if (
					Preset.FileNamePath.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0
					|| Preset.GetComments().IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0
					)
					{
						keep = true;
					}
					Preset.Visibility = keep ? Visibility.Visible : Visibility.Collapsed;
				}
			}
			else
			{
				var keyWords = txtSearch.Text.Trim().Split(' ');
				foreach (var Preset in Presets.Values)
				{
					if (Preset.PresetParent != null || Preset.Type == 3 || Preset.IsTrashed)
						continue;

					var keep = false;
					foreach (var keyWord in keyWords)
					{
						if (
						Preset.FileNamePath.IndexOf(keyWord, StringComparison.OrdinalIgnoreCase) >= 0
						|| Preset.GetComments().IndexOf(keyWord, StringComparison.OrdinalIgnoreCase) >= 0
						)
						{
							keep = true;
						}
					}
					Preset.Visibility = keep ? Visibility.Visible : Visibility.Collapsed;
				}
			}
			UpdatePresetLibrary();
		}

		/// <summary>
		/// Moves focus among favourite windows in four passes, each returning at its first hit. If
		/// the main window has focus, it brings up the window flagged Active. Otherwise it steps
		/// from the focused favourite window to the next non-collapsed one, or the previous one
		/// when Back is set. Failing that it steps from the Active-flagged window, and failing that
		/// it brings up the first visible one. Minimized targets are restored before Activate.
		/// </summary>
		public void NextFavWindowActive(bool Back = false)
		{
			if (IsActive)
			{
				//first look if any fav window active
				for (int i = 0; i < FavoriteWinList.Count; i++)
				{
					if (FavoriteWinList[i].Active)
					{
						if (FavoriteWinList[i].WindowState == WindowState.Minimized)
							FavoriteWinList[i].WindowState = WindowState.Normal;

						FavoriteWinList[i].Activate();
						return;
					}
				}
			}

			for (int i = 0; i < FavoriteWinList.Count; i++)
			{
				if (FavoriteWinList[i].IsActive)
				{
					int j = 0;
					// The index wraps at both ends, so with three windows, forward from 2 gives 0
					// and back from 0 gives 2. The j guard ends the loop after Count+2 steps when
					// every window is collapsed, leaving i on a collapsed window.
					do
					{
						i = Back ? i - 1 : i + 1;
						if (i >= FavoriteWinList.Count)
							i = 0;
						if (i < 0)
							i = FavoriteWinList.Count - 1;
					} while (FavoriteWinList[i].Visibility == Visibility.Collapsed && j++ <= FavoriteWinList.Count);

					if (FavoriteWinList[i].WindowState == WindowState.Minimized)
						FavoriteWinList[i].WindowState = WindowState.Normal;

					FavoriteWinList[i].Activate();
					return;
				}
			}

			for (int i = 0; i < FavoriteWinList.Count; i++)
			{
				if (FavoriteWinList[i].Active)
				{
					int j = 0;
					do
					{
						i = Back ? i - 1 : i + 1;
						if (i >= FavoriteWinList.Count)
							i = 0;
						if (i < 0)
							i = FavoriteWinList.Count - 1;
					} while (FavoriteWinList[i].Visibility == Visibility.Collapsed && j++ <= FavoriteWinList.Count);

					if (FavoriteWinList[i].WindowState == WindowState.Minimized)
						FavoriteWinList[i].WindowState = WindowState.Normal;

					FavoriteWinList[i].Activate();
					return;
				}
			}
			for (int i = 0; i < FavoriteWinList.Count; i++)
			{
				if (FavoriteWinList[i].Visibility == Visibility.Visible)
				{
					if (FavoriteWinList[i].WindowState == WindowState.Minimized)
						FavoriteWinList[i].WindowState = WindowState.Normal;

					FavoriteWinList[i].Activate();
					return;
				}
			}
		}
		/// <summary>
		/// Forwards a wheel event to the base Window handler, so code outside the class can reach
		/// the protected OnMouseWheel.
		/// </summary>
		public void doMouseWheel(MouseWheelEventArgs e)
		{
			base.OnMouseWheel(e);
		}
		/// <summary>
		/// For Types 1, 2, 5, SPOUTSPRITE and NDISPRITE, only one window per deck and type may
		/// carry the Active flag. Every other flagged window with the same deck and type is cleared
		/// before this one is set. Other types are only restored and optionally focused. Id indexes
		/// FavoriteWinList and is not range-checked here.
		/// </summary>
		private void SetFavWindowActive(int Id, bool Activate = true)
		{
			if (FavoriteWinList[Id].Type == 1 || FavoriteWinList[Id].Type == 2 || FavoriteWinList[Id].Type == 5 || FavoriteWinList[Id].Type == SPOUTSPRITE || FavoriteWinList[Id].Type == NDISPRITE)
			{
				foreach (var win in FavoriteWinList)
				{
					if (win.Active && win.GetDeck() == FavoriteWinList[Id].GetDeck() && win.Type == FavoriteWinList[Id].Type)
					{
						win.Active = false;
					}
				}
				FavoriteWinList[Id].Active = true;
			}

			if (FavoriteWinList[Id].WindowState == WindowState.Minimized)
				FavoriteWinList[Id].WindowState = WindowState.Normal;

			if (Activate)
				FavoriteWinList[Id].Activate();
		}

		/// <summary>
		/// Looks the window up by reference; a window not in FavoriteWinList is ignored.
		/// </summary>
		public void SetFavWindowActive(FavoriteWin FavWin, bool Activate = true)
		{
			var Id = FavoriteWinList.IndexOf(FavWin);
			if (Id >= 0)
				SetFavWindowActive(Id, Activate);
		}

		/// <summary>
		/// When an Active window closes, the flag and focus pass to the first other window of the
		/// same deck that is not collapsed and is neither Type 3 nor Type 4. If none qualifies, no
		/// window is flagged.
		/// </summary>
		public void FavoriteWindowDying(FavoriteWin Win)
		{
			if (Win.Active)
			{
				foreach (var win in FavoriteWinList)
				{
					if (win != Win && win.Type != 3 && win.Type != MIDI && win.Visibility != Visibility.Collapsed && win.GetDeck() == Win.GetDeck())
					{
						win.Active = true;
						win.Activate();
						break;
					}
				}
			}
		}
		#endregion

		#region Drag&Drop Playlist
		/// <summary>
		/// Handles drops of library buttons, taken from the Presets, Sprites, Midis or Settings
		/// format checked in that order, and of Explorer files. Buttons from a favourite window are
		/// detached from it. Type 1 and Type 2 library buttons are moved with Shift or copied with
		/// Ctrl into the folder under the drop point, unless their library is locked. Dropped .milk
		/// files become presets, .jpg and .png files become sprites, and an .xml drop loads
		/// configuration.
		/// </summary>
		private void WP_Drop(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent("Presets") || e.Data.GetDataPresent("Sprites") || e.Data.GetDataPresent("Midis") || e.Data.GetDataPresent("Settings"))
			{
				List<PresetButton> Buttons;
				if (e.Data.GetDataPresent("Presets"))
					Buttons = (List<PresetButton>)e.Data.GetData("Presets");
				else if (e.Data.GetDataPresent("Sprites"))
					Buttons = (List<PresetButton>)e.Data.GetData("Sprites");
				else if (e.Data.GetDataPresent("Midis"))
					Buttons = (List<PresetButton>)e.Data.GetData("Midis");
				else
					Buttons = (List<PresetButton>)e.Data.GetData("Settings");

				if (Buttons?.Count > 0)
				{
					FavoriteWin SourceWin = null;
					bool NeedRefresh = false;
					foreach (PresetButton Button in Buttons)
					{
						// Any of decks 1 to 4 whose active preset is this button falls back to the
						// button's parent before the detach. If DetachPreset does not return true,
						// the button stays linked and the next one is processed.
						if (Button.FavWindow != null && Button.FavWindow?.IsFileExplorer == false)
						{
							SourceWin = Button.FavWindow;
							for (int i = 1; i <= 4; i++)
							{
								if (Button == Decks[i].ActivePreset) Decks[i].ActivePreset = Button.PresetParent;
							}

							if (SourceWin?.DetachPreset(Button, true, true) != true) continue;

							if (Button.PresetParent?.PresetChild?.Contains(Button) == true) { Button.PresetParent.PresetChild.Remove(Button); }

							if (Presets.ContainsValue(Button))
							{
								Presets.Remove(Button.Id);
							}
						}
						else if (Button.Type == 1 && !bPresetsLock)
						{
							//check if drop ok
							if (e.KeyStates != DragDropKeyStates.ControlKey && e.KeyStates != DragDropKeyStates.ShiftKey)
								return;

							// KeyStates must equal exactly Ctrl (copy) or Shift (move). Any other
							// state returns at once, abandoning the remaining buttons and leaving
							// e.Handled unset.
							bool IsClone = e.KeyStates == DragDropKeyStates.ControlKey;

							string PresetDir = GetDropPath(sender, e);
							if (PresetDir == null) return;
							string DestinationFileName = System.IO.Path.Combine(PresetDir, System.IO.Path.GetFileName(Button.FileNamePath));
							// The first folder below PresetPath picks the category list. For
							// example, with PresetPath ending in a separator, PresetPath +
							// Ambient\a.milk gives Dirs[0] Ambient and key >Ambient. A file
							// directly in PresetPath gives its file name, which has no key, so the
							// root --- Presets --- list is used.
							var Dirs = DestinationFileName.Substring(PresetPath.Length).Split(System.IO.Path.DirectorySeparatorChar);
							List<PresetButton> TargetList = null;
							if (PresetWraps.ContainsKey(">" + Dirs[0]))
							{
								TargetList = PresetWraps[">" + Dirs[0]];
							}
							else
							{
								TargetList = PresetWraps["--- Presets ---"];
							}

							// A move into the file's own folder, or a move of a file-explorer
							// button, ends the drop. Otherwise the button is taken out of its
							// current category list so it can be reinserted under the new one.
							if (!IsClone)
							{
								//drag and drop in the same folder
								if (PresetDir == System.IO.Path.GetDirectoryName(Button.FileNamePath) || Button.FavWindow?.IsFileExplorer == true)
									return;

								List<PresetButton> SourceList = null;
								Dirs = Button.FileNamePath.Substring(PresetPath.Length).Split(System.IO.Path.DirectorySeparatorChar);
								if (PresetWraps.ContainsKey(">" + Dirs[0]))
								{
									SourceList = PresetWraps[">" + Dirs[0]];
								}
								else
								{
									SourceList = PresetWraps["--- Presets ---"];
								}

								if (SourceList?.Contains(Button) == true) SourceList.Remove(Button);

							}


							// The unique name is chosen for the .milk file, and its base name is
							// reused for each companion, so a renamed preset keeps its .jpg, .comp
							// and .warp together. Paths of 258 characters or more get the \\?\
							// prefix so long paths are accepted.
							DestinationFileName = GetUniqueFileName(DestinationFileName);
							string SourcePath = System.IO.Path.GetFullPath(Button.FileNamePath);
							if (SourcePath.Length >= 258) SourcePath = @"\\?\" + SourcePath;
							string SourceImage = System.IO.Path.ChangeExtension(SourcePath, ".jpg");
							string SourceCompShader = System.IO.Path.ChangeExtension(SourcePath, ".comp");
							string SourceWarpShader = System.IO.Path.ChangeExtension(SourcePath, ".warp");
							string[] SourceFiles = { SourcePath, SourceImage, SourceCompShader, SourceWarpShader };
							string DestinationBaseName = System.IO.Path.GetFileNameWithoutExtension(DestinationFileName);

							// Each existing companion is copied with overwrite and, on a move,
							// deleted afterward. Any exception silently ends the copying, yet the
							// button is still renamed and inserted below.
							try
							{
								foreach (string SourceFileName in SourceFiles)
								{
									if (File.Exists(SourceFileName))
									{
										string DestFileName = System.IO.Path.GetFullPath(System.IO.Path.Combine(PresetDir, DestinationBaseName + System.IO.Path.GetExtension(SourceFileName)));
										if (DestFileName.Length >= 258) DestFileName = @"\\?\" + DestFileName;
										File.Copy(SourceFileName, DestFileName, true);
										if (!IsClone)
											File.Delete(SourceFileName);
									}
								}
							}
							catch
							{ }
							// On a copy, the button is duplicated with the source's comments and
							// animation speed and cut loose from any parent or child link to the
							// source. It is given the next Id, the highest key plus one. On a
							// move, the same button object is reused.
							PresetButton NewPreset = Button;
							if (IsClone)
							{
								NewPreset = new PresetButton(Button, null);
								NewPreset.PresetParent = null;
								Button.PresetChild.Remove(NewPreset);
								NewPreset.SetComments(Button.GetComments());
								NewPreset.AnimSpeed = Button.AnimSpeed;
								NewPreset.Id = Presets.Keys.Max() + 1;
								Presets.Add(NewPreset.Id, NewPreset);
							}

							NewPreset.ChangeFileName(null, System.IO.Path.Combine(PresetDir, System.IO.Path.GetFileName(DestinationFileName)));
							// BinarySearch returns the complement of the insertion point when no
							// equal item exists, e.g. -3 becomes 2, so the list stays in
							// ButtonComparer order without a full sort.
							int index = TargetList.BinarySearch(NewPreset, ButtonComparer);
							if (index < 0)
								index = ~index;
							TargetList.Insert(index, NewPreset);
							NeedRefresh = true;

						}
						else if (Button.Type == 2 && !bSpritesLock)
						{
							//check if drop ok
							if (e.KeyStates != DragDropKeyStates.ControlKey && e.KeyStates != DragDropKeyStates.ShiftKey)
								return;

							// Sprites follow the preset rules but use SpritesPath, >> category
							// keys and the --- Image Sprites --- root list. Each sprite is a
							// single file with no companions and no animation speed.
							bool IsClone = e.KeyStates == DragDropKeyStates.ControlKey;

							string PresetDir = GetDropPath(sender, e);
							if (PresetDir == null) return;
							string DestinationFileName = System.IO.Path.Combine(PresetDir, System.IO.Path.GetFileName(Button.FileNamePath));
							var Dirs = DestinationFileName.Substring(SpritesPath.Length).Split(System.IO.Path.DirectorySeparatorChar);
							List<PresetButton> TargetList = null;
							if (PresetWraps.ContainsKey(">>" + Dirs[0]))
							{
								TargetList = PresetWraps[">>" + Dirs[0]];
							}
							else
							{
								TargetList = PresetWraps["--- Image Sprites ---"];
							}

							if (!IsClone)
							{
								//drag and drop in the same folder
								if (PresetDir == System.IO.Path.GetDirectoryName(Button.FileNamePath) || Button.FavWindow?.IsFileExplorer == true)
									return;

								List<PresetButton> SourceList = null;
								Dirs = Button.FileNamePath.Substring(SpritesPath.Length).Split(System.IO.Path.DirectorySeparatorChar);
								if (PresetWraps.ContainsKey(">>" + Dirs[0]))
								{
									SourceList = PresetWraps[">>" + Dirs[0]];
								}
								else
								{
									SourceList = PresetWraps["--- Image Sprites ---"];
								}

								if (SourceList?.Contains(Button) == true) SourceList.Remove(Button);
							}


							// Here the unique name itself is the copy target, already long-path
							// prefixed when needed.
							DestinationFileName = GetUniqueFileName(DestinationFileName);
							string SourcePath = System.IO.Path.GetFullPath(Button.FileNamePath);
							if (SourcePath.Length >= 258) SourcePath = @"\\?\" + SourcePath;

							try
							{
								if (File.Exists(SourcePath))
								{
									File.Copy(SourcePath, DestinationFileName, true);
									if (!IsClone)
										File.Delete(SourcePath);
								}
							}
							catch
							{ }
							PresetButton NewPreset = Button;
							if (IsClone)
							{
								NewPreset = new PresetButton(Button, null);
								NewPreset.PresetParent = null;
								Button.PresetChild.Remove(NewPreset);
								NewPreset.SetComments(Button.GetComments());
								NewPreset.Id = Presets.Keys.Max() + 1;
								Presets.Add(NewPreset.Id, NewPreset);
							}

							NewPreset.ChangeFileName(null, System.IO.Path.Combine(PresetDir, System.IO.Path.GetFileName(DestinationFileName)));
							int index = TargetList.BinarySearch(NewPreset, ButtonComparer);
							if (index < 0)
								index = ~index;
							TargetList.Insert(index, NewPreset);
							NeedRefresh = true;
						}
					}
					// The library is refreshed when any button was moved or copied, or when the
					// last detached button came from a Type 7 window. SetupChanged is set for
					// every non-empty button drop.
					if (NeedRefresh || SourceWin?.Type == 7) UpdatePresetLibrary();
					e.Handled = true;
					SetupChanged = true;
					return;
				}
			}
			else if (e.Data.GetDataPresent(DataFormats.FileDrop))
			{
				// Any extension starting with .milk makes this a preset drop and stops the scan. A
				// .jpg or .png marks a sprite drop, which a later .milk still overrides.
				string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
				if (files.Count() == 0) return;
				int FileType = 0;
				string Extension = "";
				foreach (string DroppedFile in files)
				{
					Extension = System.IO.Path.GetExtension(DroppedFile).ToLower();
					if (Extension == ".jpg" || Extension == ".png")
					{
						FileType = 2;
					}
					else if (Extension.StartsWith(".milk"))
					{
						FileType = 1;
						break;
					}
				}

				// Extension keeps the last name examined, so configuration files load when that
				// name is .xml, e.g. a drop of only .xml files.
				if (Extension == ".xml")
				{
					LoadConfigFiles(files);
					UpDateMIDIPreview();
				}
				else if (FileType == 2)
				{
					if (!bSpritesLock)
					{
						foreach (string DroppedFile in files)
						{
							// The drop folder is worked out again for each file. If it cannot be
							// resolved the whole drop stops, and files already copied stay copied.
							string DestinationFileName = GetDropPath(sender, e);
							if (DestinationFileName == null) return;
							DestinationFileName = System.IO.Path.Combine(DestinationFileName, System.IO.Path.GetFileName(DroppedFile));
							var Dirs = DestinationFileName.Substring(SpritesPath.Length).Split(System.IO.Path.DirectorySeparatorChar);
							List<PresetButton> TargetList = null;
							if (PresetWraps.ContainsKey(">>" + Dirs[0]))
							{
								TargetList = PresetWraps[">>" + Dirs[0]];
							}
							else
							{
								TargetList = PresetWraps["--- Image Sprites ---"];
							}


							DestinationFileName = GetUniqueFileName(DestinationFileName);
							string SourcePath = System.IO.Path.GetFullPath(DroppedFile);
							if (SourcePath.Length >= 258) SourcePath = @"\\?\" + SourcePath;

							try
							{
								if (File.Exists(SourcePath))
									File.Copy(SourcePath, DestinationFileName, true);
							}
							catch
							{ }
							// Each dropped file becomes a new button with an Id one above the
							// current highest and is added to Presets. It is added to PresetDic
							// under its path unless that path is already there. The original file
							// is copied, never deleted.
							int PresetId = Presets.Keys.Max() + 1;
							PresetButton Preset = new PresetButton(DestinationFileName, PresetId, 2, this);
							Presets.Add(PresetId, Preset);
							string PresetFileNamePath = Preset.FileNamePath;
							if (!PresetDic.ContainsKey(PresetFileNamePath))
								PresetDic.Add(PresetFileNamePath, PresetId);

							int index = TargetList.BinarySearch(Preset, ButtonComparer);
							if (index < 0)
								index = ~index;
							TargetList.Insert(index, Preset);
						}
						e.Handled = true;
						UpdatePresetLibrary();
						return;
					}
				}
				else if (FileType == 1 && !bPresetsLock)
				{
					// Non-.milk names in a preset drop are skipped. For each .milk, the file and
					// its .jpg, .comp and .warp companions are copied under the unique base name,
					// and the sources are left in place.
					foreach (string DroppedFile in files)
					{
						Extension = System.IO.Path.GetExtension(DroppedFile).ToLower();
						if (Extension.StartsWith(".milk"))
						{
							string PresetDir = GetDropPath(sender, e);
							if (PresetDir == null) return;
							string DestinationFileName = System.IO.Path.Combine(PresetDir, System.IO.Path.GetFileName(DroppedFile));
							var Dirs = DestinationFileName.Substring(PresetPath.Length).Split(System.IO.Path.DirectorySeparatorChar);
							List<PresetButton> TargetList = null;
							if (PresetWraps.ContainsKey(">" + Dirs[0]))
							{
								TargetList = PresetWraps[">" + Dirs[0]];
							}
							else
							{
								TargetList = PresetWraps["--- Presets ---"];
							}

							DestinationFileName = GetUniqueFileName(DestinationFileName);
							string SourcePath = System.IO.Path.GetFullPath(DroppedFile);
							if (SourcePath.Length >= 258) SourcePath = @"\\?\" + SourcePath;
							string SourceImage = System.IO.Path.ChangeExtension(SourcePath, ".jpg");
							string SourceCompShader = System.IO.Path.ChangeExtension(SourcePath, ".comp");
							string SourceWarpShader = System.IO.Path.ChangeExtension(SourcePath, ".warp");
							string[] SourceFiles = { SourcePath, SourceImage, SourceCompShader, SourceWarpShader };
							string DestinationBaseName = System.IO.Path.GetFileNameWithoutExtension(DestinationFileName);
							try
							{
								foreach (string SourceFileName in SourceFiles)
								{
									if (File.Exists(SourceFileName))
									{
										string DestFileName = System.IO.Path.GetFullPath(System.IO.Path.Combine(PresetDir, DestinationBaseName + System.IO.Path.GetExtension(SourceFileName)));
										if (DestFileName.Length >= 258) DestFileName = @"\\?\" + DestFileName;
										File.Copy(SourceFileName, DestFileName, true);
									}
								}
							}
							catch
							{ }

							int PresetId = Presets.Keys.Max() + 1;
							PresetButton Preset = new PresetButton(DestinationFileName, PresetId, 1, this);
							Preset.ShowPreview(LoadPreview);
							Preset.ShowName(true);
							Presets.Add(PresetId, Preset);
							string PresetFileNamePath = Preset.FileNamePath;
							if (!PresetDic.ContainsKey(PresetFileNamePath))
								PresetDic.Add(PresetFileNamePath, PresetId);

							int index = TargetList.BinarySearch(Preset, ButtonComparer);
							if (index < 0)
								index = ~index;
							TargetList.Insert(index, Preset);
						}
					}
					e.Handled = true;
					UpdatePresetLibrary();
					return;
				}
				// Reached by file drops that match no branch or hit a locked library; they are
				// marked handled with nothing changed.
				e.Handled = true;
			}
		}
		/// <summary>
		/// Maps a drop position to a folder. The panel's children are treated as 100-pixel columns,
		/// so X / 100 picks the child, clamped to the last one; X = 250 picks child 2. A preset or
		/// sprite button yields its own folder, a Type 0 entry yields one of two folders, and a
		/// leading category image yields its category's folder. Anything else, including a sender
		/// that is not a StackPanel, yields null, and callers then stop.
		/// </summary>
		private string GetDropPath(object sender, DragEventArgs e)
		{
			if (sender is StackPanel SP)
			{
				var Point = e.GetPosition(SP);
				const int WWidth = 100; //wrap Width
				if (SP.Children.Count > 0)
				{
					int ChildIndex = (int)(Point.X / WWidth);
					ChildIndex = Math.Min(SP.Children.Count - 1, ChildIndex);
					PresetButton TargetPresetButton = SP.Children[ChildIndex] as PresetButton;
					if (TargetPresetButton != null)
					{
						if (TargetPresetButton.Type == 1 || TargetPresetButton.Type == 2) // if PresetButton, ignore split-able presetbuttons 
							return System.IO.Path.GetDirectoryName(TargetPresetButton.FileNamePath);
						else if (TargetPresetButton.Type == 0) //on list selection, 
						{
							// A diagonal splits a Type 0 entry, and the drop counts as upper when
							// Y is below 59 - 0.2333 * ItemX, e.g. 59 at the left edge and about
							// 47 at ItemX 50. FileNamePath holds two folders separated by " / ".
							// The upper part picks the first folder and the lower part the second,
							// and a single folder is used either way.
							bool UpperPart = false;
							var ItemX = Point.X % WWidth;
							//for Y calc
							//	100,0	  0.590
							//	67,0	0,264
							//	33,0	-0,062
							//	0,0		-0,23333333333333334

							if (Point.Y < WWidth * (0.59 + (-0.23333333333333334 * ItemX / WWidth)))
								UpperPart = true;

							var Items = TargetPresetButton.FileNamePath.Split(new string[] { " / " }, StringSplitOptions.None);
							//move in lower dir, if possible else stay in upper dir
							if (UpperPart || Items.Length == 1)
							{
								return Items[0].TrimEnd('\\');
							}
							else
							{
								return Items[1].TrimEnd('\\');
							}
						}
					}
					else if (SP.Children[0] is System.Windows.Controls.Image Img)
					{
						//Preset Dir
						var Tag = Img.Tag as string;
						// The category image's Tag is the key. The two root keys map to PresetPath
						// and SpritesPath. A key containing >> is a sprite subfolder, and any
						// other key is a preset subfolder with > removed.
						if (Tag != null)
						{
							if (Tag == "--- Presets ---")
							{
								return PresetPath;
							}
							else if (Tag == "--- Image Sprites ---")
							{
								return SpritesPath;
							}
							else if (Tag.Contains(">>"))
							{
								return System.IO.Path.Combine(SpritesPath, Tag.Replace(">>", ""));
							}
							else
							{
								return System.IO.Path.Combine(PresetPath, Tag.Replace(">", ""));
							}
						}
					}
				}
			}
			return null;
		}
		/// <summary>
		/// Returns the path unchanged, long-path prefixed at 258 characters or more, when no file
		/// exists there. Otherwise a trailing " (n)" is stripped and counting starts from 1 until a
		/// free name is found. For example, if a.milk and a (1).milk both exist, dropping either
		/// name yields a (2).milk.
		/// </summary>
		private string GetUniqueFileName(string DestinationFileName)
		{
			if (System.IO.Path.GetFullPath(DestinationFileName).Length >= 258)
				DestinationFileName = @"\\?\" + System.IO.Path.GetFullPath(DestinationFileName);


			if (System.IO.File.Exists(DestinationFileName))
			{
				string directory = System.IO.Path.GetDirectoryName(DestinationFileName);
				string fileNameWithoutExtension = System.IO.Path.GetFileNameWithoutExtension(DestinationFileName);
				string fileExtension = System.IO.Path.GetExtension(DestinationFileName);

				// Remove any existing " (n)" pattern from the file name
				fileNameWithoutExtension = System.Text.RegularExpressions.Regex.Replace(fileNameWithoutExtension, @" \(\d+\)$", "");

				int count = 1;
				string newFileName;
				do
				{
					newFileName = System.IO.Path.Combine(directory, $"{fileNameWithoutExtension} ({count++}){fileExtension}");
				} while (System.IO.File.Exists(newFileName));

				return newFileName;
			}
			return DestinationFileName;
		}

		/// <summary>
		/// Panel drops share the same handling, and the panel is passed as sender so GetDropPath
		/// can read its children.
		/// </summary>
		private void SP_Drop(object sender, DragEventArgs e)
		{
			WP_Drop(sender, e);
		}
		#endregion

		/// <summary>
		/// Escape moves focus to the library panel and clears the box, which through
		/// txtSearch_TextChanged restores the favourites filter. Every key release is marked
		/// handled.
		/// </summary>
		private void txtSearch_KeyUp(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				WP.Focus();
				txtSearch.Text = "";
			}
			e.Handled = true;
		}
		/// <summary>
		/// Enters preview capture: the BPM timer is paused, the preview timer started, and hit
		/// testing turned off on every button. Buttons then ignore the mouse until StopSpoutCapture
		/// reverses each step.
		/// </summary>
		public void StartSpoutCapture()
		{
			IsPreviewCapturing = true;
			_BpmTimer.Stop();
			_UpdatePreviewTimer.Start();
			foreach (var b in Presets.Values)
			{
				b.IsHitTestVisible = false;
			}
		}
		/// <summary>
		/// Fills in favourites from ratings stored in preset files. One task per open category
		/// scans its list into its own dictionary, indexed in the order of PresetWraps.Keys, so no
		/// two tasks share one, and closed categories keep empty dictionaries. After Task.WaitAll,
		/// with task exceptions swallowed, each found Id gets FavFilter[rating].Color. UpdatePresetFav
		/// is 1 while this runs and -1 afterward.
		/// </summary>
		public void StartFavoriteCapture(bool[] Fav)
		{
			UpdatePresetFav = 1;
			var FavLists = new Dictionary<int, int>[PresetWraps.Count];
			using (new WaitCursor())
			{
				int c = 0;
				var Tasks = new List<Task>();
				foreach (string Cat in PresetWraps.Keys)
				{
					FavLists[c] = new Dictionary<int, int>(PresetWraps[Cat].Count);
					if (PresetCatButtons.ContainsKey(Cat) && (string)PresetCatButtons[Cat].Tag == "CatOpen")
					{
						// cc copies the counter so each task keeps its own index after c moves on.
						int cc = c;
						Tasks.Add(Task.Factory.StartNew(() => { FavoriteCaptureTask(PresetWraps[Cat], FavLists[cc], Fav); }));
					}
					c++;
				}
				try { Task.WaitAll(Tasks.ToArray()); } catch { }

				foreach (var IdFav in FavLists)
				{
					foreach (var Pair in IdFav)
					{
						if (Presets.ContainsKey(Pair.Key))
						{
							Presets[Pair.Key].SetFavorite(FavFilter[Pair.Value].Color, null);
						}
					}
				}
			}
			SetupChanged = true;
			UpdatePresetFav = -1;
		}
		/// <summary>
		/// Only visible Type 1 presets whose favourite is still FavFilter[0].Color are read. Only the
		/// single character after fRating= is parsed, so fRating=3.5 gives 3. A rating is kept only
		/// when it is above 0, below Fav.Length and enabled in Fav. The scan stops at the first
		/// button with Type above 1, so it relies on presets coming first in each list.
		/// </summary>
		private void FavoriteCaptureTask(List<PresetButton> presetButtons, Dictionary<int, int> IdFav, bool[] Fav)
		{
			foreach (var Preset in presetButtons)
			{
				if (Preset.Type == 1 && Preset.Visibility == Visibility.Visible && Preset.GetFavorite() == FavFilter[0].Color)
				{
					if (File.Exists(Preset.FileNamePath))
					{
						string code;
						using (StreamReader sr = File.OpenText(Preset.FileNamePath))
						{
							code = sr.ReadToEnd();
						}
						var rating = code.IndexOf("fRating=");
						if (rating >= 0 && int.TryParse(code.Substring(rating + 8, 1), out rating))
						{
							if (rating > 0 && rating < Fav.Length && Fav[rating])
								IdFav.Add(Preset.Id, rating);
						}
					}
				}
				else if (Preset.Type > 1)
					break;
			}
		}
		/// <summary>
		/// Undoes StartSpoutCapture: it stops the preview timer, ends and releases any live
		/// preview, restores hit testing on every button, then restarts the BPM timer.
		/// </summary>
		public void StopSpoutCapture()
		{
			IsPreviewCapturing = false;
			_UpdatePreviewTimer.Stop();
			UpdatePresetPreview?.StopLivePreview();
			UpdatePresetPreview = null;

			foreach (var b in Presets.Values)
			{
				b.IsHitTestVisible = true;
			}
			_BpmTimer.Start();
		}
	}
}
