using static Nest.Utils;
using Rug.Osc;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace MilkDropUI
{
	public partial class FavoriteWin : Window
	{
		/// <summary>
		/// Item type codes shared with PresetButton.Type. Codes 1–5 also index _TypeBut as
		/// NewType-1 (P, S, T, M, Set), and codes 0–7 index sType for OSC. SPOUTSPRITE and
		/// NDISPRITE count as sprites in DetachPreset and UpdatePresetQueue.
		/// </summary>
		private const int NONE = 0, PRESET = 1, SPRITE = 2, TEXT = 3, MIDI = 4, SETTING = 5, DECK_SETTINGS = 6, TRASH = 7, SPOUTSPRITE = 12, NDISPRITE = 22;
		public enum WindowType { Trash = TRASH }

		/// <summary>
		/// Display title. _OscTitle holds the same text with OSC-reserved characters turned into
		/// underscores, and every "/Queue/..." address uses it.
		/// </summary>
		private string _Title;
		private string _OscTitle;

		private bool _active = false;
		private MainWindow _MainWindow = null;
		public int Type = NONE;

		private bool _Locked = false;
		private bool _IsFileExplorer = false;
		public bool OscHold = false; // on startup and reset queue we avoid osc send for each preset load - OscSendAll(); at end

		// MAG Variable
		private bool FeedBackLocked = false;
		private bool _Magnetic = false;
		/// <summary>
		/// Visited flag for one magnet propagation pass. RefreshMagAction clears it on every
		/// window, and each Mag...Neigbors method sets it before recursing, so a ring of attached
		/// windows is walked only once.
		/// </summary>
		public bool MagMoved = false;

		/// <summary>
		/// Folder windows ignore changes to Locked. Locking disables the Clear button, and the lock
		/// button changes colour only when the value actually flips.
		/// </summary>
		public bool Locked
		{
			get { return _Locked; }
			set
			{
				if (_IsFileExplorer) return;
				if (_Locked != value) btnLock.Background = value ? new SolidColorBrush(Colors.Green) : null;
				_Locked = value;
				btnClear.IsEnabled = !_Locked;
			}
		}

		public bool IsFileExplorer
		{
			get { return _IsFileExplorer; }
			set
			{
				if (_IsFileExplorer != value)
				{
					// Locked is assigned on both sides of the flag change so that exactly one
					// assignment takes effect. When turning folder mode on, the first assignment
					// runs while _IsFileExplorer is still false. When turning it off, the first is
					// ignored and the second runs after the flag has cleared.
					Locked = value;
					_IsFileExplorer = value;
					Locked = value;
					// Folder windows keep Clear enabled even while locked, which matches
					// btnClear_Click letting folder windows clear despite the lock.
					btnClear.IsEnabled = (value ? true : !_Locked);
					if (value)
					{
						// Counts other folder windows on the same path so titles stay distinct:
						// the first window on a folder named Set is titled <Set>, and a second one
						// <Set_2>.
						int SamePathCount = 1;
						foreach (FavoriteWin FavWin in _MainWindow.FavoriteWinList)
						{
							if (FavWin != this && FavWin.IsFileExplorer && FavWin.FileExplorerPath == FileExplorerPath) SamePathCount++;
						}
						title = "<" + Path.GetFileNameWithoutExtension(FileExplorerPath) + (SamePathCount > 1 ? "_" + SamePathCount : "") + ">";
						// In folder mode the shuffle button becomes a refresh button, and
						// btnShuffle_Click then calls UpdateFolder instead of shuffling.
						btnShuffleImg.Source = new ImageSourceConverter().ConvertFromString("pack://application:,,,/NestDrop;component/image/refresh.png") as ImageSource;
						btnShuffle.ToolTip = "Refresh items";
						FillFolder();
					}
					else
					{
						btnShuffleImg.Source = new ImageSourceConverter().ConvertFromString("pack://application:,,,/NestDrop;component/image/shuffle2.png") as ImageSource;
						btnShuffle.ToolTip = "Shuffle items";
					}
				}
			}
		}

		private int _MidiDevice = -1;
		/// <summary>
		/// -1 means no device. Assigning an index closes the device held before, takes the device
		/// away from any other MIDI window holding it (their setter closes it first), then opens
		/// it. If opening fails the index falls back to -1, which the MidiDevice drop handler reads
		/// back to detect the failure.
		/// </summary>
		public int MidiDevice
		{
			get { return _MidiDevice; }
			set
			{
				if (_MidiDevice >= 0 && _MainWindow != null) _MainWindow.CloseMidiDevice(_MidiDevice);
				_MidiDeviceName = "";
				_MidiDevice = value;
				if (value >= 0 && _MainWindow != null)
				{
					foreach (FavoriteWin FavWin in _MainWindow.FavoriteWinList)
					{
						if (FavWin != this && FavWin.Type == MIDI && FavWin.MidiDevice == MidiDevice) FavWin.MidiDevice = -1;
					}
					if (_MainWindow.OpenMidiDevice(value))
					{
						ChangeType(MIDI);
						// The device name is read only when the index lies inside MidiDevices;
						// otherwise it stays empty and no device text shows in the title bar.
						if (_MainWindow.MidiDevices.Count > value) _MidiDeviceName = _MainWindow.MidiDevices[value];
					}
					else _MidiDevice = -1;
				}
				UpdateTitle(_Title);
			}
		}

		private string _MidiDeviceName = "";
		public string MidiDeviceName
		{
			get { return _MidiDeviceName; }
			set { _MidiDeviceName = value; UpdateTitle(_Title); }
		}

		private string _MidiHotKey = "";
		public string MidiHotKey
		{
			// The getter adds the " | " separator for the title bar, so code that tests for an
			// empty hotkey reads _MidiHotKey directly. Clearing the hotkey also drops the
			// window-activation button stored in MidiButtons.
			get { return _MidiHotKey != "" ? " | " + _MidiHotKey : ""; }
			set
			{
				_MidiHotKey = value;
				if (value == "") MidiButtons.Clear();
				UpdateTitle(_Title);
			}
		}

		/// <summary>
		/// The setter routes through UpdateTitle so the OSC name and the MIDI activation label stay
		/// in step with the title.
		/// </summary>
		public string title
		{
			get { return _Title; }
			set
			{
				UpdateTitle(value);
			}
		}
		public string OscTitle { get { return _OscTitle; } }

		/// <summary>
		/// Custom maximize state: btnMax_Click stretches the window over the screen's working area
		/// and later restores these bounds.
		/// </summary>
		private Rect _restoreBounds;
		private bool _isMaximized;

		public FloatingEditor FloatEditor;
		private const int SCROLL_WIDTH = 25;

		/// <summary>
		/// The trash window keeps its fixed title. OSC addresses reserve space, #, *, comma, /, ?,
		/// brackets and braces, so each becomes '_', and "Set A/B" gives the OSC name "Set_A_B".
		/// ']' is replaced separately because inside the character class it would close the class.
		/// </summary>
		private void UpdateTitle(string newTitle)
		{
			if (Type == TRASH) return;
			_Title = newTitle.Trim();
			_OscTitle = _Title.Replace(']', '_');
			Regex OscDisallow = new Regex("[ #*,/?[{}]");
			_OscTitle = OscDisallow.Replace(_OscTitle, "_");
			Title = _Title;
			// The button stored under key 0 is the MIDI mapping that activates this window (set in
			// Window_Drop). It carries the window title as its name, so the mapping follows
			// renames.
			if (MidiButtons.ContainsKey(0)) MidiButtons[0].PresetName = _Title;
			string MidiInfo = "";
			// A MIDI device name, with " not connected" added when no device is open, takes
			// precedence over the hotkey text in the small gray label.
			if (_MidiDeviceName != "")
			{
				MidiInfo = " (" + _MidiDeviceName;
				if (_MidiDevice < 0) MidiInfo += " not connected";
				MidiInfo += ")";
				tbMIDI.Text = MidiInfo;
			}
			else { tbMIDI.Text = MidiHotKey; }
		}

		/// <summary>
		/// The border always takes the deck colour when active and dark gray otherwise, but OSC is
		/// sent only when the flag actually changes.
		/// </summary>
		public bool Active
		{
			get { return _active; }
			set
			{
				this.BorderBrush = new SolidColorBrush((value == true) ? _SpoutColor : Color.FromRgb(54, 54, 54));
				if (_active != value)
				{
					_active = value;
					OscSendAll();
				}
			}
		}
		/// <summary>
		/// With any of the five colour filters on, a non-text, non-trashed button stays visible
		/// only if its favourite colour equals the colour of an active filter; the loop stops at
		/// the first button that has a PresetParent. With no filter on, every non-trashed button is
		/// shown. UpdatePresetQueue then rebuilds the rows, which place visible buttons only.
		/// </summary>
		public void ApplyPresetFavFilter()
		{
			if (_MainWindow.FavFilter[1].Active || _MainWindow.FavFilter[2].Active || _MainWindow.FavFilter[3].Active || _MainWindow.FavFilter[4].Active || _MainWindow.FavFilter[5].Active)
				foreach (PresetButton Preset in Presets)
				{
					if (Preset.PresetParent != null) break;
					if (Preset.Type != TEXT && !Preset.IsTrashed)
					{
						Color Favorite = Preset.GetFavorite();
						if (Favorite == _MainWindow.FavFilter[1].Color && _MainWindow.FavFilter[1].Active ||
							Favorite == _MainWindow.FavFilter[2].Color && _MainWindow.FavFilter[2].Active ||
							Favorite == _MainWindow.FavFilter[3].Color && _MainWindow.FavFilter[3].Active ||
							Favorite == _MainWindow.FavFilter[4].Color && _MainWindow.FavFilter[4].Active ||
							Favorite == _MainWindow.FavFilter[5].Color && _MainWindow.FavFilter[5].Active) Preset.Visibility = Visibility.Visible;
						else Preset.Visibility = Visibility.Collapsed;
					}
				}
			else foreach (PresetButton Preset in Presets) if (!Preset.IsTrashed) Preset.Visibility = Visibility.Visible;
			UpdatePresetQueue();
		}

		/// <summary>
		/// Turning magnetism on snaps the window to nearby magnetic windows at once; turning it off
		/// detaches every slot on both sides. The four green edge markers show the state.
		/// </summary>
		public bool Magnetic
		{
			get
			{
				return _Magnetic;
			}
			set
			{
				_Magnetic = value;
				btnMagnet.Background = value ? new SolidColorBrush(Colors.Green) : null;
				if (_Magnetic) RefreshMagAction(MagAction.MOVE);
				else
				{
					foreach (MagPos pos in MagWinAttached.Keys.ToArray()) _MagnetDetachWin(pos);
				}
				foreach (Border border in _Mags) border.Visibility = _Magnetic ? Visibility.Visible : Visibility.Hidden;
			}
		}
		private List<Border> _Mags = new List<Border>();

		/// <summary>
		/// FeedBackLocked blocks re-entry on this window, because moving or resizing here raises
		/// LocationChanged and SizeChanged, which would call back in mid-pass. Every window's
		/// MagMoved is cleared and this one is marked, so the neighbor walks below visit each
		/// attached window once.
		/// </summary>
		private void RefreshMagAction(MagAction Action, SizeChangedEventArgs e = null)
		{
			if (!_Magnetic || FeedBackLocked) return;
			FeedBackLocked = true;
			foreach (FavoriteWin FavWin in _MainWindow.FavoriteWinList) FavWin.MagMoved = false;
			MagMoved = true;
			switch (Action)
			{
				case MagAction.MOVE:
					bool MagFound;
					foreach (FavoriteWin FavWin in _MainWindow.FavoriteWinList)
					{
						if (FavWin != this && FavWin.Magnetic)
						{
							MagFound = false;
							MagPos Dest;
							for (int i = 0; i < Enum.GetNames(typeof(MagPos)).Length; i++)
							{
								MagPos Pos = (MagPos)i;
								lock (LockMagWinAttached)
								{
									// A window already attached in some slot is re-tested only in
									// that slot. An attached window also gets double range (40
									// instead of 20) to stay attached, so it does not flicker on
									// and off at the edge.
									if (MagWinAttached.ContainsValue(FavWin)) if (MagWinAttached[Pos] != FavWin) continue;
									MagFound = MagnetLogic(FavWin, i, MagWinAttached[Pos] == FavWin ? MagRange * 2 : MagRange, out Dest);
									if (MagFound)
									{
										// Attaches only when the neighbor is new and the slot is
										// free. The neighbor records this window in the mirror
										// slot Dest returned by MagnetLogic.
										if (!MagWinAttached.ContainsValue(FavWin))
										{
											if (MagWinAttached[(MagPos)i] == null)
											{
												MagWinAttached[(MagPos)i] = FavWin;
												FavWin.MagnetAddWin(Dest, this);
											}
										}
										break;
									}
								}
							}
							// No slot matched within range, so any existing attachment to that
							// window is broken on both sides.
							if (!MagFound) lock (LockMagWinAttached) if (MagWinAttached.ContainsValue(FavWin))
									{
										MagPos Pos = MagWinAttached.First(x => x.Value == FavWin).Key;
										_MagnetDetachWin(Pos);
									}
						}
					}
					// Once the attachment table is settled, every attached window is dragged along
					// recursively.
					MagMoveNeigbors(this);
					break;
				// Resizing snaps this window's right edge (on a width change) or bottom edge (on a
				// height change) to a neighbor's matching edge, and stops at the first window that
				// snapped.
				case MagAction.SIZE:
					bool MagRes = false;
					foreach (FavoriteWin FavWin in _MainWindow.FavoriteWinList)
					{
						if (FavWin != this && FavWin.Magnetic)
						{
							if (e.WidthChanged)
							{
								MagRes = MagnetLogicResize(FavWin, MagPos.TOP_RIGHT, MagRange, true);
								if (!MagRes) MagRes = MagnetLogicResize(FavWin, MagPos.BOTTOM_RIGHT, MagRange, true);
							}
							if (e.HeightChanged)
							{
								MagRes = MagnetLogicResize(FavWin, MagPos.LEFT_BOTTOM, MagRange, false);
								if (!MagRes) MagRes = MagnetLogicResize(FavWin, MagPos.RIGHT_BOTTOM, MagRange, false);
								if (!MagRes) MagRes = MagnetLogicResize(FavWin, MagPos.BOTTOM_RIGHT, MagRange, false);
								if (!MagRes) MagRes = MagnetLogicResize(FavWin, MagPos.BOTTOM_LEFT, MagRange, false);
							}
							if (MagRes) break;
						}
					}
					break;
				case MagAction.LOCK:
					MagLockNeigbors(this);
					break;
				case MagAction.ACTIVATE:
					MagBringToFrontNeigbors(this);
					break;
				case MagAction.TOP_MOST:
					MagTopMostNeigbors(this);
					break;
			}
			FeedBackLocked = false;
		}
		public enum MagAction { MOVE, SIZE, LOCK, ACTIVATE, TOP_MOST }

		/// <summary>
		/// Depth-first walk over the attachment graph. Each unvisited neighbor is placed against
		/// this window by MagnetLogicMove, marked as visited, and then moves its own neighbors.
		/// Sender is skipped so the walk does not step straight back.
		/// </summary>
		public void MagMoveNeigbors(FavoriteWin Sender)
		{
			for (int i = 0; i < 8; i++)
			{
				MagPos Pos = (MagPos)i;
				lock (LockMagWinAttached)
				{
					if (MagWinAttached[Pos] != null)
					{
						if (!MagWinAttached[Pos].MagMoved && MagWinAttached[Pos] != Sender)
						{
							MagnetLogicMove(MagWinAttached[Pos], Pos);
							MagWinAttached[Pos].MagMoved = true;
							MagWinAttached[Pos].MagMoveNeigbors(this);
						}
					}
				}
			}
		}
		/// <summary>
		/// Same walk as MagMoveNeigbors, but it brings each attached window forward with Activate.
		/// </summary>
		public void MagBringToFrontNeigbors(FavoriteWin Sender)
		{
			for (int i = 0; i < 8; i++)
			{
				MagPos Pos = (MagPos)i;
				lock (LockMagWinAttached)
				{
					if (MagWinAttached[Pos] != null && !MagWinAttached[Pos].MagMoved && MagWinAttached[Pos] != Sender)
					{
						MagWinAttached[Pos].Activate();
						MagWinAttached[Pos].MagMoved = true;
						MagWinAttached[Pos].MagBringToFrontNeigbors(this);
					}
				}
			}
		}
		/// <summary>
		/// Same walk, copying Sender's lock state onto each attached window.
		/// </summary>
		public void MagLockNeigbors(FavoriteWin Sender)
		{
			for (int i = 0; i < 8; i++)
			{
				MagPos Pos = (MagPos)i;
				lock (LockMagWinAttached)
				{
					if (MagWinAttached[Pos] != null && !MagWinAttached[Pos].MagMoved && MagWinAttached[Pos] != Sender)
					{
						MagWinAttached[Pos].Locked = Sender.Locked;
						MagWinAttached[Pos].MagMoved = true;
						MagWinAttached[Pos].MagLockNeigbors(this);
					}
				}
			}
		}
		/// <summary>
		/// Same walk, copying Sender's Topmost state onto each attached window.
		/// </summary>
		public void MagTopMostNeigbors(FavoriteWin Sender)
		{
			for (int i = 0; i < 8; i++)
			{
				MagPos Pos = (MagPos)i;
				lock (LockMagWinAttached)
				{
					if (MagWinAttached[Pos] != null && !MagWinAttached[Pos].MagMoved && MagWinAttached[Pos] != Sender)
					{
						MagWinAttached[Pos].SetAlwaysOnTop(Sender.GetAlwaysOnTop());
						MagWinAttached[Pos].MagMoved = true;
						MagWinAttached[Pos].MagTopMostNeigbors(this);
					}
				}
			}
		}
		/// <summary>
		/// Maps the slot to its mirror on the other window (for example RIGHT_TOP here is LEFT_TOP
		/// there). It clears that slot only if it still points back at this window, then clears
		/// this side.
		/// </summary>
		private void _MagnetDetachWin(MagPos Pos)
		{
			if (MagWinAttached[Pos] != null)
			{
				MagPos Dest = MagPos.TOP_LEFT;
				switch (Pos)
				{
					case MagPos.TOP_LEFT: Dest = MagPos.BOTTOM_LEFT; break;
					case MagPos.TOP_RIGHT: Dest = MagPos.BOTTOM_RIGHT; break;
					case MagPos.RIGHT_TOP: Dest = MagPos.LEFT_TOP; break;
					case MagPos.RIGHT_BOTTOM: Dest = MagPos.LEFT_BOTTOM; break;
					case MagPos.BOTTOM_RIGHT: Dest = MagPos.TOP_RIGHT; break;
					case MagPos.BOTTOM_LEFT: Dest = MagPos.TOP_LEFT; break;
					case MagPos.LEFT_BOTTOM: Dest = MagPos.RIGHT_BOTTOM; break;
					case MagPos.LEFT_TOP: Dest = MagPos.RIGHT_TOP; break;
				}
				if (MagWinAttached[Pos].MagWinAttached[Dest] == this) MagWinAttached[Pos].MagnetDetachWin(Dest);
				MagWinAttached[Pos] = null;
			}
		}
		public void MagnetDetachWin(MagPos Pos)
		{
			lock (LockMagWinAttached)
			{
				MagWinAttached[Pos] = null;
			}
		}
		/// <summary>
		/// Records one side of an attachment. The caller sets the other side in its own table, so
		/// both must be written for the link to hold.
		/// </summary>
		public void MagnetAddWin(MagPos Pos, FavoriteWin FavWin)
		{
			lock (LockMagWinAttached)
			{
				MagWinAttached[Pos] = FavWin;
			}
		}
		/// <summary>
		/// Changes only this window's Width or Height, never its position. Example for TOP_RIGHT:
		/// this window has Left 100 and width 300 (Right 400) and sits below a window whose right
		/// edge is at 412 and whose bottom meets this top within 20 pixels. Width becomes 312, so
		/// both right edges line up.
		/// </summary>
		private bool MagnetLogicResize(FavoriteWin FavWin, MagPos Pos, double MagRange, bool Horz)
		{
			double Left = this.Left;
			double Right = this.Left + this.Width;
			double Top = this.Top;
			double Bottom = this.Top + this.Height;
			double WinLeft = FavWin.Left;
			double WinRight = FavWin.Left + FavWin.Width;
			double WinTop = FavWin.Top;
			double WinBottom = FavWin.Top + FavWin.Height;
			switch (Pos)
			{
				case MagPos.TOP_RIGHT:
					if (Math.Abs(WinRight - Right) <= MagRange && Math.Abs(WinBottom - Top) <= MagRange)
					{
						this.Width = WinRight - Left;
						return true;
					}
					break;
				case MagPos.RIGHT_BOTTOM:
					if (Math.Abs(WinLeft - Right) <= MagRange && Math.Abs(WinBottom - Bottom) <= MagRange)
					{
						this.Height = WinBottom - Top;
						return true;
					}
					break;
				case MagPos.BOTTOM_RIGHT:
					if (Math.Abs(WinRight - Right) <= MagRange && Math.Abs(WinTop - Bottom) <= MagRange)
					{
						if (Horz) this.Width = WinRight - Left;
						else this.Height = WinTop - Top;
						return true;
					}
					break;
				case MagPos.BOTTOM_LEFT:
					if (Math.Abs(WinLeft - Left) <= MagRange && Math.Abs(WinTop - Bottom) <= MagRange)
					{
						this.Height = WinTop - Top;
						return true;
					}
					break;
				case MagPos.LEFT_BOTTOM:
					if (Math.Abs(WinRight - Left) <= MagRange && Math.Abs(WinBottom - Bottom) <= MagRange)
					{
						this.Height = WinBottom - Top;
						return true;
					}
					break;
			}
			return false;
		}
		/// <summary>
		/// Pos is the slot the neighbor occupies relative to this window, and the neighbor is
		/// placed flush against the matching edge. BOTTOM_LEFT puts its left edge at this Left and
		/// its top at this Bottom; RIGHT_TOP puts it at this Right with the tops aligned.
		/// </summary>
		private void MagnetLogicMove(FavoriteWin FavWin, MagPos Pos)
		{
			double Left = this.Left;
			double Right = this.Left + this.Width;
			double Top = this.Top;
			double Bottom = this.Top + this.Height;
			switch (Pos)
			{
				case MagPos.TOP_LEFT:
					FavWin.Left = Left;
					FavWin.Top = Top - FavWin.Height;
					break;
				case MagPos.TOP_RIGHT:
					FavWin.Left = Right - FavWin.Width;
					FavWin.Top = Top - FavWin.Height;
					break;
				case MagPos.RIGHT_TOP:
					FavWin.Left = Right;
					FavWin.Top = Top;
					break;
				case MagPos.RIGHT_BOTTOM:
					FavWin.Left = Right;
					FavWin.Top = Bottom - FavWin.Height;
					break;
				case MagPos.BOTTOM_RIGHT:
					FavWin.Left = Right - FavWin.Width;
					FavWin.Top = Bottom;
					break;
				case MagPos.BOTTOM_LEFT:
					FavWin.Left = Left;
					FavWin.Top = Bottom;
					break;
				case MagPos.LEFT_BOTTOM:
					FavWin.Left = Left - FavWin.Width;
					FavWin.Top = Bottom - FavWin.Height;
					break;
				case MagPos.LEFT_TOP:
					FavWin.Left = Left - FavWin.Width;
					FavWin.Top = Top;
					break;
			}
		}
		/// <summary>
		/// Eight attachment slots, two per side, named side first and then corner. Each slot has a
		/// mirror on the neighbor (TOP_LEFT and BOTTOM_LEFT, RIGHT_TOP and LEFT_TOP, and so on).
		/// The neighbor walks iterate 0–7 by casting to this enum.
		/// </summary>
		public enum MagPos { TOP_LEFT, TOP_RIGHT, RIGHT_TOP, RIGHT_BOTTOM, BOTTOM_RIGHT, BOTTOM_LEFT, LEFT_BOTTOM, LEFT_TOP }
		/// <summary>
		/// Tests whether FavWin sits in Slot of this window, within MagRange on both the touching
		/// edge and the aligned side, and returns the mirror slot in Dest. Example: this window has
		/// Left 100 and Top 300, and FavWin has Left 110 and bottom 290. Both gaps are 10, so
		/// TOP_LEFT matches with Dest BOTTOM_LEFT, provided FavWin's BOTTOM_LEFT slot is free or
		/// already holds this window.
		/// </summary>
		private bool MagnetLogic(FavoriteWin FavWin, int Slot, double MagRange, out MagPos Dest)
		{
			MagPos Pos = (MagPos)Slot;
			Dest = Pos;
			double Left = this.Left;
			double Right = this.Left + this.Width;
			double Top = this.Top;
			double Bottom = this.Top + this.Height;
			double WinLeft = FavWin.Left;
			double WinRight = FavWin.Left + FavWin.Width;
			double WinTop = FavWin.Top;
			double WinBottom = FavWin.Top + FavWin.Height;
			bool Res = false;
			switch (Pos)
			{
				case MagPos.TOP_LEFT:
					Dest = MagPos.BOTTOM_LEFT;
					if (Math.Abs(WinLeft - Left) <= MagRange && Math.Abs(WinBottom - Top) <= MagRange)
					{
						if (FavWin.MagWinAttached[Dest] == null || FavWin.MagWinAttached[Dest] == this) Res = true;
					}
					break;
				case MagPos.TOP_RIGHT:
					Dest = MagPos.BOTTOM_RIGHT;
					if (Math.Abs(WinRight - Right) <= MagRange && Math.Abs(WinBottom - Top) <= MagRange)
					{
						if (FavWin.MagWinAttached[Dest] == null || FavWin.MagWinAttached[Dest] == this) Res = true;
					}
					break;
				case MagPos.RIGHT_TOP:
					Dest = MagPos.LEFT_TOP;
					if (Math.Abs(WinLeft - Right) <= MagRange && Math.Abs(WinTop - Top) <= MagRange)
					{
						if (FavWin.MagWinAttached[Dest] == null || FavWin.MagWinAttached[Dest] == this) Res = true;
					}
					break;
				case MagPos.RIGHT_BOTTOM:
					Dest = MagPos.LEFT_BOTTOM;
					if (Math.Abs(WinLeft - Right) <= MagRange && Math.Abs(WinBottom - Bottom) <= MagRange)
					{
						if (FavWin.MagWinAttached[Dest] == null || FavWin.MagWinAttached[Dest] == this) Res = true;
					}
					break;
				case MagPos.BOTTOM_RIGHT:
					Dest = MagPos.TOP_RIGHT;
					if (Math.Abs(WinRight - Right) <= MagRange && Math.Abs(WinTop - Bottom) <= MagRange)
					{
						if (FavWin.MagWinAttached[Dest] == null || FavWin.MagWinAttached[Dest] == this) Res = true;
					}
					break;
				case MagPos.BOTTOM_LEFT:
					Dest = MagPos.TOP_LEFT;
					if (Math.Abs(WinLeft - Left) <= MagRange && Math.Abs(WinTop - Bottom) <= MagRange)
					{
						if (FavWin.MagWinAttached[Dest] == null || FavWin.MagWinAttached[Dest] == this) Res = true;
					}
					break;
				case MagPos.LEFT_BOTTOM:
					Dest = MagPos.RIGHT_BOTTOM;
					if (Math.Abs(WinRight - Left) <= MagRange && Math.Abs(WinBottom - Bottom) <= MagRange)
					{
						if (FavWin.MagWinAttached[Dest] == null || FavWin.MagWinAttached[Dest] == this) Res = true;
					}
					break;
				case MagPos.LEFT_TOP:
					Dest = MagPos.RIGHT_TOP;
					if (Math.Abs(WinRight - Left) <= MagRange && Math.Abs(WinTop - Top) <= MagRange)
					{
						if (FavWin.MagWinAttached[Dest] == null || FavWin.MagWinAttached[Dest] == this) Res = true;
					}
					break;
			}
			return Res;
		}

		/// <summary>
		/// All eight keys exist from the start holding null, so indexer reads never throw, and a
		/// null entry means the slot is free.
		/// </summary>
		public Dictionary<MagPos, FavoriteWin> MagWinAttached = new Dictionary<MagPos, FavoriteWin>() { { MagPos.TOP_LEFT, null }, { MagPos.TOP_RIGHT, null }, { MagPos.RIGHT_TOP, null }, { MagPos.RIGHT_BOTTOM, null }, { MagPos.BOTTOM_RIGHT, null }, { MagPos.BOTTOM_LEFT, null }, { MagPos.LEFT_BOTTOM, null }, { MagPos.LEFT_TOP, null } };
		/// <summary>
		/// Snap distance in device-independent pixels; windows that are already attached are tested
		/// with twice this value.
		/// </summary>
		private double MagRange = 20;
		private object LockMagWinAttached = new object();
		/// <summary>
		/// Progress bar colours: green while beats drive changes, gray when the main window is in
		/// Manual mode.
		/// </summary>
		private SolidColorBrush BrushGreen = new SolidColorBrush(Color.FromRgb(0, 255, 0));
		private SolidColorBrush BrushGray = new SolidColorBrush(Color.FromRgb(128, 128, 128));

		private double _BeatOffset = 0;

		/// <summary>
		/// Phase in the 0–1 beat cycle at which SetBeat advances the queue. Setting it always moves
		/// the slider, whose ValueChanged sets it again and then finds no change. Only a real
		/// change marks the setup dirty and sends OSC.
		/// </summary>
		public double BeatOffset
		{
			get { return _BeatOffset; }
			set
			{
				if (slBeatOffset != null) slBeatOffset.Value = value;
				if (_BeatOffset != value)
				{
					_BeatOffset = value;
					if (_MainWindow != null) _MainWindow.SetupChanged = true;
					OscSendAll();
				}
			}
		}

		/// <summary>
		/// Snaps the multiplier so the cycle is a whole number of beats. With the main Beat at 8, a
		/// request of 0.5 gives Beat 16 and BeatMul 0.5, while 3 gives round(2.67) = 3 beats and
		/// BeatMul 8/3 ≈ 2.67. Zero or negative requests are ignored, and the beat count never
		/// drops below 1.
		/// </summary>
		private double _BeatMul = 1;
		public double BeatMul
		{
			get { return _BeatMul; }
			set
			{
				if (value <= 0 || _MainWindow == null) return;
				Beat = Math.Round(_MainWindow.Beat / value);
				if (Beat < 1) Beat = 1;
				value = _MainWindow.Beat / Beat;
				_BeatMul = value;
				if (tbBeatN != null) tbBeatN.Text = Beat.ToString();
				_MainWindow.SetupChanged = true;
				OscSendAll();
			}
		}
		/// <summary>
		/// Cycle length in beats, shown in tbBeatN and kept equal to the main Beat divided by
		/// _BeatMul.
		/// </summary>
		private double Beat = 8;

		/// <summary>
		/// Halving the multiplier halves the beats per cycle, so items change twice as often. The
		/// OSC path hint shows the equivalent address.
		/// </summary>
		private void btnX2_Click(object sender, RoutedEventArgs e)
		{
			BeatMul = _BeatMul * 0.5;
			if (_MainWindow.OscPathVisible) _MainWindow.ShowOscPath("/Queue/" + _OscTitle + "/sBmul", ">0, Beat multipli. factor (default: 1.0), Float");
		}

		private void btnDiv2_Click(object sender, RoutedEventArgs e)
		{
			BeatMul = _BeatMul * 2;
			if (_MainWindow.OscPathVisible) _MainWindow.ShowOscPath("/Queue/" + _OscTitle + "/sBmul", ">0, Beat multipli. factor (default: 1.0), Float");
		}

		/// <summary>
		/// Hidden windows skip everything. _BeatMul is first re-derived from the whole-beat count,
		/// so the cycle length stays put when the global Beats value changes. For example, Beats 8
		/// with _BeatMul 2 keeps 4 beats; if Beats then becomes 16, CycleBeats is 8 and BeatMul is
		/// reapplied to refresh Beat and its label.
		/// </summary>
		public void SetBeat(double BpmCnt, double Beats, double _1_Beats) //BpmCnt -> ever higher number
		{
			if (Visibility != Visibility.Visible) return;
			double CycleBeats = Math.Max(Math.Round(Beats / _BeatMul), 1);
			_BeatMul = Beats / CycleBeats;
			if (CycleBeats != Beat) BeatMul = _BeatMul;
			// The phase for this count and the one before are compared with sBeat, which is the
			// offset but at least one step, so the queue advances once per cycle as the phase
			// crosses it. With Beats 8, _BeatMul 1 and _1_Beats 0.125, at BpmCnt 3 the phase goes
			// from 0.375 to 0.5, so an offset of 0.5 triggers. The local Beat is that phase, not
			// the field.
			if (spBeatOffset.Visibility == Visibility.Visible && Beats > 0 && _BeatMul > 0)
			{
				_1_Beats *= _BeatMul;
				CycleBeats = Beats / _BeatMul;
				double Beat = (BpmCnt % CycleBeats + 1) * _1_Beats;
				if (pgBeat != null) pgBeat.Value = Beat;
				pgBeat.Foreground = (_MainWindow.Manual ? BrushGray : BrushGreen);
				// In Manual mode only the progress bar is updated.
				if (_MainWindow.Manual) { return; }
				if (_active && Visibility == Visibility.Visible)
				{
					double lBeat = BpmCnt % CycleBeats * _1_Beats;
					double sBeat = Math.Max(_BeatOffset, _1_Beats);
					if (Beat >= sBeat && lBeat < sBeat)
					{
						PresetButton NextPreset = null;
						bool First = false;
						// The next item follows the deck's current preset or its latest sprite, so
						// play continues from whatever the deck shows now. Settings have no
						// current item and continue from PlayIndex.
						if (Type == PRESET) NextPreset = PlayNext(_MainWindow.Decks[_Deck].ActivePreset != null ? _MainWindow.Decks[_Deck].ActivePreset.Id : -1, _MainWindow.random);
						else if (Type == SPRITE) { NextPreset = PlayNext((_MainWindow.Decks[_Deck].SpriteHistory.Count > 0 ? _MainWindow.Decks[_Deck].SpriteHistory.Last().Id : -1), _MainWindow.random); }
						else if (Type == SETTING) NextPreset = PlayNext(-1, _MainWindow.random);
						if (Type != SETTING && NextPreset != null)
						{
							// The main window's AutochangeInstant value is put on the deck only
							// for this beat-driven change and set back to true afterwards.
							_MainWindow.Decks[_Deck].AutochangeInstant = _MainWindow.AutochangeInstant;
							_MainWindow.SetActivePreset(NextPreset, _Deck, 4, First, true, false);
							_MainWindow.Decks[_Deck].AutochangeInstant = true;
						}
						else NextPreset?.SettingActive(-1, true, First);
					}
				}
			}
		}

		/// <summary>
		/// Position in PresetQueue, or in PresetQueueRdm in random mode, of the item last played;
		/// -1 before the first item.
		/// </summary>
		public int PlayIndex = -1;
		/// <summary>
		/// _Deck is the output deck 1–4 and indexes _SpoutBut as _Deck-1, so it must start at 1.
		/// _MaxId is the highest item id handed out in this window, and -1 when empty.
		/// </summary>
		private int _Deck = 1, _MaxId = -1;
		private Color _SpoutColor = Color.FromRgb(255, 0, 0);
		public string FileExplorerPath = "";

		private List<Button> _SpoutBut = new List<Button>();
		/// <summary>
		/// PresetQueue holds the ids of the non-MIDI items in display order, and PresetQueueRdm is
		/// a shuffled copy. UpdatePresetQueue rebuilds both from Presets, which owns the buttons.
		/// </summary>
		public List<int> PresetQueue = new List<int>();
		public List<PresetButton> Presets = new List<PresetButton>();
		public List<int> PresetQueueRdm = new List<int>();

		private List<Label> _TypeBut = new List<Label>();
		private Random randomGen = new Random();

		/// <summary>
		/// Horizontal rows of up to MaxColumn buttons each, bound as WP's items.
		/// </summary>
		ObservableCollection<Panel> LibraryRows = new ObservableCollection<Panel>();

		/// <summary>
		/// -1 means no default. Otherwise 1 paints the S label with SpriteOverlayBrush and 0 with
		/// SpriteNestedBrush; the value is cycled by clicking the S label.
		/// </summary>
		public int DefaultSpriteOverlay = -1;
		private LinearGradientBrush SpriteOverlayBrush = new LinearGradientBrush();
		private LinearGradientBrush SpriteNestedBrush = new LinearGradientBrush();

		/// <summary>
		/// MIDI buttons keyed by id. In a MIDI window UpdatePresetQueue rebuilds it from Presets;
		/// key 0 holds the mapping that activates this window.
		/// </summary>
		public Dictionary<int, PresetButton> MidiButtons = new Dictionary<int, PresetButton>();
		/// <summary>
		/// File paths mirrored by a folder window, kept in display order and parallel to Presets.
		/// </summary>
		private List<string> FolderContent = new List<string>();
		/// <summary>
		/// Type names sent over OSC, indexed by Type 0–7.
		/// </summary>
		private string[] sType = new string[] { "NONE", "PRESET", "SPRITE", "TEXT", "MIDI", "SETTING", "DECK SETTINGS", "TRASH" };

		/// <summary>
		/// InitSpoutButton reads the parent's FavFilter colours, so Parent has to be set. The
		/// message hook needs the window handle, which exists only once the window has loaded.
		/// SetDeck with the default 0 fails its range check, leaving deck 1.
		/// </summary>
		public FavoriteWin(string WinName, MainWindow Parent, int Deck = 0)
		{
			InitializeComponent();
			_MainWindow = Parent;
			if (_MainWindow != null) BackPanel.Background = _MainWindow.Background;
			Loaded += (obj, args) =>
			{
				HwndSource source = HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(this).Handle);
				source.AddHook(WndProc);
			};
			this.DataContext = this;
			UpdateTitle(WinName);
			InitSpoutButton();

			SetDeck(Deck);
			SpriteOverlayBrush.StartPoint = new Point(0.5, 0);
			SpriteOverlayBrush.EndPoint = new Point(0.5, 1);
			// SpriteOverlayBrush runs from white at the top to black near the bottom, and
			// SpriteNestedBrush the other way, giving the two sprite-mode looks of the S label.
			SpriteOverlayBrush.GradientStops.Add(new GradientStop(Colors.Black, 0.8));
			SpriteOverlayBrush.GradientStops.Add(new GradientStop(Colors.White, 0.15));
			SpriteNestedBrush.StartPoint = new Point(0.5, 0);
			SpriteNestedBrush.EndPoint = new Point(0.5, 1);
			SpriteNestedBrush.GradientStops.Add(new GradientStop(Colors.White, 0.8));
			SpriteNestedBrush.GradientStops.Add(new GradientStop(Colors.Black, 0.15));
			spBeatOffset.Visibility = Visibility.Collapsed;
			_restoreBounds = new Rect(Left, Top, this.Width, this.Height);
		}

		/// <summary>
		/// Detaches magnets and drops the items without calling Close.
		/// </summary>
		~FavoriteWin()
		{
			ClearAndClose(true);
		}

		/// <summary>
		/// Fills the lookup lists in the order other code indexes them: deck buttons 1–4, type
		/// labels P, S, T, M and Set matching type codes 1–5, and the four magnet markers. Each
		/// deck button carries its number in Tag and a border in that deck's filter colour.
		/// Re-applying Magnetic syncs the markers now that _Mags is filled.
		/// </summary>
		private void InitSpoutButton()
		{
			_SpoutBut.Clear();
			_SpoutBut.Add(btnFav1);
			_SpoutBut.Add(btnFav2);
			_SpoutBut.Add(btnFav3);
			_SpoutBut.Add(btnFav4);
			_TypeBut.Clear();
			_TypeBut.Add(btnTypeP);
			_TypeBut.Add(btnTypeS);
			_TypeBut.Add(btnTypeT);
			_TypeBut.Add(btnTypeM);
			_TypeBut.Add(btnTypeSet);
			_Mags.Clear();
			_Mags.Add(brdMag1);
			_Mags.Add(brdMag2);
			_Mags.Add(brdMag3);
			_Mags.Add(brdMag4);
			Magnetic = _Magnetic; // Set Order

			int DeckNum = 1;
			foreach (Button Spout in _SpoutBut)
			{
				Spout.Click += new RoutedEventHandler(btnSpout_Click);
				Spout.BorderBrush = new SolidColorBrush(_MainWindow.FavFilter[DeckNum].Color);
				Spout.Tag = DeckNum++;
			}
			_SpoutBut[_Deck - 1].Background = _SpoutBut[_Deck - 1].BorderBrush;
		}

		private void btnSpout_Click(object sender, RoutedEventArgs e)
		{
			// Deck-settings windows stay bound to the deck whose controls they hold.
			if (Type == DECK_SETTINGS) return;
			if (_MainWindow.OscPathVisible) _MainWindow.ShowOscPath("/Queue/" + _OscTitle + "/Deck", "1-4 Set Deck, Integer");
			Button Button = sender as Button;
			SetDeck((int)Button.Tag);
		}

		/// <summary>
		/// Ignores out-of-range decks, the current deck, and locked non-folder windows. The window
		/// stays active on the new deck only if it can play (not text, none or deck settings) and
		/// no other active window of the same type already feeds that deck.
		/// </summary>
		public void SetDeck(int Deck)
		{
			if (_Deck == Deck || (Locked && !_IsFileExplorer) || Deck < 1 || Deck > 4) return;
			foreach (Button Spout in _SpoutBut) { Spout.Background = null; }
			_Deck = Deck;
			_SpoutBut[_Deck - 1].Background = _SpoutBut[_Deck - 1].BorderBrush;
			_SpoutColor = _MainWindow.FavFilter[_Deck].Color;
			bool IsEnabled = Type != TEXT && Type != NONE && !(Type == DECK_SETTINGS);
			foreach (FavoriteWin FavWin in _MainWindow.FavoriteWinList)
			{
				if (FavWin != this && FavWin.GetDeck() == _Deck && FavWin.Active && FavWin.Type == Type) IsEnabled = false;
			}
			Active = IsEnabled;
			_MainWindow.SetupChanged = true;
			if (_MainWindow.OscOutputEnable) _MainWindow.OscSend(new OscMessage("/Queue/" + _OscTitle + "/Deck", _Deck));
		}

		public int GetDeck()
		{
			return _Deck;
		}

		/// <summary>
		/// Finds the deck's current item in the ordered or shuffled id list and steps past it; if
		/// the item is not in this queue, play continues from the stored PlayIndex. With queue
		/// [5,7,9], active id 7 returns 9, and active id 9 wraps the index to 0 and returns 5. An
		/// empty queue returns null.
		/// </summary>
		public PresetButton PlayNext(int ActiveId, bool random = false)
		{
			if (PresetQueue.Count == 0) return null;
			if (ActiveId >= 0)
			{
				int Index;
				if (random) Index = PresetQueueRdm.IndexOf(ActiveId);
				else Index = PresetQueue.IndexOf(Math.Abs(ActiveId));
				if (Index >= 0) PlayIndex = Index;
			}
			PlayIndex++;
			if (PlayIndex >= Presets.Count)
			{
				PlayIndex = 0;
			}
			if (random) return GetPreset(PresetQueueRdm[PlayIndex]);
			else return GetPreset(PresetQueue[PlayIndex]);
		}

		/// <summary>
		/// Linear scan by id; returns null when nothing matches.
		/// </summary>
		public PresetButton GetPreset(int Id)
		{
			foreach (PresetButton Btn in Presets) { if (Btn.Id == Id) return Btn; }
			return null;
		}
		public PresetButton GetPresetAtIndex(int Index)
		{
			if (Index < Presets.Count && Index >= 0) return Presets[Index];
			else return null;
		}
		/// <summary>
		/// Linear scan by file path, used by UpdateFolder to find the button for a vanished file.
		/// </summary>
		public PresetButton GetPreset(string FileNamePath)
		{
			foreach (PresetButton Btn in Presets) { if (Btn.FileNamePath == FileNamePath) return Btn; }
			return null;
		}

		#region Drag/Drop

		/// <summary>
		/// Handles drops onto the item list by data format, in this order: button lists, plain
		/// text, a MIDI device, a setting capture, then a folder. A button list is taken only when
		/// the window is unlocked and the kind fits the type: an empty window takes any kind except
		/// MIDI mappings, the trash takes presets and sprites, and MIDI mappings go only to MIDI
		/// windows.
		/// </summary>
		private void panel_Drop(object sender, DragEventArgs e)
		{
			if (!e.Handled)
			{
				int IndexToDrop = GetDropIndex(sender, e, Presets.Count);
				if (!Locked && ((e.Data.GetDataPresent("Presets") && (Type == NONE || Type == TRASH || Type == PRESET)) ||
					(e.Data.GetDataPresent("Sprites") && (Type == NONE || Type == TRASH || Type == SPRITE)) ||
					(e.Data.GetDataPresent("Texts") && (Type == NONE || Type == TEXT)) ||
					(e.Data.GetDataPresent("Settings") && (Type == NONE || Type == SETTING)) ||
					(e.Data.GetDataPresent("Midis") && Type == MIDI)))
				{
					// PRESET(S) dragged
					List<PresetButton> PresetButtonList = null;
					// Sprites may come with an overlay flag from the source. It defaults to true
					// and is stored on each copied button.
					bool SpriteOverlay = true;
					if (e.Data.GetDataPresent("Presets")) PresetButtonList = (List<PresetButton>)e.Data.GetData("Presets");
					else if (e.Data.GetDataPresent("Sprites"))
					{
						PresetButtonList = (List<PresetButton>)e.Data.GetData("Sprites");
						if (e.Data.GetDataPresent("SpriteOverlay")) SpriteOverlay = (bool)e.Data.GetData("SpriteOverlay");
					}
					else if (e.Data.GetDataPresent("Texts")) PresetButtonList = (List<PresetButton>)e.Data.GetData("Texts");
					else if (e.Data.GetDataPresent("Settings")) PresetButtonList = (List<PresetButton>)e.Data.GetData("Settings");
					else if (e.Data.GetDataPresent("Midis")) PresetButtonList = (List<PresetButton>)e.Data.GetData("Midis");
					if (PresetButtonList?.Count > 0)
					{
						using (WaitCursor wait = new WaitCursor())
						{
							// The source panel's Tag separates library drags ("Main") from queue
							// drags. Holding Ctrl forces a copy even when the source allows a
							// move.
							Panel ParentPanel = (Panel)VisualTreeHelper.GetParent(PresetButtonList[0]);
							bool Moved = false;
							if (e.AllowedEffects.HasFlag(DragDropEffects.Move) && e.KeyStates != DragDropKeyStates.ControlKey)
							{
								if ((string)ParentPanel?.Tag != "Main" && ParentPanel != null)
								{
									// Only items coming from normal queues are moved. Folder
									// windows keep their files, so their items fall through to the
									// copy path.
									if (PresetButtonList[0].FavWindow?.IsFileExplorer == false)
									{
										// Moving from normal list -> copy including id
										foreach (PresetButton Preset in PresetButtonList)
										{
											List<string> Wins = new List<string>();
											// Dropping into the trash asks for confirmation when
											// the item is also used in other queues, listing them.
											// Cancel skips just that item.
											if (Type == TRASH)
											{
												if (Preset.PresetParent?.PresetChild?.Count > 0)
													foreach (PresetButton Child in Preset.PresetParent.PresetChild)
														if (Child != Preset) if (Child.FavWindow != null) Wins.Add(Child.FavWindow.title);
												if (Preset.PresetChild?.Count > 0)
													foreach (PresetButton Child in Preset.PresetChild)
														if (Child != Preset) if (Child.FavWindow != null) Wins.Add(Child.FavWindow.title);
												if (Preset.PresetParent?.FavWindow != null) Wins.Add(Preset.PresetParent.FavWindow.title);
												if (Wins.Count > 0)
												{
													// The window is forced topmost so the message box is
													// not hidden behind it, then restored.
													bool TopMostWin = Topmost;
													Topmost = true;
													MessageBoxResult Result = MessageBox.Show("This Preset/Sprite:\r\n\r\n" + Preset.PresetName + "\r\n\r\nis used in the following queue(s):\r\n\r\n" + string.Join(Environment.NewLine, Wins) +
														"\r\n\r\nAre you sure that you want to delete this item from the Library AND from the queue window(s) listed above?",
														"Move to Trash", MessageBoxButton.OKCancel);
													Topmost = TopMostWin;
													if (Result == MessageBoxResult.Cancel) continue;
												}
											}
											// When reordering within this window, the index is
											// shifted so the item lands where it was dropped after
											// its own removal. With [A,B,C,D], dragging D to index
											// 1 keeps index 1 and gives [A,D,B,C]. Dragging A to
											// index 3 lowers it to 2 and gives [B,C,A,D].
											if (Preset.FavWindow == this) { IndexToDrop--; if (Presets.IndexOf(Preset) > IndexToDrop) IndexToDrop++; };
											// DetachPreset removes the item from its source
											// without stopping it, and fails for a locked source,
											// which leaves the item there. Items from another
											// window get a fresh id so ids stay unique here.
											if (Preset.FavWindow != null && Preset.FavWindow.DetachPreset(Preset, true, false))
											{
												if (Preset.FavWindow != this) Preset.Id = ++_MaxId;
												Presets.Insert(IndexToDrop++, Preset);
												Preset.FavWindow = this;
											}
										}
										Moved = true;
									}
								}
							}
							// Unknown + Imported, insert as copy
							if (!Moved) foreach (PresetButton Preset in PresetButtonList)
							{
								List<string> Wins = new List<string>();
								if (Type == TRASH)
								{
									if (Preset.PresetParent?.PresetChild?.Count > 0)
										foreach (PresetButton Child in Preset.PresetParent.PresetChild)
											if (Child != Preset) if (Child.FavWindow != null) Wins.Add(Child.FavWindow.title);
									if (Preset.PresetChild?.Count > 0)
										foreach (PresetButton Child in Preset.PresetChild)
											if (Child != Preset) if (Child.FavWindow != null) Wins.Add(Child.FavWindow.title);
									if (Preset.PresetParent?.FavWindow != null) Wins.Add(Preset.PresetParent.FavWindow.title);
									if (Wins.Count > 0)
									{
										bool TopMostMainWin = _MainWindow.Topmost;
										_MainWindow.Topmost = true;
										Topmost = true;
										MessageBoxResult Result = MessageBox.Show("This Preset/Sprite:\r\n\r\n" + Preset.PresetName + "\r\n\r\nis used in the following queue(s):\r\n\r\n" + string.Join(Environment.NewLine, Wins) +
											"\r\n\r\nAre you sure that you want to delete this item from the Library AND from the queue window(s) listed above?",
											"Move to Trash", MessageBoxButton.OKCancel);
										Topmost = btnTop.Background != null;
										_MainWindow.Topmost = TopMostMainWin;
										if (Result == MessageBoxResult.Cancel) continue;
									}
								}
								// Copies are new buttons owned by this window. Library items, and
								// drags without a known source panel, also bring their comments
								// and animation speed.
								PresetButton NewPreset = new PresetButton(Preset, this);
								NewPreset.DefaultOverlay = SpriteOverlay;
								if ((string)ParentPanel?.Tag == "Main" || ParentPanel == null)
								{
									NewPreset.SetComments(Preset.GetComments());
									NewPreset.AnimSpeed = Preset.AnimSpeed;
								}
								Presets.Insert(IndexToDrop++, NewPreset);
								// A MIDI mapping is taken out of its source window rather than
								// duplicated, and keeps its id. Every other copy gets the next
								// free id.
								if (Preset.Type == MIDI) { if (ParentPanel != null) ParentPanel.Children.Remove(Preset); Preset.Cleanup(); Preset.FavWindow.UpdatePresetQueue(); }
								else NewPreset.Id = ++_MaxId;
							}
							// The effect tells the drag source whether to treat the drop as a move
							// or a copy.
							if (e.AllowedEffects.HasFlag(DragDropEffects.Move) && e.KeyStates != DragDropKeyStates.ControlKey)
							{
								e.Effects = DragDropEffects.Move;
							}
							else
							{
								e.Effects = DragDropEffects.Copy;
							}
							UpdatePresetQueue();
						}
					}
				}
				else if (e.Data.GetDataPresent("Text"))
				{
					if (Type == MIDI) return;
					string PresetComments = (string)e.Data.GetData("Text");
					// Text carrying a PresetTargetId assigns one character per button, starting at
					// the target button. Letters, digits and '*' become uppercase hotkeys, a space
					// sets that button's comments to a single space, and other characters are
					// skipped. For example, "ab c" dropped on the third button gives A, B, a space
					// comment, then C to buttons three to six.
					if (PresetComments.Length > 1 && e.Data.GetDataPresent("PresetTargetId"))
					{
						int TargetId = (int)e.Data.GetData("PresetTargetId");
						int CharIndex = 0;
						foreach (PresetButton Preset in Presets)
						{
							if (Preset.Id == TargetId || CharIndex > 0)
							{
								while (!Char.IsLetterOrDigit(PresetComments, CharIndex) && (PresetComments[CharIndex] != '*') && (PresetComments[CharIndex] != ' ') && CharIndex < PresetComments.Length - 1) CharIndex++;
								if (PresetComments[CharIndex] == ' ') Preset.SetComments(" ");
								else Preset.SetHotKey(PresetComments.Substring(CharIndex, 1).ToUpper());
								CharIndex++;
								if (CharIndex >= PresetComments.Length) break;
							}
						}

						e.Handled = true;
					}
					else if (e.KeyStates == DragDropKeyStates.ControlKey && (Type == NONE || Type == TEXT))
					{
						// With Ctrl held, free text becomes a TEXT item. Its id is one above the
						// largest key in the main window's Presets, where the item is also
						// registered.
						PresetButton Preset = new PresetButton(PresetComments, _MainWindow.Presets.Keys.Max() + 1, TEXT, _MainWindow);
						_MainWindow.Presets.Add(Preset.Id, Preset);
						Preset.FavWindow = this;
						Presets.Insert(IndexToDrop++, Preset);
						UpdatePresetQueue();
						e.Handled = true;
					}
				}
				else if (!Locked && e.Data.GetDataPresent("MidiDevice") && (Type == NONE || Type == MIDI))
				{
					// Reading the property back detects failure, because the setter resets the
					// index to -1 when the device cannot be opened.
					MidiDevice = (int)e.Data.GetData("MidiDevice");
					if (MidiDevice != (int)e.Data.GetData("MidiDevice"))
					{
						Topmost = true;
						MessageBox.Show("Sorry this Device is down or already opened in another application", "Cannot open Device", MessageBoxButton.OK, MessageBoxImage.Exclamation, MessageBoxResult.OK, MessageBoxOptions.DefaultDesktopOnly);
						Topmost = btnTop.Background != null;
					}
					e.Handled = true;
				}
				else if (!Locked && e.Data.GetDataPresent("SettingCapture") && (Type == NONE || Type == SETTING))
				{
					SettingCapture Capture = (SettingCapture)e.Data.GetData("SettingCapture");
					if (Capture != null)
					{
						// Each setting capture becomes a new SETTING button holding that capture.
						PresetButton Preset = new PresetButton("SettingButton", ++_MaxId, SETTING, _MainWindow);
						Preset.FavWindow = this;
						Preset.AddSettingCapture(Capture);
						Presets.Insert(IndexToDrop++, Preset);
						UpdatePresetQueue();
					}
					e.Handled = true;
				}
				else if (!Locked && e.Data.GetDataPresent(DataFormats.FileDrop))
				{
					string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
					if (files.Count() > 0)
					{
						// Only an empty window becomes a folder window, and only when the first
						// dropped path is a directory; dropped files are ignored.
						if ((File.GetAttributes(files[0]) & FileAttributes.Directory) == FileAttributes.Directory && Type == NONE)
						{
							FileExplorerPath = files[0];
							using (WaitCursor wait = new WaitCursor())
							{
								IsFileExplorer = true;
							}
						}
					}
					e.Handled = true;
				}
				// Every drop ends by focusing this window, marking the setup dirty and reporting
				// over OSC.
				Activate();
				_MainWindow.SetupChanged = true;
				OscSendAll();
			}
		}

		/// <summary>
		/// Scans the folder recursively for .milk? presets, falling back to .jpg and .png sprites,
		/// and sets the window type from the first match. Files directly in the folder come first,
		/// then those in subfolders, each group sorted case-insensitively by full path; the root
		/// test compares directory-name lengths with the trimmed root path. Any IO error leaves the
		/// window unchanged.
		/// </summary>
		private void FillFolder()
		{
			if (FileExplorerPath == "" || !Directory.Exists(FileExplorerPath)) return;
			string SourceDir = FileExplorerPath;
			try
			{
				List<string> FoundFiles = new List<string>();
				FoundFiles = Directory.GetFiles(SourceDir, "*.milk?", SearchOption.AllDirectories).ToList();
				if (FoundFiles.Count() == 0)
				{
					FoundFiles = Directory.GetFiles(SourceDir, "*.jpg", SearchOption.AllDirectories).ToList();
					FoundFiles.AddRange(Directory.GetFiles(SourceDir, "*.png", SearchOption.AllDirectories).ToList());
				}

				if (FoundFiles.Count() == 0) return;

				string Ext = Path.GetExtension(FoundFiles[0]).ToLower();
				if (Ext.Contains("milk")) ChangeType(PRESET);
				else if (Ext == ".jpg" || Ext == ".png") ChangeType(SPRITE);

				var rootPathLength = SourceDir.TrimEnd(Path.DirectorySeparatorChar).Length;

				var rootFiles = FoundFiles.Where(f => Path.GetDirectoryName(f).Length == rootPathLength)
											  .OrderBy(f => f, StringComparer.OrdinalIgnoreCase);

				var childFiles = FoundFiles.Where(f => Path.GetDirectoryName(f).Length > rootPathLength)
											   .OrderBy(f => f, StringComparer.OrdinalIgnoreCase);

				FolderContent = rootFiles.Concat(childFiles).ToList();
			}
			catch
			{
				return;
			}
			// The button list is replaced rather than cleared and ids restart from 0, so buttons
			// from a previous scan are discarded.
			Presets = new List<PresetButton>(FolderContent.Count());
			_MaxId = -1;
			foreach (string Path in FolderContent)
			{
				PresetButton PreviewButton = new PresetButton(Path, ++_MaxId, Type, _MainWindow);
				PreviewButton.FavWindow = this;
				if (Type == SPRITE) PreviewButton.DefaultOverlay = true;
				PreviewButton.ShowPreviewAsync(true);
				PreviewButton.ShowName(_MainWindow.ShowName);
				Presets.Add(PreviewButton);
			}
			UpdatePresetQueue();
		}

		/// <summary>
		/// Re-scans the folder and merges: new files are inserted at their position in the fresh
		/// sorted list and removed files are dropped, so existing buttons and their ids survive. A
		/// sprite window looks only for images, and a preset window falls back to images only when
		/// no presets remain. Inserting in ascending order keeps Presets and FolderContent
		/// index-aligned, which the positional Insert relies on.
		/// </summary>
		public void UpdateFolder()
		{
			if (FileExplorerPath == "" || !Directory.Exists(FileExplorerPath)) return;
			string SourceDir = FileExplorerPath;
			List<string> FoundFiles = new List<string>();
			try
			{
				FoundFiles = new List<string>();
				if (Type == NONE || Type == PRESET) FoundFiles = Directory.GetFiles(SourceDir, "*.milk?", SearchOption.AllDirectories).ToList();
				if (FoundFiles.Count() == 0 || Type == SPRITE)
				{
					FoundFiles = Directory.GetFiles(SourceDir, "*.jpg", SearchOption.AllDirectories).ToList();
					FoundFiles.AddRange(Directory.GetFiles(SourceDir, "*.png", SearchOption.AllDirectories).ToList());
				}
				if (Type == NONE && FoundFiles.Count() > 0)
				{
					string Ext = Path.GetExtension(FoundFiles[0]).ToLower();
					if (Ext.Contains("milk")) ChangeType(PRESET);
					else if (Ext == ".jpg" || Ext == ".png") ChangeType(SPRITE);
				}

				var rootPathLength = SourceDir.TrimEnd(Path.DirectorySeparatorChar).Length;

				var rootFiles = FoundFiles.Where(f => Path.GetDirectoryName(f).Length == rootPathLength)
											  .OrderBy(f => f, StringComparer.OrdinalIgnoreCase);

				var childFiles = FoundFiles.Where(f => Path.GetDirectoryName(f).Length > rootPathLength)
											   .OrderBy(f => f, StringComparer.OrdinalIgnoreCase);

				FoundFiles = rootFiles.Concat(childFiles).ToList();
			}
			catch
			{
				return;
			}
			bool Update = false;
			if (FoundFiles.Except(FolderContent).Any())
			{
				foreach (string s in FoundFiles)
				{
					if (!FolderContent.Contains(s))
					{
						int idx = FoundFiles.IndexOf(s);
						PresetButton PreviewButton = new PresetButton(s, ++_MaxId, Type, _MainWindow);
						if (Type == SPRITE) PreviewButton.DefaultOverlay = true;
						PreviewButton.FavWindow = this;
						PreviewButton.ShowPreviewAsync(true);
                        PreviewButton.ShowName(_MainWindow.ShowName);
						Presets.Insert(idx, PreviewButton);
						FolderContent.Insert(idx, s);
						Update = true;
					}
				}
			}
			// Files gone from disk are removed from both lists. OSC and the layout are refreshed
			// only when something changed.
			foreach (string s in FolderContent.Except(FoundFiles).ToArray())
			{
                FolderContent.Remove(s);
                PresetButton btn = GetPreset(s);
                if (btn != null)
                {
                    Presets.Remove(btn);
                }
                Update = true;
			}
			if (Update) { UpdatePresetQueue(); OscSendAll(); }
		}

		/// <summary>
		/// The public shuffle keeps the same guards as the header button: not locked, not a folder
		/// window, and both the shuffle button and the deck controls shown (they are hidden for
		/// MIDI, deck-settings and trash windows).
		/// </summary>
		public void ShuffleList()
		{
			if (!Locked && !IsFileExplorer && btnShuffle.Visibility == Visibility.Visible && SP2.Visibility == Visibility.Visible)
			{
				ShuffleList(Presets);
				UpdatePresetQueue();
			}
		}

		/// <summary>
		/// Fisher–Yates shuffle on a copy, leaving the input untouched. Each position n is swapped
		/// with a random index in 0..n, so lists of 0 or 1 items come back unchanged.
		/// </summary>
		public List<int> ShuffleList(List<int> list)
		{
			List<int> TempList = new List<int>(list);
			int n = list.Count;
			while (n > 1)
			{
				n--;
				int k = randomGen.Next(n + 1);
				int value;
				value = TempList[k];
				TempList[k] = TempList[n];
				TempList[n] = value;
			}
			return TempList;
		}

		/// <summary>
		/// Same shuffle, done in place on the buttons; callers must rebuild the queue afterwards.
		/// </summary>
		private void ShuffleList(List<PresetButton> list)
		{
			int n = list.Count;
			while (n > 1)
			{
				n--;
				int k = randomGen.Next(n + 1);
				PresetButton value;
				value = list[k];
				list[k] = list[n];
				list[n] = value;
			}
		}

		/// <summary>
		/// Maps the drop point to an item index on a grid of 100-pixel cells, starting from the
		/// first row visible in the scrolled list; the half-cell offset rounds X to the nearest
		/// gap. A width of 625 gives 6 columns, so a drop at (260, 150) with row 2 at the top gives
		/// row 3, column 3 and index 21, which is then clamped to 0..IndexMax.
		/// </summary>
		private int GetDropIndex(object sender, DragEventArgs e, int IndexMax)
		{
			Point dropPosition = e.GetPosition(WP);
			int SizeUpButton = 100;
			int currRow = 0;
			foreach (var item in WP.Items)
			{
				if (IsUserVisible(item as FrameworkElement, WP))
				{
					currRow = WP.Items.IndexOf(item);
					break;
				}
			}
			currRow += (int)(dropPosition.Y / SizeUpButton);
			int currColumn = (int)((dropPosition.X + SizeUpButton / 2) / SizeUpButton);
			int maxColumn = (int)((this.Width - SCROLL_WIDTH) / SizeUpButton);
			int Idx = currRow * maxColumn + currColumn;
			if (Idx > IndexMax) Idx = IndexMax;
			if (Idx < 0) Idx = 0;
			return Idx;
		}

		/// <summary>
		/// An element counts as visible when its top-left corner lies inside the container, so a
		/// row partly scrolled off the top does not count.
		/// </summary>
		private bool IsUserVisible(FrameworkElement element, FrameworkElement container)
		{
			if (!element.IsVisible) return false;

			Rect bounds = element.TransformToAncestor(container).TransformBounds(new Rect(0.0, 0.0, element.ActualWidth, element.ActualHeight));
			Rect rect = new Rect(0.0, 0.0, container.ActualWidth, container.ActualHeight);
			return rect.Contains(bounds.TopLeft);
		}

		#endregion

		#region Preset List UI

		/// <summary>
		/// Rows are torn down first because a button can sit in only one panel at a time, and only
		/// visible buttons are placed. Integer division sets the column count: a 600-pixel window
		/// gives (600-25)/100 = 5 per row, and a window under 125 pixels shows nothing. OldColumns
		/// records the count for OnResizeEnd.
		/// </summary>
		private void UpdateUIPanel()
		{
			foreach (Panel P in LibraryRows)
			{
				P.Children.Clear();
			}
			LibraryRows.Clear();

			int MaxColumn = (int)(Math.Max(this.ActualWidth, this.Width) - SCROLL_WIDTH) / 100;
			if (MaxColumn == 0) return;

			StackPanel stackPanel = new StackPanel { Orientation = Orientation.Horizontal, Height = 100, Tag = "Fav" };
			int i = 0;
			foreach (PresetButton Preset in Presets)
			{
				if (Preset.Visibility == Visibility.Visible)
				{
					stackPanel.Children.Add(Preset);
					if (++i % MaxColumn == 0)
					{
						LibraryRows.Add(stackPanel);
						stackPanel = new StackPanel { Orientation = Orientation.Horizontal, Height = 100, Tag = "Fav" };
					}
				}
			}
			if (stackPanel.Children.Count > 0) LibraryRows.Add(stackPanel);
			OldColumns = MaxColumn;
			WP.ItemsSource = LibraryRows;
			WP.Visibility = Visibility.Visible;
		}

		/// <summary>
		/// Scrolls to the row that holds the button; a list with a single row is left as is.
		/// </summary>
		public void ScrollIntoView(PresetButton Preset)
		{
			if (Preset != null && WP.Items.Count > 1)
			{
				foreach (StackPanel P in WP.Items)
				{
					if (P.Children.Contains(Preset))
					{
						WP.ScrollIntoView(P);
						break;
					}
				}
			}
		}

		#endregion

		#region Preset button management
		/// <summary>
		/// Adds a copy of Preset, keeping its id unless this window already uses it, and raises
		/// _MaxId to cover it. The queue is not rebuilt here, so callers must call
		/// UpdatePresetQueue afterwards.
		/// </summary>
		public PresetButton AddPreset(PresetButton Preset, bool Update = true)
		{
			PresetButton NewPreset = new PresetButton(Preset);
			if (GetPreset(NewPreset.Id) != null) NewPreset.Id = ++_MaxId;
			Presets.Add(NewPreset);
			if (NewPreset.Id > _MaxId) _MaxId = NewPreset.Id;
			NewPreset.FavWindow = this;
			if (Update) NewPreset.ShowPreviewAsync(true);
			return NewPreset;
		}

		/// <summary>
		/// Returns false for a locked window and leaves the item in place. With StopPreset,
		/// SetActivePreset is called for each deck while a sprite's overlay plus nested count there
		/// is above zero, and MIDI mappings bound to the item's hotkey are cleaned up. Removing a
		/// MIDI item unlinks its target preset or the MIDI clock. With Update false, the list is
		/// left for the caller to change.
		/// </summary>
		public bool DetachPreset(PresetButton Preset, bool Update = true, bool StopPreset = true)
		{
			if (Locked) return false;
			if ((Preset.Type == SPRITE || Preset.Type == SPOUTSPRITE || Preset.Type == NDISPRITE) && StopPreset)
			{
				for (int s = 0; s < Preset.SpriteInstancesOverlay.Count(); s++)
					while (Preset.SpriteInstancesOverlay[s] + Preset.SpriteInstancesNested[s] > 0)
						_MainWindow.SetActivePreset(Preset, s, 4, false, true, false);
			}
			if (Preset.Type == MIDI)
			{
				if (Preset.MiDi.Action == Midi.Actions.PresetActivate) Preset.MiDi.Preset.Pt?.SetMidiHotKey("");
				else if (Preset.MiDi.Action == Midi.Actions.Clock) _MainWindow.LinkMidiBpm(false);
			}
			else if (StopPreset && Preset.GetMidiHotKey() != "")
			{
				foreach (FavoriteWin FavWin in _MainWindow.FavoriteWinList)
				{
					if (FavWin.Type == MIDI) foreach (PresetButton B in FavWin.MidiButtons.Values) if (B.GetHotKey() == Preset.GetMidiHotKey()) B.Cleanup();
				}
			}
			// Taking an item out of the trash clears the trashed mark on its library parent.
			if (Type == TRASH) Preset.PresetParent.IsTrashed = false;
			if (Update) { Presets.Remove(Preset); UpdatePresetQueue(); OscSendAll(); };
			return true;
		}

		public bool Contains(PresetButton Preset)
		{
			return Presets.Contains(Preset);
		}

		/// <summary>
		/// Note_Ch becomes the button's id, which UpdatePresetQueue uses as its MidiButtons key. A
		/// locked window adds nothing and returns null.
		/// </summary>
		public PresetButton AddMidiButton(int Note_Ch)
		{
			if (Locked) return null;
			PresetButton NewPreset = new PresetButton("", Note_Ch, MIDI, _MainWindow);
			Presets.Add(NewPreset);
			NewPreset.FavWindow = this;
			UpdatePresetQueue();
			return NewPreset;
		}
		#endregion

		/// <summary>
		/// Resets all type labels to hidden white-on-black, then shows only the label for the new
		/// type, inverted. Codes 1–5 map to labels by NewType-1, while deck settings and trash
		/// reuse the Set label, the trash replacing its text with an icon. NONE shows every label
		/// and leaves folder mode.
		/// </summary>
		public void ChangeType(int NewType)
		{
			if (Type == NewType) return;
			// SpriteTypeBtn Visual Setup:
			foreach (Label TypeBtn in _TypeBut)
			{
				TypeBtn.Foreground = new SolidColorBrush(Colors.White);
				TypeBtn.Background = new SolidColorBrush(Colors.Black);
				TypeBtn.Visibility = Visibility.Collapsed;
			}
			btnLock.Visibility = Visibility.Visible;
			btnShuffle.Visibility = Visibility.Visible;
			SP2.Visibility = Visibility.Visible;
			spBeatOffset.Visibility = Visibility.Visible;
			switch (NewType)
			{
				case NONE:
					foreach (Label TypeBtn in _TypeBut) { TypeBtn.Visibility = Visibility.Visible; }
					spBeatOffset.Visibility = Visibility.Collapsed;
					IsFileExplorer = false;
					FileExplorerPath = "";
					FolderContent.Clear();
					DefaultSpriteOverlay = -1;
					break;
				case PRESET:
				case SETTING:
					_TypeBut[NewType - 1].Foreground = new SolidColorBrush(Colors.Black);
					_TypeBut[NewType - 1].Background = new SolidColorBrush(Colors.White);
					_TypeBut[NewType - 1].Visibility = Visibility.Visible;
					break;
				case SPRITE:
					_TypeBut[NewType - 1].Foreground = new SolidColorBrush(Colors.Black);
					if (DefaultSpriteOverlay >= 0) _TypeBut[NewType - 1].Background = DefaultSpriteOverlay == 1 ? SpriteOverlayBrush : SpriteNestedBrush;
					else _TypeBut[NewType - 1].Background = new SolidColorBrush(Colors.White);
					_TypeBut[NewType - 1].Visibility = Visibility.Visible;
					break;
				case TEXT:
					_TypeBut[NewType - 1].Foreground = new SolidColorBrush(Colors.Black);
					_TypeBut[NewType - 1].Background = new SolidColorBrush(Colors.White);
					_TypeBut[NewType - 1].Visibility = Visibility.Visible;
					spBeatOffset.Visibility = Visibility.Collapsed;
					break;
				case MIDI:
					_TypeBut[NewType - 1].Foreground = new SolidColorBrush(Colors.Black);
					_TypeBut[NewType - 1].Background = new SolidColorBrush(Colors.White);
					_TypeBut[NewType - 1].Visibility = Visibility.Visible;
					SP2.Visibility = Visibility.Collapsed;
					break;
				case DECK_SETTINGS:
					_TypeBut[4].Foreground = new SolidColorBrush(Colors.Black);
					_TypeBut[4].Background = new SolidColorBrush(Colors.White);
					_TypeBut[4].Visibility = Visibility.Visible;
					spBeatOffset.Visibility = Visibility.Collapsed;
					btnLock.Visibility = Visibility.Collapsed;
					btnShuffle.Visibility = Visibility.Collapsed;
					break;
				case TRASH:
					{
						_TypeBut[4].Foreground = new SolidColorBrush(Colors.Black);
						_TypeBut[4].Background = new SolidColorBrush(Colors.White);
						_TypeBut[4].Visibility = Visibility.Visible;
						UpdateTitle("TRASH");
						Image Image = new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Image/trashSmall.png")) };
						_TypeBut[4].Content = Image;
						spDecks.Visibility = Visibility.Collapsed;
						btnLock.Visibility = Visibility.Collapsed;
						btnShuffle.Visibility = Visibility.Collapsed;
						spBeatOffset.Visibility = Visibility.Collapsed;
						break;
					}
			}
			Type = NewType;
			// Text and MIDI windows never play. If this one was active, every other visible window
			// that is neither text nor MIDI is set active, and this one inactive.
			if (Type == TEXT || Type == MIDI)
			{
				if (Active && _MainWindow != null)
				{
					foreach (FavoriteWin FavWin in _MainWindow.FavoriteWinList)
					{
						if (FavWin.Type != TEXT && FavWin.Type != MIDI && FavWin.Visibility != Visibility.Collapsed) FavWin.Active = true;
					}
					Active = false;
				}
			}
		}

		/// <summary>
		/// Cycles the default sprite mode -1 → 0 → 1 → -1, then repaints the label and every
		/// button's mode indicator.
		/// </summary>
		private void btnTypeS_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (Type != SPRITE) return;
			DefaultSpriteOverlay++;
			if (DefaultSpriteOverlay == 2) DefaultSpriteOverlay = -1;
			if (DefaultSpriteOverlay >= 0)
			{
				_TypeBut[Type - 1].Background = DefaultSpriteOverlay == 1 ? SpriteOverlayBrush : SpriteNestedBrush;
			}
			else
			{
				_TypeBut[Type - 1].Background = new SolidColorBrush(Colors.White);
			}
			foreach (PresetButton Preset in Presets)
			{
				Preset.ShowDefaultSpriteMode();
			}
			e.Handled = true; // prevent the ContentControl_MouseDoubleClick event from begin fired
		}

		#region Key Press Event Handling for Folder

		/// <summary>
		/// Keys are handed to the main window. If one of its text fields or its editor had focus,
		/// focus first moves to its item list and this window is activated.
		/// </summary>
		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			// keys typed in a text box of this window (the title editor) are no hotkeys
			if (e.OriginalSource is TextBox) return;
			if (_MainWindow.txtHotkey.IsFocused || _MainWindow.txtSearch.IsFocused || _MainWindow.FloatEditor != null)
			{
				_MainWindow.WP.Focus();
				Activate();
			}
			_MainWindow.Window_KeyDown(sender, e);
		}

		private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			_MainWindow.Window_PreviewKeyDown(sender, e);
		}

		private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
		{
			_MainWindow.Window_PreviewKeyUp(sender, e);
		}

		private void Window_KeyUp(object sender, KeyEventArgs e)
		{
			_MainWindow.Window_KeyUp(sender, e);
		}
		#endregion

		/// <summary>
		/// Closing never destroys the window. After notifying the main window and dropping activity
		/// and magnet links, it cancels the close and only collapses, so the same instance can be
		/// shown again.
		/// </summary>
		private void Window_Closing(object sender, CancelEventArgs e)
		{
			_MainWindow.FavoriteWindowDying(this);
			Active = false;
			Magnetic = false;
			e.Cancel = true;
			Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Detaches magnets, returns deck controls to the settings window and drops the items. When
		/// called from the finalizer, Close is skipped.
		/// </summary>
		public void ClearAndClose(bool fromDestroy = false)
		{
			foreach (MagPos pos in MagWinAttached.Keys.ToArray()) _MagnetDetachWin(pos);
			if (Type == DECK_SETTINGS) DetachDeckSettings();
			Presets.Clear();
			if (!fromDestroy) Close();
		}

		/// <summary>
		/// Central rebuild after any change to Presets. MIDI buttons go to MidiButtons by id and
		/// all others to PresetQueue. Ordinary windows are reset to NONE and then take the type of
		/// the last item, with sprite variants counting as SPRITE; an empty window goes inactive.
		/// Finally the shuffled order is redrawn, the trash marks its items' parents and refreshes
		/// the library, and the rows are rebuilt.
		/// </summary>
		public void UpdatePresetQueue()
		{
			PresetQueue.Clear();
			if (Type == MIDI) MidiButtons.Clear();
			if (Type != MIDI && Type != DECK_SETTINGS && Type != TRASH && !IsFileExplorer) ChangeType(NONE);
			int LastType = 0;
			foreach (PresetButton Preset in Presets)
			{
				// ids set after AddPreset, as the queue loader does, count too
				if (Preset.Id > _MaxId) _MaxId = Preset.Id;
				if (Preset.Type == MIDI)
				{
					MidiButtons.Add(Preset.Id, Preset);
				}
				else
				{
					if (this.Type == TRASH && Preset.PresetParent != null) Preset.PresetParent.IsTrashed = true;
					PresetQueue.Add(Preset.Id);
				}
				LastType = Preset.Type;
			}
			if (Presets.Count > 0 && this.Type != TRASH)
			{
				switch (LastType)
				{
					case PRESET: ChangeType(PRESET); break;
					case SPRITE:
					case SPOUTSPRITE:
					case NDISPRITE: ChangeType(SPRITE); break;
					case TEXT: ChangeType(TEXT); break;
					case MIDI: ChangeType(MIDI); break;
					case SETTING: ChangeType(SETTING); break;
					default: ChangeType(LastType); break;
				}
			}
			else
			{
				Active = false;
			}
			PresetQueueRdm = ShuffleList(PresetQueue);
			if (this.Type == TRASH) _MainWindow.UpdatePresetLibrary();
			UpdateUIPanel();
		}
		/// <summary>
		/// Sends "/Queue/&lt;OSC title&gt;" with the active flag (1 or 0), type name, beat offset,
		/// beat multiplier, deck and item count. OscHold suppresses it during bulk loads, and send
		/// errors are swallowed.
		/// </summary>
		public void OscSendAll()
		{
			if (_MainWindow?.OscOutputEnable == true && !OscHold)
			{
				try { _MainWindow.OscSend(new OscMessage("/Queue/" + _OscTitle, _active ? 1 : 0, sType[Type], (float)_BeatOffset, (float)_BeatMul, _Deck, Presets.Count)); }
				catch { }
			}
		}
		#region Mouse Event Handling - Drag/Drop
		/// <summary>
		/// Handles drops on the window frame rather than on the item list. Text renames the queue,
		/// and a MIDI mapping becomes this window's activation key. A MIDI device is passed to
		/// panel_Drop, a setting capture on a preset queue is applied to every item after
		/// confirmation, and a deck panel turns an empty window into that deck's controls.
		/// </summary>
		private void Window_Drop(object sender, DragEventArgs e)
		{
			if (Locked && !IsFileExplorer) return;
			if (!IsFileExplorer && e.Data.GetDataPresent("Text"))
			{
				UpdateTitle((string)e.Data.GetData("Text"));
				_MainWindow.SetupChanged = true;
				OscSendAll();
				e.Handled = true;
			}
			else if (e.Data.GetDataPresent("Midis") && Type != MIDI && Type != TEXT)
			{
				List<PresetButton> PresetButtonList = (List<PresetButton>)e.Data.GetData("Midis");
				if (PresetButtonList?.Count > 0)
				{
					// Any older MIDI mapping that activates this window, matched by title, is
					// cleaned up so only one remains.
					if (_MidiHotKey != "")
					{
						foreach (FavoriteWin FavWin in _MainWindow.FavoriteWinList)
						{
							if (FavWin.Type == MIDI)
							{
								foreach (PresetButton B in FavWin.Presets)
								{
									if (B.MiDi.Action == Midi.Actions.FavWinActivate && B.PresetName == title)
									{
										B.Cleanup();
										break;
									}
								}
							}
						}
					}
					PresetButtonList[0].Cleanup();
					PresetButtonList[0].PresetName = title;
					PresetButtonList[0].MiDi.Action = Midi.Actions.FavWinActivate;
					PresetButtonList[0].HavePreview = false;
					// The hotkey is set before UpdateTitle so the label shows it. The button is
					// stored under key 0 afterwards, where UpdateTitle keeps its name equal to the
					// title.
					_MidiHotKey = PresetButtonList[0].GetHotKey();
					MidiButtons.Clear();
					UpdateTitle(_Title);
					MidiButtons.Add(0, PresetButtonList[0]);
					_MainWindow.SetupChanged = true;
					e.Handled = true;
				}
			}
			else if (e.Data.GetDataPresent("MidiDevice") && (Type == NONE || Type == MIDI))
			{
				panel_Drop(sender, e);
			}
			else if (e.Data.GetDataPresent("SettingCapture") && Type == PRESET)
			{
				Topmost = true;
				if (MessageBox.Show("Apply those settings to all items in the queue window ?", "Apply Settings", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
				{
					foreach (PresetButton Preset in Presets) Preset.ManualDrop((DataObject)e.Data);
					if (_MainWindow != null) _MainWindow.SetupChanged = true;
				}
				Topmost = btnTop.Background != null;
			}
			else if (e.Data.GetDataPresent("DeckSettings") && Type == NONE)
			{
				Border DeckPanel = (Border)e.Data.GetData("DeckSettings");
				if (DeckPanel != null)
				{
					if (_MainWindow.SettingWindow?.spDecks.Children.Contains(DeckPanel) == true)
					{
						// The deck number is the last character of the panel's name, so panel
						// names must end in a single digit.
						string Name = DeckPanel.Name;
						if (int.TryParse(Name.Substring(Name.Length - 1, 1), out int Deck))
						{
							AddDeckSettings(Deck);
							UpdateTitle("DECK" + Deck + " SETTINGS");
							e.Effects = DragDropEffects.Move;
							e.Handled = true;
						}
					}
				}
			}
			Activate();
		}

		/// <summary>
		/// Moves the deck panel out of the settings window into svDecks, hiding its drag handle and
		/// the item list. An empty window is sized to the panel plus the 26-pixel header.
		/// </summary>
		public void AddDeckSettings(int Deck)
		{
			if (_MainWindow.SettingWindow == null) return;
			Border DeckPanel = _MainWindow.SettingWindow.GetDeckPanel(Deck);
			if (DeckPanel != null)
			{
				_MainWindow.SettingWindow.spDecks.Children.Remove(DeckPanel);
				Image HandleImage = FindChild<Image>(DeckPanel, "Handle_Deck" + Deck);
				if (HandleImage != null) HandleImage.Visibility = Visibility.Collapsed;
				svDecks.Content = DeckPanel;
				svDecks.Visibility = Visibility.Visible;
				WP.Visibility = Visibility.Collapsed;
				if (Type == NONE)
				{
					Width = DeckPanel.ActualWidth;
					Height = DeckPanel.ActualHeight + 26;
				}
				ChangeType(DECK_SETTINGS);
				SetDeck(Deck);
			}
		}

		/// <summary>
		/// Puts the panel back in the settings window in deck order, before the first panel whose
		/// trailing digit exceeds this deck; returning deck 2 among panels 1, 3 and 4 inserts it at
		/// index 1. The window then becomes an empty queue with a fresh name.
		/// </summary>
		public void DetachDeckSettings()
		{
			if (Type == DECK_SETTINGS)
			{
				if (_MainWindow.SettingWindow == null) return;
				Border DeckPanel = svDecks.Content as Border;
				if (DeckPanel != null)
				{
					svDecks.Content = null;
					svDecks.Visibility = Visibility.Collapsed;
					WP.Visibility = Visibility.Visible;
					ChangeType(NONE);
					UpdateTitle(_MainWindow.GetNewQueueName());
					int Count = _MainWindow.SettingWindow.spDecks.Children.Count;
					int i = 0;
					for (; i < Count; i++)
					{
						if (_MainWindow.SettingWindow.spDecks.Children[i] is Border child)
						{
							string Name = child.Name;
							if (int.TryParse(Name.Substring(Name.Length - 1, 1), out int Deck))
								if (Deck > _Deck) break;
						}
					}
					Image HandleImage = FindChild<Image>(DeckPanel, "Handle_Deck" + _Deck);
					if (HandleImage != null) HandleImage.Visibility = Visibility.Visible;
					_MainWindow.SettingWindow.spDecks.Children.Insert(i, DeckPanel);
					_MainWindow.SetupChanged = true;
				}
			}
		}
		#endregion

		private void btnMin_Click(object sender, RoutedEventArgs e)
		{
			if (WindowState != WindowState.Minimized)
			{
				WindowState = WindowState.Minimized;
				foreach (MagPos pos in MagWinAttached.Keys.ToArray()) _MagnetDetachWin(pos); // Can't move it minimized
			}
		}
		#region Max Win
		/// <summary>
		/// Custom maximize for this borderless window. It fills the working area of the screen the
		/// window is on and stores the previous bounds, and a second click restores them. Magnet
		/// links are dropped either way, and the rows are rebuilt for the new width.
		/// </summary>
		private void btnMax_Click(object sender, RoutedEventArgs e)
		{
			foreach (MagPos pos in MagWinAttached.Keys.ToArray()) _MagnetDetachWin(pos);
			if (!_isMaximized)
			{
				_restoreBounds = new Rect(Left, Top, this.Width, this.Height);
				var screen = Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(this).Handle);
				Top = screen.WorkingArea.Top;
				Left = screen.WorkingArea.Left;
				Height = screen.WorkingArea.Height;
				Width = screen.WorkingArea.Width;
				_isMaximized = true;
				btnMaxImg.Source = new ImageSourceConverter().ConvertFromString("pack://application:,,,/NestDrop;component/image/max0.png") as ImageSource;
			}
			else
			{
				Left = _restoreBounds.Left;
				Top = _restoreBounds.Top;
				Width = _restoreBounds.Width;
				Height = _restoreBounds.Height;
				_isMaximized = false;
				btnMaxImg.Source = new ImageSourceConverter().ConvertFromString("pack://application:,,,/NestDrop;component/image/max1.png") as ImageSource;
			}
			UpdateUIPanel();
		}
		#endregion

		private void btnTop_Click(object sender, RoutedEventArgs e)
		{
			SetAlwaysOnTop(!GetAlwaysOnTop());
		}

		public bool GetAlwaysOnTop()
		{
			return Topmost;
		}

		/// <summary>
		/// With Ctrl held, the setting spreads to every magnetically attached window.
		/// </summary>
		public void SetAlwaysOnTop(bool Value)
		{
			Topmost = Value;
			btnTop.Background = Value ? new SolidColorBrush(Colors.Green) : null;
			if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) RefreshMagAction(MagAction.TOP_MOST);
		}

		/// <summary>
		/// In folder mode the button refreshes from disk. Otherwise it shuffles after confirmation,
		/// if the window is unlocked and not empty.
		/// </summary>
		private void btnShuffle_Click(object sender, RoutedEventArgs e)
		{
			if (IsFileExplorer)
			{
				if (_MainWindow.OscPathVisible) _MainWindow.ShowOscPath("/Queue/" + _OscTitle + "/Refresh", "1 = Refresh items, Int");
				UpdateFolder(); return;
			}
			if (!Locked && Presets.Count > 0)
			{
				if (_MainWindow.OscPathVisible) _MainWindow.ShowOscPath("/Queue/" + _OscTitle + "/Shuffle", "1 = Shuffle items, Int");
				Topmost = true;
				if (MessageBox.Show("Do you wish to Shuffle all items in the queue window ?", "Shuffle queue window", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
				{
					ShuffleList(Presets);
					UpdatePresetQueue();
				}
				Topmost = btnTop.Background != null;
			}
		}

		private void btnClose_Click(object sender, RoutedEventArgs e)
		{
			foreach (MagPos pos in MagWinAttached.Keys.ToArray()) _MagnetDetachWin(pos);
			Close();
		}

		/// <summary>
		/// Double-clicking a playable queue toggles it. Activation goes through the main window's
		/// SetFavWindowActive, while deactivation is done directly.
		/// </summary>
		private void ContentControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			if (e.Handled) return;
			if (Type == PRESET || Type == SPRITE || Type == SETTING)
			{
				if (Active) Active = false;
				else _MainWindow.SetFavWindowActive(this, true);
			}
			e.Handled = true;
		}

		/// <summary>
		/// Behaviour depends on type: a deck window returns its controls, the trash moves its files
		/// on disk, a non-empty queue is emptied after confirmation, and an empty MIDI window
		/// releases its device. Locked non-folder windows are left alone.
		/// </summary>
		private void btnClear_Click(object sender, RoutedEventArgs e)
		{
			if (Type == DECK_SETTINGS)
			{
				if (_MainWindow.SettingWindow == null) return;
				Topmost = true;
				if (MessageBox.Show("Do you wish to remove the deck controls and bring them back to the Settings Window?", "Clear queue window", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
					DetachDeckSettings();
				Topmost = btnTop.Background != null;
				return;
			}
			if (Locked && !IsFileExplorer && Type != DECK_SETTINGS) return;
			if (Type == TRASH)
			{
				if (Presets.Count > 0)
				{
					Topmost = true;
					if (MessageBox.Show("After confirmation of this dialog, all Presets and Sprites within the TRASH queue window will be moved out of the NestDrop/Plugins folder and instead moved into a \"Deleted\" folder.\r\n\r\nBeware: this could affect MIDI mapping.\r\n\r\nAre you sure?",
						"Delete Items", MessageBoxButton.OKCancel, MessageBoxImage.Exclamation, MessageBoxResult.Cancel) == MessageBoxResult.OK)
					{
						try
						{
							// "Deleted" is relative to the process's current directory, and a log
							// of the trash is written there before any file moves.
							string DestFolder = "Deleted";
							if (!Directory.Exists(DestFolder)) Directory.CreateDirectory(DestFolder);
							_MainWindow.WriteTrashReport(DestFolder + Path.DirectorySeparatorChar + "Log.xml");
							foreach (PresetButton preset in Presets)
							{
								string SourceFile = Path.GetFullPath(preset.FileNamePath);
								// Paths of 258 characters or more get the \\?\ prefix so the file
								// calls accept them beyond the usual path length limit.
								if (SourceFile.Length >= 258) SourceFile = @"\\?\" + SourceFile;
								string JpgFile = Path.ChangeExtension((SourceFile), ".jpg");
								string CompanionFile = Path.ChangeExtension((SourceFile), ".comp");
								// The file's .comp and .warp companions are deleted. The file
								// itself and its .jpg preview are copied into Deleted, overwriting
								// any existing copy, and then removed.
								if (File.Exists(CompanionFile)) File.Delete(CompanionFile);
								CompanionFile = Path.ChangeExtension(SourceFile, ".warp");
								if (File.Exists(CompanionFile)) File.Delete(CompanionFile);
								if (File.Exists(SourceFile))
								{
									string DestinationFile = Path.GetFullPath(Path.Combine(DestFolder, Path.GetFileName(SourceFile)));
									if (DestinationFile.Length >= 258) DestinationFile = @"\\?\" + DestinationFile;
									File.Copy(SourceFile, DestinationFile, true);
									File.Delete(SourceFile);
								}
								if (File.Exists(JpgFile))
								{
									string JpgDestinationFile = Path.GetFullPath(Path.Combine(DestFolder, Path.GetFileName(JpgFile)));
									if (JpgDestinationFile.Length >= 258) JpgDestinationFile = @"\\?\" + JpgDestinationFile;
									File.Copy(JpgFile, JpgDestinationFile, true);
									File.Delete(JpgFile);
								}
							}
							// An exception ends the loop and skips the clear, but the queue is
							// still rebuilt afterwards and the error is shown.
							Presets.Clear();
						}
						catch (Exception ex)
						{
							MessageBox.Show(ex.Message, "Delete Items", MessageBoxButton.OK, MessageBoxImage.Error);
						}
						UpdatePresetQueue();
					}
					Topmost = btnTop.Background != null;
				}
			}
			else if (Presets.Count > 0)
			{
				Topmost = true;
				if (MessageBox.Show("Do you wish to remove all items in the queue window ?", "Clear queue window", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
				{
					// Clearing a MIDI queue first removes the MIDI hotkey from each item it
					// activates, through the library for normal items and through Pt for settings.
					if (Type == MIDI)
					{
						foreach (PresetButton B in MidiButtons.Values)
						{
							if (B.MiDi.Action == Midi.Actions.PresetActivate)
							{
								if (B.MiDi.Preset.Type != SETTING)
								{
									if (_MainWindow.Presets.Keys.Contains(B.MiDi.Preset.Id)) _MainWindow.Presets[B.MiDi.Preset.Id].SetMidiHotKey("");
								}
								else
								{
									B.MiDi.Preset.Pt?.SetMidiHotKey("");
								}
							}
						}
						MidiButtons.Clear();
					}
					// Ids restart from 0 for the next items added.
					_MaxId = -1;
					Presets.Clear();
					OscSendAll();
					Active = false;
					if (IsFileExplorer) UpdateTitle(_MainWindow.GetNewQueueName());
					if (Type != MIDI) ChangeType(NONE);
					UpdatePresetQueue();
				}
				Topmost = btnTop.Background != null;
			}
			else if (Type == MIDI)
			{
				// An empty MIDI window releases its device and becomes a plain empty queue.
				MidiDevice = -1;
				ChangeType(NONE);
			}
			_MainWindow.SetupChanged = true;
		}

		private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// The layout depends on the window's actual width, so the rows are rebuilt whenever
			// visibility changes.
			UpdateUIPanel();
		}

		/// <summary>
		/// An empty window cannot be locked. With Ctrl held, the lock spreads to attached windows.
		/// </summary>
		private void btnLock_Click(object sender, RoutedEventArgs e)
		{
			if (Presets.Count == 0) return;
			Locked = !Locked;
			if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) RefreshMagAction(MagAction.LOCK);
		}

		public event EventHandler ResizeEnd;

		private DispatcherTimer _OnResizeEndTimer = null;
		private const int WM_EXITSIZEMOVE = 0x0232;
		private const int WM_SIZE = 0x0005;
		/// <summary>
		/// Debounces live resizing: each WM_SIZE restarts a 100 ms background timer (1,000,000
		/// ticks of 100 ns), so OnResizeEnd runs once after the size settles. The message is never
		/// marked handled.
		/// </summary>
		private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			// Window resized? restart the timer with every event while still sizing...
			if (msg == WM_SIZE)
			{
				if (_OnResizeEndTimer == null)
				{
					_OnResizeEndTimer = new DispatcherTimer(DispatcherPriority.Background);
					_OnResizeEndTimer.Tick += OnResizeEnd;
					_OnResizeEndTimer.Interval = new TimeSpan(1000000);
				}
				_OnResizeEndTimer.Stop(); // Prevents the timer from firing, restarts it with every event while still sizing
				_OnResizeEndTimer.Start();
			}
			return IntPtr.Zero;
		}

		/// <summary>
		/// Rows are rebuilt only when the column count changes, so resizes that keep the same
		/// number per row cause no relayout.
		/// </summary>
		private void OnResizeEnd(object sender, EventArgs e)
		{
			_OnResizeEndTimer.Stop();
			if (((int)Math.Max(this.ActualWidth, this.Width) - SCROLL_WIDTH) / 100 != OldColumns) { UpdateUIPanel(); }
		}

		private int OldColumns;

		#region Visual Tree Helpers
		/// <summary>
		/// Depth-first search of the visual tree for the first element of type T whose Name
		/// matches; returns null when none is found.
		/// </summary>
		private static T FindChild<T>(DependencyObject parent, string childName) where T : DependencyObject
		{
			// Confirm parent is valid. 
			if (parent == null) return null;
			T foundChild = null;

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
					// If the child's name is set for search
					FrameworkElement frameworkElement = child as FrameworkElement;
					if (frameworkElement != null && frameworkElement.Name == childName)
					{
						// if the child's name is of the request name
						foundChild = (T)child;
						break;
					}

					// recursively drill down the tree
					foundChild = FindChild<T>(child, childName);

					// If the child is found, break so we do not overwrite the found child. 
					if (foundChild != null) break;
				}
			}

			return foundChild;
		}
		#endregion

		#region Title Mag
		/// <summary>
		/// Any state change closes the title editor. A maximize requested by the system is undone
		/// and replaced by the custom working-area maximize.
		/// </summary>
		private void Window_StateChanged(object sender, EventArgs e)
		{
			FloatEditor?.Close();
			if (WindowState == WindowState.Maximized)
			{
				WindowState = WindowState.Normal;
				if (!_isMaximized) btnMax_Click(sender, null);
			}
		}

		private void Window_LocationChanged(object sender, EventArgs e)
		{
			// Only the active window starts a move pass, so windows repositioned by the chain do
			// not start passes of their own.
			if (!IsActive) return;
			RefreshMagAction(MagAction.MOVE);
			_MainWindow.SetupChanged = true;
		}

		private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			RefreshMagAction(MagAction.SIZE, e);

			// Below 550 pixels the Deck and Beats captions are hidden to make room in the header;
			// at exactly 550 the current state is kept.
			if (e.NewSize.Width < 550 && tbDeck.Visibility == Visibility.Visible)
			{
				tbDeck.Visibility = Visibility.Collapsed;
				tbBeat.Visibility = Visibility.Collapsed;
			}
			else if (e.NewSize.Width > 550 && tbDeck.Visibility == Visibility.Collapsed)
			{
				tbDeck.Visibility = Visibility.Visible;
				tbBeat.Visibility = Visibility.Visible;
			}

			_MainWindow.SetupChanged = true;
		}

		/// <summary>
		/// Wired to MouseLeftButtonDown. A click anywhere closes the title editor, brings attached
		/// windows forward and shows the OSC address for playable queues; a double-click toggles
		/// the queue.
		/// </summary>
		private void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			FloatEditor?.Close();
			RefreshMagAction(MagAction.ACTIVATE);
			Activate();
			if (_MainWindow.OscPathVisible)
			{
				if (Type == PRESET || Type == SPRITE || Type == SETTING)
					_MainWindow.ShowOscPath("/Queue/" + _OscTitle, "0=Inactive 1=Active, Integer");
			}
			if (e.LeftButton == MouseButtonState.Pressed && e.ClickCount == 2) ContentControl_MouseDoubleClick(sender, e);
		}

		/// <summary>
		/// Dragging the header of a maximized window first restores its saved size while keeping
		/// the current top. Otherwise the window is dragged, unless the title is being edited.
		/// </summary>
		private void SP1_MouseMove(object sender, MouseEventArgs e)
		{
			if (e.MouseDevice.LeftButton == MouseButtonState.Pressed)
			{
				if (_isMaximized)
				{
					_restoreBounds = new Rect(_restoreBounds.Left, Top, _restoreBounds.Width, _restoreBounds.Height);
					btnMax_Click(sender, null);
				}
				else if (FloatEditor == null) DragMove();
			}
		}

		private void slBeatOffset_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			BeatOffset = e.NewValue;
		}

		private void SP1_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Right-click on the header opens an inline editor over the title. The trash and
			// folder windows keep their generated titles.
			if (Type == TRASH || IsFileExplorer || FloatEditor != null) return;
			FloatEditor = new FloatingEditor(tbTitle, tbTitle.Text, FloatingEditor.FormatType.Text, 60);
			FloatEditor.ProcessCompleted += new EventHandler(EditPlaylistLabelClosing);
			e.Handled = true;
		}

		private void EditPlaylistLabelClosing(object sender, EventArgs e)
		{
			if (FloatEditor == null) return;
			try
			{
				UpdateTitle(FloatEditor.Text);
				// Removing the handler with a new delegate instance works because delegates
				// compare equal by target and method.
				FloatEditor.ProcessCompleted -= new EventHandler(EditPlaylistLabelClosing);
				FloatEditor = null;
			}
			catch { return; }
			_MainWindow.SetupChanged = true;
		}

		private void slBeatOffset_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Only shows the OSC address for the offset; the value itself is applied through
			// ValueChanged.
			if (_MainWindow.OscPathVisible) _MainWindow.ShowOscPath("/Queue/" + _OscTitle + "/sBof", "Beat Offset, 0-1 Float");
		}

		private void btnMagnet_Click(object sender, RoutedEventArgs e)
		{
			Magnetic = !_Magnetic;
		}
		#endregion
	}
}
