/*
 * Builds and drives one tile of the controller in code, switching its look and behavior on the
 * integer Type (splitter, preset, image sprite, Spout or NDI sprite, text, MIDI mapping, setting).
 * Mouse up, Ctrl+wheel, hover and drag-and-drop turn into calls on MainWindow, values under the
 * per-deck keys in the current user's registry, and OSC messages. Copies made for favorite windows
 * and thumbnails hang off a root tile through PresetParent and PresetChild: color, availability,
 * names, previews and trashing flow down to the copies, while activation and NDI receiver work go
 * up to the root. Hovering starts a live preview whose D3DImage is pointed again at the main
 * window's shared surface on each CompositionTarget.Rendering tick, and the same tick animates the
 * dashed active border. NDI sprites run a low-bandwidth preview receiver thread and a
 * high-bandwidth full one that copy frames into shared textures, and the fields they share with
 * the UI thread are read and written under recvVarExch.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Policy;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;

namespace MilkDropUI
{
	/// <summary>
	/// Interaction logic for PresetButton.xaml
	/// </summary>
	public partial class PresetButton : UserControl
	{
		/// <summary>
		/// Tile kind codes that Type is compared against throughout the class. FavWindow.Type is
		/// also compared with TRASH and MIDI, and MainWindow.Presets entries with SPOUTSPRITE and
		/// NDISPRITE, so these values must match the codes stored on those objects.
		/// </summary>
		private const int SPLITTER			= 0;
		private const int PRESET			= 1;
		private const int SPRITE			= 2;
		private const int TEXT				= 3;
		private const int MIDI				= 4;
		private const int SETTING			= 5;
		private const int TRASH				= 7;
		private const int SPOUTSPRITE		= 12;
		private const int NDISPRITE			= 22;
		/// <summary>
		/// Tile types by what the setup file writer tells apart: MD2 tiles (image sprites) carry an
		/// overlay default, slideshow tiles (captured settings) and trash entries carry no comments.
		/// </summary>
		public static class PresetType
		{
			public const int MD2 = SPRITE, SLIDESHOW = SETTING, TRASH = PresetButton.TRASH;
		}
		/// <summary>
		/// Each constructor sets this before Init runs, because Init picks the child elements and
		/// the wheel handler from it. Assigning Type later does not rebuild the tile.
		/// </summary>
		public	int Type					= PRESET;
		private int _Effects				= 0;
		/// <summary>
		/// MIDI tiles store the value as is and show it as a 'V:' count. Other tiles wrap it into
		/// 0–99 through (value + 100) % 100: a wheel step of -1 from 0 gives 99 ('FX: 99'), and +1
		/// from 99 gives 0, which clears the label. The wrap holds for inputs from -100 upward.
		/// </summary>
		public int Effects
		{
			get => _Effects;
			set
			{
				if (Type == MIDI) 
				{
					_Effects = value;
					lbCount.Text = "V:" + _Effects;
					// When the mapped tile in MainWindow.Presets is a Spout or NDI sprite, the
					// MIDI thumbnail frame gets the matching icon. The Fill == null test means the
					// icon is chosen once per mapping.
					if (MiDi.Preset.Id >= 0 && rtRect.Fill == null && _MainWindow.Presets.ContainsKey(MiDi.Preset.Id))
					{ 
						if (_MainWindow.Presets[MiDi.Preset.Id].Type == SPOUTSPRITE)
						{
							string uri = "pack://application:,,,/NestDrop;component/image/Spout.png";
							rtRect.Fill = new ImageBrush() { ImageSource = new ImageSourceConverter().ConvertFromString(uri) as ImageSource };
						}
						else if (_MainWindow.Presets[MiDi.Preset.Id].Type == NDISPRITE)
						{
							string uri = "pack://application:,,,/NestDrop;component/image/Ndi.png";
							rtRect.Fill = new ImageBrush() { ImageSource = new ImageSourceConverter().ConvertFromString(uri) as ImageSource };
						}
					}
				}
				else
				{ 
					_Effects = (value + 100) % 100;
					if (_Effects > 0)
						lbCount.Text = "FX: " + _Effects.ToString("D2"); 
					else
						lbCount.Text = "";
					lbCountShadow.Text = lbCount.Text;
					lbCount.Visibility = System.Windows.Visibility.Visible;
					lbCountShadow.Visibility = System.Windows.Visibility.Visible;
					// In this path the two labels are added as a pair, so testing lbCount alone
					// keeps either of them from being added twice.
					if (!grid.Children.Contains(lbCount))
					{
						grid.Children.Add(lbCount);
						grid.Children.Add(lbCountShadow);
					}
				}
			}
		}
		private double _AnimSpeed		= 1.0;
		/// <summary>
		/// The speed is clamped to 0–2 and shown as a percentage: 1.25 shows 'Sp: 125%', and
		/// exactly 1 clears the label. Effects, the setting time and the play count also write to
		/// lbCount, so whichever setter ran last owns the text.
		/// </summary>
		public double AnimSpeed
		{
			get => _AnimSpeed;
			set
			{
				_AnimSpeed = value;
				if (_AnimSpeed > 2)
					_AnimSpeed = 2;
				else if (_AnimSpeed < 0)
					_AnimSpeed = 0;
				if (_AnimSpeed != 1)
					lbCount.Text = "Sp: " + Math.Round(_AnimSpeed * 100) + "%";
				else
					lbCount.Text = "";
				lbCountShadow.Text = lbCount.Text;
				lbCount.Visibility = System.Windows.Visibility.Visible;
				lbCountShadow.Visibility = System.Windows.Visibility.Visible;
				if (!grid.Children.Contains(lbCount))
				{
					grid.Children.Add(lbCount);
					grid.Children.Add(lbCountShadow);
				}
			}
		}
		public	string	FileNamePath		= "";
		/// <summary>
		/// Setting the name also overwrites FileNamePath and the tooltip with the same text. For
		/// that reason Init, the splitter constructor and ChangeFileName assign FileNamePath after
		/// PresetName.
		/// </summary>
		public	string	PresetName
		{
			set
			{
				tbName.Text = value;
				tbNameShadow.Text = value;
				FileNamePath = value;
				this.ToolTip = value;
				if (Type == MIDI)
					ShowName(true);
			}
			get => tbName.Text;
		}
		public	int		Id						{ get; set; }
		public	List<PresetButton> PresetChild	= new List<PresetButton>();
		public	PresetButton PresetParent		= null;
		public	int		PlayCount				= 0;
		/// <summary>
		/// Sprite placement default: -1 means none, so the hover position decides between overlay
		/// and nested; 0 means nested and 1 means overlay.
		/// </summary>
		public	int		_DefaultOverlay			= -1;
		/// <summary>
		/// A favorite window's DefaultSpriteOverlay wins unless it is -1. Otherwise the tile's own
		/// value is used, and there -1 also reads as true, because only 0 counts as false.
		/// </summary>
		public	bool	DefaultOverlay
		{
			get 
			{
				if (FavWindow != null)
				{
					if (FavWindow.DefaultSpriteOverlay == -1)
						return _DefaultOverlay != 0;
					return FavWindow.DefaultSpriteOverlay == 1;
				}
				return _DefaultOverlay != 0;
			}
			set
			{
				_DefaultOverlay = value ? 1 : 0;
				ShowDefaultSpriteMode();
			}
		}

		/// <summary>
		/// Shows the fixed Overlay or Nested label when a default applies. A tile outside any
		/// favorite window has its own default reset to -1 and both labels hidden, so OnMouseMove
		/// and MouseLeave drive the labels from the pointer and the instance counts instead.
		/// </summary>
		public	void ShowDefaultSpriteMode()
		{
			if (rtBot != null && rtTop != null)
			{
				int Def = _DefaultOverlay;
				if (FavWindow != null)
				{
					if (FavWindow.DefaultSpriteOverlay >= 0)
						Def = FavWindow.DefaultSpriteOverlay;
					else 
						Def = _DefaultOverlay != 0 ? 1 : 0;
				}
				else
				{ 
					_DefaultOverlay = -1;
					Def = -1;
				}

				if (Def == 1)
				{
					rtBot.Visibility = System.Windows.Visibility.Hidden;
					rtTop.Visibility = System.Windows.Visibility.Visible;
				}
				else if (Def == 0)
				{ 
					rtBot.Visibility = System.Windows.Visibility.Visible;
					rtTop.Visibility = System.Windows.Visibility.Hidden;
				}
				else
				{
					rtBot.Visibility = System.Windows.Visibility.Hidden;
					rtTop.Visibility = System.Windows.Visibility.Hidden;
				}
			}
		}
		public	string Comments					
		{	set { SetComments(value); }
			get { return GetComments(); }
		}
		/// <summary>
		/// These arrays are indexed by deck number 0–4. Index 0 is the Deck0 registry slot used by
		/// hover previews and by Shift+Alt clicks, and SetActive sums decks 1–4 for its labels.
		/// </summary>
		public	bool[] Active					= new bool[5];
		public	int[] SpriteInstancesOverlay	= new int[5];
		public	int[] SpriteInstancesNested		= new int[5];
		/// <summary>
		/// A splitter path holds two folders joined by ' / ' (see the splitter constructor), and
		/// splitting on '/' keeps the first one: 'C:\P\A\X\ / C:\P\A\Y\' gives 'C:\P\A\X'.
		/// </summary>
		public string GetDirectoryPath()
		{
			if (Type == 0)
				return Path.GetDirectoryName(FileNamePath.Split('/')[0]);
			return Path.GetDirectoryName(FileNamePath);
		}
		private bool _Trashed				= false;
		/// <summary>
		/// A trashed tile stays visible only inside the trash window and is hidden elsewhere. The
		/// flag is pushed to every child copy, and outside the trash window the favorite window is
		/// asked to update its preset queue.
		/// </summary>
		public	bool IsTrashed
		{
			get => _Trashed;
			set
			{
				_Trashed = value;
				Visibility = (value) ? (FavWindow?.Type == TRASH ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden) : System.Windows.Visibility.Visible;
				foreach (PresetButton pt in PresetChild)
					pt.IsTrashed = value;
				if (FavWindow != null && FavWindow.Type != TRASH)
					FavWindow.UpdatePresetQueue();

				// Trashing hides both sprite labels. Un-trashing leaves them hidden until the next
				// hover or SetActive shows them again.
				if (rtBot != null && rtTop != null)
				{
					if (_Trashed)
					{
						rtBot.Visibility = System.Windows.Visibility.Hidden;
						rtTop.Visibility = System.Windows.Visibility.Hidden;
					}
				}
			}
		}
		/// <summary>
		/// Valid only while grid.Background is an ImageBrush. ShowPreview(false) sets a black
		/// SolidColorBrush and MIDI tiles set null, and the cast does not succeed on either.
		/// </summary>
		public	ImageSource image { get { return ((System.Windows.Media.ImageBrush)grid.Background).ImageSource; } }
		public	Brush Preview { get { return grid.Background; } }
		public MainWindow _MainWindow					= null;
		public	FavoriteWin FavWindow					= null;
		private	Color _FavoriteColor					= Color.FromRgb(0, 0, 0);
		private string _Hotkey							= "";
		private string _MidiHotkey						= "";
		/// <summary>
		/// Holds one brush per deck the tile is active on, in activation order. The render tick
		/// cycles rtRect.Stroke through them, and SetActive picks the dash pattern from their
		/// count. StopLivePreview keeps the render subscription while the list is not empty.
		/// </summary>
		private List<SolidColorBrush> DeckActive		= new List<SolidColorBrush>();
		/// <summary>
		/// Sprites attached to a preset by drop quadrant, in slots 0–3. SetActive starts or removes
		/// each non-null slot together with its preset.
		/// </summary>
		public	PresetButton[] Sprites					= new PresetButton[5] {null,null,null,null,null };
		/// <summary>
		/// Setting captures, indexed by their SettingCapture.Types value minus one; see
		/// AddSettingCapture.
		/// </summary>
		public	SettingCapture[] SetCaps				= new SettingCapture[5] {null,null,null,null,null };
		/// <summary>
		/// Live preview zoom: PreviewZoom eases toward PreviewZoomSize by PreviewZoomSpeed each
		/// frame, and StartLivePreview reloads both values from the main window.
		/// </summary>
		private double PreviewZoom						= 1.0;
		private double PreviewZoomSize					= 2;
		private double PreviewZoomSpeed					= 0.17;
		public	bool AnimationActive					= false;
		/// <summary>
		/// Accumulated dash offset of the active border, driven by frame time. For text tiles it
		/// also times how long the text stays active.
		/// </summary>
		private double ActiveStrokAngle					= 0.0;
		/// <summary>
		/// Start and length of a setting tile's transition. The render tick uses them to shrink the
		/// border and to end the animation.
		/// </summary>
		private TimeSpan _Duration;
		private DateTime _Start;
		public Midi.stAction MiDi						= new Midi.stAction();
		/// <summary>
		/// Set when Ctrl+wheel changed the effect or the speed. MouseLeave sends one OSC update and
		/// clears the flag, so a burst of wheel steps produces a single message.
		/// </summary>
		private bool _ScrollChanged						= false;
		public	bool IsMidiThumb						= false;
		private Grid grid;
		/// <summary>
		/// Thumbnail copy of the mapped tile shown inside a MIDI tile. SetMidiPreview replaces it
		/// and Cleanup removes it.
		/// </summary>
		private PresetButton _MIDIPreview;
		/// <summary>
		/// NDI source for this tile; StartPrevNDI and StartFullNDI both pass it to their receivers.
		/// </summary>
		public	NewTek.NDIlib.source_t _src;
		/// <summary>
		/// MyInitializeComponent must run first, because Init writes to the grid and text blocks it
		/// creates. _MainWindow is set only after Init, so nothing in Init may use it.
		/// </summary>
		public PresetButton(string fileName, int PresetId, int ButtonType, MainWindow mainWindow)
		{
			MyInitializeComponent();
			Type = ButtonType;
			Init(fileName, PresetId);
			_MainWindow = mainWindow;
		}
		public PresetButton(string fileName, int PresetId, NewTek.NDIlib.source_t src, MainWindow mainWindow)
		{
			MyInitializeComponent();
			Type = NDISPRITE;
			_src = src;
			Init(fileName, PresetId);
			_MainWindow = mainWindow;
		}
		/// <summary>
		/// Builds a category separator. Example: with fileName 'C:\P\A\B\', PrevCat 'X' and NextCat
		/// 'Y', trimming and cutting at the last separator gives 'C:\P\A\'. The name then becomes
		/// 'X / Y' and FileNamePath ends as 'C:\P\A\X\ / C:\P\A\Y\'. With PrevCat null, the first
		/// part is the parent folder itself.
		/// </summary>
		public	PresetButton(string fileName, string PrevCat, string NextCat)
		{
			MyInitializeComponent();
			Type			= SPLITTER;
			string uri		= @"pack://application:,,,/NestDrop;component/image/Split.png";
			grid.Background = new ImageBrush() { ImageSource = new ImageSourceConverter().ConvertFromString(uri) as ImageSource };
			PreviewShowed	= true;
			int LastSep		= fileName.TrimEnd(Path.DirectorySeparatorChar).LastIndexOf(Path.DirectorySeparatorChar);
			fileName = fileName.Substring(0, LastSep) + Path.DirectorySeparatorChar;
			if (PrevCat != null)
			{ 
				// PresetName is assigned before FileNamePath because its setter overwrites
				// FileNamePath.
				PresetName = PrevCat + " / " + NextCat;
				FileNamePath = fileName + PrevCat + Path.DirectorySeparatorChar;
			}
			else
			{ 
				PresetName = NextCat;
				FileNamePath = fileName;
			}
			FileNamePath = FileNamePath + " / " + fileName + NextCat + Path.DirectorySeparatorChar;
			if (!grid.Children.Contains(tbName))
				grid.Children.Add(tbName);
			// The name block shows only the next category, right aligned, and lbHotKey is reused
			// as the label of the previous category.
			tbName.Text					= NextCat;
			tbName.TextAlignment		= System.Windows.TextAlignment.Right;
			tbName.FontSize				= lbHotKey.FontSize;
			tbName.Visibility			= System.Windows.Visibility.Visible;
			lbHotKey.Text				= PrevCat;
			lbHotKey.Visibility			= System.Windows.Visibility.Visible;
			if (!grid.Children.Contains(lbHotKey))
				grid.Children.Add(lbHotKey);
		}
		/// <summary>
		/// Copy constructor, used for favorite windows, MIDI thumbnails and sprite slots. Copies
		/// other than text and setting tiles join the child list of the root tile. A copy of a copy
		/// links to the same root, so the tree is one level deep.
		/// </summary>
		public PresetButton(PresetButton c, FavoriteWin FavWin = null)
		{
			MyInitializeComponent();
			Type						= c.Type;
			_src						= c._src;
			FavWindow					= FavWin;
			if (Type != TEXT && Type != SETTING)
			{
				if (c.PresetParent == null)
					PresetParent = c;
				else
					PresetParent = c.PresetParent;
				PresetParent.AddChild(this);
			}
			// Init takes the name, path and Id from the source, so the copy reports the same Id in
			// registry values and OSC addresses.
			Init(c.FileNamePath, c.Id);

			_DefaultOverlay				= c._DefaultOverlay;
			ShowDefaultSpriteMode();

			if (Type == SPRITE || Type == SPOUTSPRITE || Type == NDISPRITE || Type == TEXT)
				Effects = c.Effects;
			if (Type == SETTING)
			{
				for (int i = 0; i < 4; i++)
					if (c.SetCaps[i] != null)
						AddSettingCapture(c.SetCaps[i]);
			}
			// AddChild has already run, so this call is forwarded to the root (Sender is null) and
			// comes back down to this copy with the root as Sender. Text and setting copies have
			// no parent and apply the color directly.
			SetFavorite(c.GetFavorite(), null);
			_MainWindow					= c._MainWindow;

			// The preview brush is shared rather than reloaded. ShowPreview freezes backgrounds,
			// which lets one brush be used by several tiles.
			if (c.PreviewShowed)
				grid.Background			= c.Preview;
			PreviewShowed				= c.PreviewShowed;
			HavePreview					= c.HavePreview;
			ShowName(c.IsNameShowed());
			_Avail						= c.GetAvailable();
		}
		~PresetButton()
		{
		}
		/// <summary>
		/// Unmaps a MIDI tile. It removes the thumbnail, clears the MIDI hotkey on the mapped tile
		/// and on the favorite window whose title matches the name, then blanks the name and the
		/// action. ManualDrop calls it before storing a new mapping. For every tile type it also
		/// clears the sprite slot references.
		/// </summary>
		public	void Cleanup()
		{
			if (Type == MIDI)
			{ 
				if (grid.Children.Contains(_MIDIPreview))
					grid.Children.Remove(_MIDIPreview);

				if (_MainWindow != null)
				{ 
					MiDi.Preset.Pt?.SetMidiHotKey("");
					MiDi.Preset.Pt = null;
					if (MiDi.Action == Midi.Actions.FavWinActivate)
					{ 
						foreach (FavoriteWin fw in _MainWindow.FavoriteWinList)
						{
							if (fw.title == PresetName)
							{
								fw.MidiHotKey = "";
								break;
							}
						}
					}
				}
				PresetName = "";
				MiDi.Action = Midi.Actions.None;
			}
			for (int i = 0; i < Sprites.Length; i++)
				Sprites[i] = null;
		}

		#region MyObjectInit
		/// <summary>
		/// Builds the visual tree in code: a 100×100 grid set as Content, plus text blocks and a
		/// dashed rectangle. Most of these stay out of the grid until a feature needs them, which
		/// is why Adds elsewhere are guarded by Contains checks. Mouse and drag handlers are
		/// attached to the UserControl itself, and the grid stays disabled. Z-indexes keep each
		/// shadow (1) under its text (2), with comments at 3 and the live preview image at 10.
		/// lbCount runs right to left so its text sits at the right edge.
		/// </summary>
		private void MyInitializeComponent()
		{
			Width							= 100;
			Height							= 100;
			MouseUp							+= PresetObject_MouseUp;
			PreviewMouseDown				+= PresetObject_PreviewMouseDown;
			AllowDrop						= true;
			DragEnter						+= PresetObject_DragEnter;
			Drop							+= PresetObject_Drop;
			MouseEnter						+= PresetObject_MouseEnter;
			MouseLeave						+= PresetObject_MouseLeave;
			IsHitTestVisible				= true;
			SizeChanged						+= PresetObject_SizeChanged;
			grid							= new Grid
											{
												Width		= 100,
												Height		= 100,
												AllowDrop	= false,
												IsHitTestVisible = true,
												IsEnabled	= false,
												Background	= new SolidColorBrush(Color.FromRgb(0, 0, 0)),
												Visibility	= System.Windows.Visibility.Visible,
											};
			Content							= grid;
			ToolTipService.SetInitialShowDelay(this, 3000);
			ToolTipService.SetBetweenShowDelay(this, 100);
			ToolTipService.SetHasDropShadow(this, false);
			lbHotKey						= new TextBlock
											{
												Foreground = new SolidColorBrush(Colors.White),
												VerticalAlignment = System.Windows.VerticalAlignment.Top,
												Margin = new Thickness(3, 4, 3, 3),
												Padding = new Thickness(4, 0, 0, 0),
												FontSize = 11,
												FontWeight				= FontWeights.Bold,
												Width					= 92,
												Height					= 15,
												AllowDrop				= true,
												IsEnabled				= false,
												IsHitTestVisible		= true,
												Background				= new SolidColorBrush(Colors.Black),
												Visibility				= System.Windows.Visibility.Collapsed
											};
			Panel.SetZIndex(lbHotKey, 1);
			lbCount							= new TextBlock
											{
												Foreground				= lbHotKey.Foreground,
												VerticalAlignment		= System.Windows.VerticalAlignment.Top,
												Margin					= new Thickness(0, 0, 0, 0),
												Padding					= new Thickness(5, 2, 5, 5),
												Width					= 99,
												Height					= 23,
												AllowDrop				= false,
												IsHitTestVisible		= true,
												FlowDirection			= System.Windows.FlowDirection.RightToLeft,
												Visibility				= System.Windows.Visibility.Collapsed
											};
			Panel.SetZIndex(lbCount, 2);
			lbCountShadow					= new TextBlock
											{
												Foreground = new SolidColorBrush(Colors.Black),
												VerticalAlignment = System.Windows.VerticalAlignment.Top,
												Margin = new Thickness(1, 1, 0, 0),
												Padding = new Thickness(5, 2, 5, 5),
												Width = 100,
												Height = 23,
												AllowDrop = false,
												IsHitTestVisible = true,
												FlowDirection = System.Windows.FlowDirection.RightToLeft,
												Visibility				= System.Windows.Visibility.Collapsed
											};
			Panel.SetZIndex(lbCountShadow, 1);
			tbName							= new TextBlock
											{
												Foreground = new SolidColorBrush(Colors.White),
												VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
												Margin = new Thickness(1, 0, 0, 2),
												Padding = new Thickness(5, 25, 5, 5),
												Width = 100,
												FontSize = 10,
												FontWeight				= FontWeights.Bold,
												TextWrapping			= TextWrapping.NoWrap,
												AllowDrop				= true,
												IsHitTestVisible		= true,
												IsEnabled				= false,
												Visibility				= System.Windows.Visibility.Collapsed
											};
			Panel.SetZIndex(tbName, 2);
			ScrollViewer.SetVerticalScrollBarVisibility(tbName, System.Windows.Controls.ScrollBarVisibility.Disabled);
			tbNameShadow					= new TextBlock
											{
												Foreground			= lbCountShadow.Foreground,
												VerticalAlignment	= System.Windows.VerticalAlignment.Bottom,
												Margin				= new Thickness(0, 0, 0, 0),
												Padding				= new Thickness(5, 25, 5, 5),
												Width				= 100,
												FontSize			= 10,
												FontWeight			= FontWeights.Bold,
												TextWrapping		= TextWrapping.NoWrap,
												AllowDrop			= true,
												IsHitTestVisible	= false,
												IsEnabled			= false,
												Visibility			= System.Windows.Visibility.Collapsed
											};
			Panel.SetZIndex(tbNameShadow, 1);
			ScrollViewer.SetVerticalScrollBarVisibility(tbNameShadow, System.Windows.Controls.ScrollBarVisibility.Disabled);
			rtRect							= new Rectangle
											{
												StrokeThickness = 4,
												StrokeDashArray = new DoubleCollection() { 2.5 },
												Width = 100,
												Height = 100,
												Visibility = System.Windows.Visibility.Collapsed
											};
		}
		/// <summary>
		/// Common setup once Type is known. The name is the file name without its extension, cut at
		/// the first '===': 'Tunnel===v2.milk' gives 'Tunnel'. FileNamePath is set after PresetName
		/// because the name setter overwrites it.
		/// </summary>
		private void Init(string fileName, int PresetId)
		{
			Id									= PresetId;
			PresetName							= Path.GetFileNameWithoutExtension(fileName).Split(new string[] { "===" }, StringSplitOptions.None)[0];
			FileNamePath						= fileName;

			switch (Type)
			{ 
				case PRESET:
				{
					// Preset, sprite, Spout, NDI and text tiles subscribe to the wheel handler;
					// MIDI and setting tiles do not.
					PreviewMouseWheel += Main_PreviewMouseWheel;
					break;
				}
				case SPRITE:
				{
					// Image sprites get the two half-height Overlay and Nested labels, hidden
					// until hover or activation shows them.
					rtTop = new TextBlock { Width = 100, Height = 50, Text = sTop, FontSize = 14, TextAlignment = System.Windows.TextAlignment.Center, Foreground = new SolidColorBrush(Colors.Yellow), Padding = new Thickness(0, 14, 0, 0), Background = new SolidColorBrush(Color.FromArgb(180, 150, 150, 150)), VerticalAlignment = System.Windows.VerticalAlignment.Top, Visibility = System.Windows.Visibility.Hidden };
					grid.Children.Add(rtTop);
					rtBot = new TextBlock { Width = 100, Height = 50, Text = sBot, FontSize = 14, TextAlignment = System.Windows.TextAlignment.Center, Foreground = new SolidColorBrush(Colors.Yellow), Padding = new Thickness(0, 13, 0, 0), Background = new SolidColorBrush(Color.FromArgb(180, 150, 150, 150)), VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Visibility = System.Windows.Visibility.Hidden };
					grid.Children.Add(rtBot);
					PreviewMouseWheel += Main_PreviewMouseWheel;
					break;
				}
				case SPOUTSPRITE:
				{
					tbName.TextTrimming				= System.Windows.TextTrimming.CharacterEllipsis;
					tbName.TextWrapping				= TextWrapping.WrapWithOverflow;
					tbNameShadow.TextTrimming		= System.Windows.TextTrimming.CharacterEllipsis;
					tbNameShadow.TextWrapping		= TextWrapping.WrapWithOverflow;
					if (!grid.Children.Contains(tbName))
						grid.Children.Add(tbName);
					if (!grid.Children.Contains(tbNameShadow))
						grid.Children.Add(tbNameShadow);
					tbName.Visibility				= System.Windows.Visibility.Visible;
					tbNameShadow.Visibility			= System.Windows.Visibility.Visible;
					// Spout and NDI tiles start with the not-available image and a visible name,
					// and SetAvailable swaps the image when the source appears. PreviewShowed
					// marks the image as already present.
					try
					{
						string uri					= @"pack://application:,,,/NestDrop;component/image/SpoutNotAvail.png";
						grid.Background				= new ImageBrush() { ImageSource = new ImageSourceConverter().ConvertFromString(uri) as ImageSource };
					}
					catch { }
					PreviewShowed					= true;
					rtTop							= new TextBlock { Width = 100, Height = 50, Text = sTop, FontSize = 14, TextAlignment = System.Windows.TextAlignment.Center, Foreground = new SolidColorBrush(Colors.Yellow), Padding = new Thickness(0, 14, 0, 0), Background = new SolidColorBrush(Color.FromArgb(180, 150, 150, 150)), VerticalAlignment = System.Windows.VerticalAlignment.Top, Visibility = System.Windows.Visibility.Hidden };
					grid.Children.Add(rtTop);
					rtBot							= new TextBlock { Width = 100, Height = 50, Text = sBot, FontSize = 14, TextAlignment = System.Windows.TextAlignment.Center, Foreground = new SolidColorBrush(Colors.Yellow), Padding = new Thickness(0, 13, 0, 0), Background = new SolidColorBrush(Color.FromArgb(180, 150, 150, 150)), VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Visibility = System.Windows.Visibility.Hidden };
					grid.Children.Add(rtBot);
					PreviewMouseWheel += Main_PreviewMouseWheel;
					break;
				}
				case NDISPRITE:
				{
					tbName.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
					tbName.TextWrapping = TextWrapping.WrapWithOverflow;
					tbNameShadow.TextTrimming = System.Windows.TextTrimming.CharacterEllipsis;
					tbNameShadow.TextWrapping = TextWrapping.WrapWithOverflow;
					if (!grid.Children.Contains(tbName))
						grid.Children.Add(tbName);
					if (!grid.Children.Contains(tbNameShadow))
						grid.Children.Add(tbNameShadow);
					tbName.Visibility = System.Windows.Visibility.Visible;
					tbNameShadow.Visibility = System.Windows.Visibility.Visible;
					try
					{
						string uri = @"pack://application:,,,/NestDrop;component/image/NdiNotAvail.png";
						grid.Background = new ImageBrush() { ImageSource = new ImageSourceConverter().ConvertFromString(uri) as ImageSource };
					}
					catch { }
					PreviewShowed = true;
					rtTop = new TextBlock { Width = 100, Height = 50, Text = sTop, FontSize = 14, TextAlignment = System.Windows.TextAlignment.Center, Foreground = new SolidColorBrush(Colors.Yellow), Padding = new Thickness(0, 14, 0, 0), Background = new SolidColorBrush(Color.FromArgb(180, 150, 150, 150)), VerticalAlignment = System.Windows.VerticalAlignment.Top, Visibility = System.Windows.Visibility.Hidden };
					grid.Children.Add(rtTop);
					rtBot = new TextBlock { Width = 100, Height = 50, Text = sBot, FontSize = 14, TextAlignment = System.Windows.TextAlignment.Center, Foreground = new SolidColorBrush(Colors.Yellow), Padding = new Thickness(0, 13, 0, 0), Background = new SolidColorBrush(Color.FromArgb(180, 150, 150, 150)), VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Visibility = System.Windows.Visibility.Hidden };
					grid.Children.Add(rtBot);
					PreviewMouseWheel += Main_PreviewMouseWheel;
					break;
				}   
				case TEXT:
				{
					tbName.TextTrimming			= System.Windows.TextTrimming.CharacterEllipsis;
					tbName.TextWrapping			= TextWrapping.WrapWithOverflow;
					if (!grid.Children.Contains(tbName))
						grid.Children.Add(tbName);
					tbName.Visibility			= System.Windows.Visibility.Visible;
					tbNameShadow.Visibility		= System.Windows.Visibility.Collapsed;
					// A text tile shows its text as the name inside a thin white frame, and
					// PreviewShowed keeps preview loading away from it.
					var r						= new Rectangle
					{
						StrokeThickness = 2,
						Width = 100,
						Height = 100,
						Stroke = new SolidColorBrush(Colors.White)
					};
					grid.Children.Add(r);
					PreviewMouseWheel += Main_PreviewMouseWheel;
					PreviewShowed				= true;
					break;
				}
				case MIDI:
				{
					// Labels the MIDI source from the Id. Above 65536 the prefix is 'C:', below it
					// 'N:', followed by bits 8–15 and the low four bits. So 0x13C05 gives 'C:60
					// ch5' and 0x03C05 gives 'N:60 ch5'; exactly 65536 is labeled 'Clock'.
					if (Id != Constants.CLOCK)
						SetHotKey((Id > 65536 ? "C:":"N:") + ((Id & 0x0FF00) >> 8) + " ch" + (Id & 0x0F), null);
					else
						SetHotKey("Clock", null);
					tbName.TextTrimming				= System.Windows.TextTrimming.CharacterEllipsis;
					tbName.TextWrapping				= TextWrapping.WrapWithOverflow;
					if (!grid.Children.Contains(tbName))
						grid.Children.Add(tbName);
					tbName.Visibility				= System.Windows.Visibility.Visible;
					tbNameShadow.TextTrimming		= tbName.TextTrimming;
					tbNameShadow.TextWrapping		= tbName.TextWrapping;
					if (!grid.Children.Contains(tbNameShadow))
						grid.Children.Add(tbNameShadow);
					tbNameShadow.Visibility			= System.Windows.Visibility.Visible;
					lbCount.Visibility				= System.Windows.Visibility.Visible;
					if (!grid.Children.Contains(lbCount))
						grid.Children.Add(lbCount);
					var r							= new Rectangle
					{
						StrokeThickness = 2,
						Width = 100,
						Height = 100,
						Stroke = new SolidColorBrush(Colors.White)
					};
					if (!grid.Children.Contains(r))
						grid.Children.Add(r);
					// rtRect becomes the borderless thumbnail area, 26 smaller than the tile
					// (74×74 at the default size). SetMidiPreview sizes the thumbnail from it, and
					// the Effects setter fills it with a Spout or NDI icon.
					rtRect.StrokeThickness			= 0;
					rtRect.Width						= rtRect.Width - 26;
					rtRect.Height						= rtRect.Height - 26;
					rtRect.Stroke						= null;
					rtRect.StrokeDashArray			= null;
					rtRect.Visibility				= System.Windows.Visibility.Visible;
					if (!grid.Children.Contains(rtRect))
						grid.Children.Add(rtRect);
					// The UserControl background turns black and the grid background becomes null,
					// so a MIDI tile has no ImageBrush for the image property.
					Background						= new SolidColorBrush(Colors.Black);
					grid.Background					= null;
					PreviewShowed					= true;
					break;
				}
				case SETTING:
				{
					// Setting tiles show a solid white frame. SettingActive switches it to the
					// deck color while a transition runs and back afterwards.
					rtRect.Visibility				= System.Windows.Visibility.Visible;
					rtRect.StrokeThickness			= 2;
					rtRect.StrokeDashArray			= null;
					rtRect.Stroke					= new SolidColorBrush(Colors.White);
					if (!grid.Children.Contains(rtRect))
						grid.Children.Add(rtRect);
					break;
				}
			}
		}
		#endregion

		#region MyButtonOnOff
		/// <summary>
		/// Stores the drag source and the press position, in both window and tile coordinates, on
		/// the main window, where any tile's OnMouseMove reads them. As a preview event it records
		/// the press before other handlers run.
		/// </summary>
		private void PresetObject_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			_MainWindow.ButtonDragSource		= this;
			_MainWindow.DragSourcePosG			= e.GetPosition(_MainWindow);
			_MainWindow.DragSourcePosL			= e.GetPosition(this);
		}
		private	Point _startPoint;
		/// <summary>
		/// Starts a drag once the left button moves more than twice the system drag distance from
		/// the press recorded by PreviewMouseDown, e.g. 8 pixels when the system value is 4. A zero
		/// press position or a null source means the press was not seen, so no drag starts. Without
		/// the button held, it only updates the hover labels.
		/// </summary>
		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (e.LeftButton == MouseButtonState.Pressed)
			{
				if (_MainWindow == null)
					return;
				if (!_MainWindow.InitDone)
					return;
				// Locked favorite windows refuse drags unless they are file explorers.
				if (FavWindow != null && FavWindow.Locked && !FavWindow.IsFileExplorer)
					return;
				_startPoint	= _MainWindow.DragSourcePosG;
				if ((_startPoint.X == 0 && _startPoint.Y == 0) || _MainWindow.ButtonDragSource == null)	// missed MouseDown
					return;
				Point currentPos = e.GetPosition(_MainWindow);
				Vector diff		= _startPoint - currentPos;
				if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance*2 || Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance*2)
				{
					_startPoint = _MainWindow.DragSourcePosL;
					var dragData						= new DataObject();
					List<PresetButton>	PresetsSelected = new List<PresetButton>();
					var DragSource								= _MainWindow.ButtonDragSource;
					if (DragSource.Type == SPLITTER)
					{
						// A splitter is cut by a slanted line. On a 100×100 tile it runs from y =
						// 59 at the left edge to about y = 35.7 at the right. Pressing below the
						// line selects the second path in FileNamePath, the next category;
						// pressing above it selects the first.
						var BelowLine						= !(_startPoint.Y < this.Height * (0.59 - 0.7/3 * _startPoint.X / this.Width));
						var CatFolder						= FileNamePath.Split(new string[] { " / " }, StringSplitOptions.None)[0];
						var CatPaths						= FileNamePath.Split(new string[] { " / " }, StringSplitOptions.None);
						if (BelowLine && CatPaths.Length > 1)
							CatFolder						= CatPaths[1];
						CatFolder							= CatFolder.TrimEnd('\\');
						List<PresetButton> Wrap = null;
						// Finds the wrap list that contains this splitter, then collects its
						// visible tiles whose folder equals the chosen path, so the whole category
						// is dragged.
						foreach (List<PresetButton> pt in _MainWindow.PresetWraps.Values)
						{ 
							if (pt.Contains(this))
							{ 
								Wrap = pt;
								break;
							}
						}
						foreach (PresetButton pt in Wrap)
						{ 
							if (pt.Visibility == System.Windows.Visibility.Visible && Path.GetDirectoryName(pt.FileNamePath) == CatFolder)
								PresetsSelected.Add(pt);
						}
					}
					else
					{
						PresetsSelected.Add(DragSource);
					}
					
					// The data format name follows the type of the first dragged tile, and drop
					// code such as PresetObject_Drop and ManualDrop looks it up by that name.
					// SpriteOverlay is true when the press was in the top half or came from a
					// splitter.
					if (PresetsSelected.Count > 0)
					{
						var SelType = PresetsSelected[0].Type;
						if (SelType == SPRITE || SelType == SPOUTSPRITE || Type == NDISPRITE)
						{
							dragData.SetData("Sprites", PresetsSelected);
							dragData.SetData("SpriteOverlay", (_startPoint.Y < this.Height / 2) || (DragSource.Type == SPLITTER));
						}
						else if (SelType == TEXT)
							dragData.SetData("Texts", PresetsSelected);
						else if (SelType == MIDI)
							dragData.SetData("Midis", PresetsSelected);
						else if (SelType == SETTING)
							dragData.SetData("Settings", PresetsSelected);
						else
							dragData.SetData("Presets", PresetsSelected);
						// DoDragDrop blocks until the drop ends. Afterwards the MIDI tile's name
						// text is restored, the shared drag state is cleared, and the leave
						// handler runs to stop any live preview and send pending OSC.
						DragDrop.DoDragDrop(this, dragData, DragDropEffects.Copy | DragDropEffects.Move);
						if (SelType == MIDI)
							DragSource.tbName.Text = DragSource.PresetName;
					}
					_MainWindow.ButtonDragSource = null;
					_MainWindow.DragSourcePosG = new Point(0, 0);

					PresetObject_MouseLeave(null, e);
				}
			}
			else	// Preview mode
			{
				if (Type == SPRITE || Type == SPOUTSPRITE || Type == NDISPRITE)
				{
					// Without a default placement, hovering over the top half shows the Overlay
					// label and the bottom half the Nested label, matching where a click would
					// place the sprite.
					if (_DefaultOverlay == -1 && rtBot != null && rtTop != null)
					{ 
						var Pos = e.GetPosition(this);
						if (Pos.Y < this.Height/2)
						{
							rtTop.Visibility = System.Windows.Visibility.Visible;
							rtBot.Visibility = System.Windows.Visibility.Hidden;
						}
						else
						{
							rtTop.Visibility = System.Windows.Visibility.Hidden;
							rtBot.Visibility = System.Windows.Visibility.Visible;
						}
					}
				}
			}
			// Moving the pointer more than half a tile height above the tile stops the live
			// preview.
			if (Type == PRESET || Type == SPOUTSPRITE || Type == NDISPRITE)
			{
				if (e.GetPosition(this).Y < -this.Height/2 && !_MainWindow.IsPreviewCapturing)	// does not stop when capturing to avoid changing the frame rate during capture
					StopLivePreview();
			}
		}
		/// <summary>
		/// Ctrl+wheel tunes the tile. Sprite and text tiles step Effects by one per event, whatever
		/// the wheel delta, and inside a favorite window the pointer half also sets the default
		/// placement. The main window is told the setup changed, and the new value is resent for
		/// every active deck 1–4.
		/// </summary>
		private void Main_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			if (Type == SPRITE || Type == SPOUTSPRITE || Type == NDISPRITE || Type == TEXT)
			{
				if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
				{
					if (AnimationActive)
						StopLivePreview();
					Effects						+= e.Delta / Math.Abs(e.Delta);
					if (FavWindow != null)
						DefaultOverlay			= e.GetPosition(this).Y < this.Height / 2;
					e.Handled					= true;
					if (_MainWindow != null)
					{ 
						_MainWindow.SetupChanged= true;
						_ScrollChanged			= true;

						if (Type != TEXT)
						{
							for (int i = 1; i <= 4; i++)
								if (Active[i])
									_MainWindow.SendExternalSpriteValue(i);
						}
					}
				}
			}
			if (Type == PRESET)
			{
				if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
				{
					StopLivePreview();
					// The speed step is delta / 5000, times 2.5 with Alt: one 120 notch gives
					// 0.024, or 0.06 with Alt. A step that would cross 1.0 lands on exactly 1,
					// e.g. 0.99 + 0.024 gives 1 instead of 1.014, so normal speed can be reached
					// exactly.
					double Spd = e.Delta * (Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt) ? 2.5 : 1.0) / 5000;
					if (_AnimSpeed < 1 && _AnimSpeed + Spd > 1 ||
						_AnimSpeed > 1 && _AnimSpeed + Spd < 1)
						AnimSpeed = 1;
					else
						AnimSpeed += Spd;
					e.Handled					= true;
					if (_MainWindow != null)
					{ 
						_MainWindow.SetupChanged= true;
						_ScrollChanged			= true;
						if (Type != TEXT)
						{ 
							for (int i = 1;i <= 4; i++)
								if (Active[i])
									_MainWindow.UpdateAnimSpeedExternalValue(AnimSpeed, i);
						}
					}
				}

			}
		}
		/// <summary>
		/// Registers a copy so that favorite color, availability, names, previews, renames,
		/// trashing and sprite deactivation reach it from the root.
		/// </summary>
		public void AddChild(PresetButton Preset)
		{
			PresetChild.Add(Preset);
		}
		private TimeSpan _lastRender =TimeSpan.Zero;
		/// <summary>
		/// RenderingTime can repeat within one frame, so duplicate calls are skipped. The gap since
		/// the last distinct time is passed on as the frame period.
		/// </summary>
		private void CompositionTarget_Rendering(object sender, EventArgs e)
		{
			RenderingEventArgs rr = e as RenderingEventArgs;
			if (_lastRender == rr.RenderingTime)
				return;
			RenderFrame(rr.RenderingTime - _lastRender);
			_lastRender = rr.RenderingTime;
		}
		/// <summary>
		/// Per-frame work. Non-setting tiles move the border dash offset by 0.0121 per millisecond
		/// of the period's Milliseconds part, with sprites moving the other way, so a 16 ms frame
		/// moves it about 0.19. Each time the integer part crosses a multiple of 3, roughly every
		/// 250 ms, the stroke moves to the next deck brush, so a tile active on several decks
		/// cycles colors.
		/// </summary>
		public	void RenderFrame(TimeSpan FramePeriod)
		{
			if (Type != SETTING)
			{
				double OldAngle = ActiveStrokAngle;
				ActiveStrokAngle -= FramePeriod.Milliseconds * ((Type == SPRITE || Type == SPOUTSPRITE || Type == NDISPRITE) ? -0.0121 : 0.0121);
				rtRect.StrokeDashOffset = ActiveStrokAngle;
				if (((int)ActiveStrokAngle % 3) == 0 && ((int)OldAngle % 3) != 0)
					if (DeckActive.Count > 1)
					{
						var i = DeckActive.IndexOf(rtRect.Stroke as SolidColorBrush) + 1;
						i %= DeckActive.Count;
						rtRect.Stroke = DeckActive[i];
					}
			}
			else
			{
				// Setting tiles show the remaining transition. The factor is elapsed time over
				// duration, capped at 1, and the dash becomes (1 - factor) * 24 drawn and factor *
				// 24 gap, so halfway gives 12 and 12. At factor 1, which a zero duration reaches
				// at once, SettingActive ends the animation.
				var Elapsed = DateTime.Now - _Start;
				var factor = 1.0;
				if (_Duration.TotalSeconds > 0)
					factor = Elapsed.TotalSeconds / _Duration.TotalSeconds;
				if (factor > 1)
					factor = 1;
				if (factor == 1)
					SettingActive(0, false, false);
				else
					rtRect.StrokeDashArray = new DoubleCollection() { (1 - factor) * 24, factor * 24 };
			}
			// While a live preview exists, the D3DImage is pointed at the main window's shared
			// surface every frame and marked fully dirty so WPF redraws it. The zoom eases toward
			// its target: with target 2 and speed 0.08 it goes 1, 1.08, 1.154 and so on, and stops
			// updating within 0.01 of the target. Speed 1 jumps straight there.
			if (_MainWindow != null && imgSpout != null)
			{ 
				if (Type == PRESET || Type == SPOUTSPRITE || Type == NDISPRITE)
				{
					if (_MainWindow.pSurface != IntPtr.Zero && d3dimg != null)
					{
						try
						{
							d3dimg.Lock();
							d3dimg.SetBackBuffer(D3DResourceType.IDirect3DSurface9, _MainWindow.pSurface);
							d3dimg.AddDirtyRect(new Int32Rect(0, 0, d3dimg.PixelWidth, d3dimg.PixelHeight));
							d3dimg.Unlock();
							if (PreviewZoom < PreviewZoomSize - 0.01)
							{
								PreviewZoom = (PreviewZoom * (1 - PreviewZoomSpeed)) + (PreviewZoomSize * PreviewZoomSpeed);
								scaleTransform.ScaleX = PreviewZoom;
								scaleTransform.ScaleY = PreviewZoom;
							}
						}
						catch
						{
							// Unlocks on failure so the image is not left locked for the next
							// frame.
							d3dimg.Unlock();
						}
					}
				}
			}
			if (Type == TEXT)
			{
				// A text activation ends on its own once the offset reaches -60, about 5 seconds
				// of accumulated frame time at 0.0121 per millisecond.
				if (ActiveStrokAngle <= -60)	// just for text display
				{
					for (int i=1;i <= 4; i++)
						if (Active[i])
							SetActive(i, false);
				}
			}
		}
		/// <summary>
		/// Public entry that lets other code pass a click to this tile as if the button had been
		/// released on it.
		/// </summary>
		public void MouseUpExt(object sender, MouseButtonEventArgs e)
		{
			PresetObject_MouseUp(sender, e);
		}
		/// <summary>
		/// Click activation. The deck defaults to the favorite window's deck or 1, and the right
		/// button gives 2. Held modifiers override that: left Shift with left Alt on sprites picks
		/// deck 0, then left Shift gives 1, left Alt 2, right Alt 3 and right Shift 4. Ctrl marks
		/// overlay.
		/// </summary>
		private void PresetObject_MouseUp(object sender, MouseButtonEventArgs e)
		{
			if (_MainWindow == null)
				if (Type == PRESET || Type == SPLITTER) //only in the temporary Favwin
					return;
			int Deck = 1;
			if (e.ChangedButton == MouseButton.Right)
				Deck = 2;
			else if (FavWindow != null)
				Deck = FavWindow.GetDeck();
			if (Keyboard.IsKeyDown(Key.LeftShift) && Keyboard.IsKeyDown(Key.LeftAlt) && (Type == SPRITE || Type == SPOUTSPRITE || Type == NDISPRITE))
			{
				Deck = 0;
			}
			else if (Keyboard.IsKeyDown(Key.LeftShift))
			{
				Deck = 1;
			}
			else if (Keyboard.IsKeyDown(Key.LeftAlt))
			{
				Deck = 2;
			}
			else if (Keyboard.IsKeyDown(Key.RightAlt))
			{
				Deck = 3;
			}
			else if (Keyboard.IsKeyDown(Key.RightShift))
			{
				Deck = 4;
			}
			bool Overlay = (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl));
			// Picks the sprite placement code passed to SetActivePreset. It is 4 when overlay
			// applies: a top-half click on an unplaced sprite with no default, an overlay default,
			// or an existing overlay instance on this deck. Otherwise it is 1 with Ctrl and 0
			// without. A default overrides the click half.
			if (Type == SPRITE || Type == SPOUTSPRITE || Type == NDISPRITE)
			{
				int UseOverlay = 0;
				if (!Active[Deck] && _DefaultOverlay == -1)
				{
					if (e.GetPosition(this).Y < this.Height / 2)
						UseOverlay = 4;
					else
						UseOverlay = Overlay ? 1 : 0;
				}
				else if (_DefaultOverlay != -1)
					if (DefaultOverlay)
						UseOverlay = 4;
					else
						UseOverlay = Overlay ? 1 : 0;
				else
					if (SpriteInstancesOverlay[Deck] > 0)
					UseOverlay = 4;
				else
					UseOverlay = Overlay ? 1 : 0;
				if (!_MainWindow.IsPreviewCapturing)
					StopLivePreview();
				// Decks 1–4 go through the main window. Deck 0 toggles the sprite directly in slot
				// 1 of the Deck0 key and first releases any other tile held there. SpriteId_1 gets
				// -1 when the tile was already on deck 0, so a second click turns it off, and the
				// tile is recorded in Decks[0].SpriteSlots[0].
				if (Deck > 0)
					_MainWindow.SetActivePreset(this, Deck, UseOverlay, Overlay, true, false);	// 0 = hardcut
				else
				{ 
					if (_MainWindow.Decks[Deck].SpriteSlots[Deck].Button != null && _MainWindow.Decks[Deck].SpriteSlots[Deck].Button != this)
						_MainWindow.Decks[Deck].SpriteSlots[Deck].Button.SetActive(Deck, false);
					RegistryKey hcRegKey		= Registry.CurrentUser.CreateSubKey(@"SOFTWARE\NI\BDN\Deck0");
					hcRegKey.SetValue("SpriteEffect_" + 1, 100);
					hcRegKey.SetValue("SpriteFileName_" + 1, FileNamePath);
					hcRegKey.SetValue("SpriteId_" + 1, Active[0] ? -1 : Id);
					NdiPrevActivate(1, true, hcRegKey);
					hcRegKey.Close();
					SetActive(0, !Active[0], false);
					_MainWindow.Decks[Deck].SpriteSlots[Deck].Button = Active[0] ? this : null;
				}
			}
			else if (Type == PRESET)
			{
				if (!_MainWindow.IsPreviewCapturing)
					StopLivePreview();
				_MainWindow.SetActivePreset(this, Deck, 4, Overlay, true, false);
			}
			else if (Type == TEXT)
			{
				SetActive(Deck, true);
			}
			else if (Type == SETTING)
			{
				var Instant						= false;
				SettingActive(Deck, true, Instant);
			}
			// With OSC path display on, shows the address for this tile. Inside a favorite window
			// it shows both the title-based PresetID path and the queue index path; otherwise
			// '/PresetID/' plus the Id, e.g. '/PresetID/42'.
			if (Type != SPLITTER)
			{ 
				if (_MainWindow.OscPathVisible)
				{
					string Desc = "0=hardcut or 1=transition, Integer";
					if (Type == SPRITE || Type == SPOUTSPRITE || Type == NDISPRITE)
						Desc = "0/1=Overlay/Nested single, 10/11 multiple, Int.";
					string OscPath;
					if (FavWindow?.Presets.Contains(this) ?? false)
						OscPath			= "/PresetID/" + FavWindow.OscTitle + "/" + Id + " or /Queue/" + FavWindow.OscTitle + "/ActIdx/" + FavWindow.Presets.IndexOf(this);
					else
						OscPath			= "/PresetID/" + Id;
					_MainWindow.ShowOscPath(OscPath, Desc);
				}
			}
		}
		/// <summary>
		/// Sets the cursor effect only: colors, dragged sprites and plain text show Copy. Drop
		/// itself also handles Midis, Settings and SettingCapture data.
		/// </summary>
		private void PresetObject_DragEnter(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(typeof(System.Windows.Media.Color))
			 || e.Data.GetDataPresent("Sprites")
			 || e.Data.GetDataPresent("Text")
				)
				e.Effects = DragDropEffects.Copy;
			else
				e.Effects = DragDropEffects.None;
		}
		/// <summary>
		/// Dispatches on the dropped data format. Colors set the favorite. Text renames files, or
		/// sets comments, hotkeys, effects or text content. Sprites attach to favorite presets,
		/// MIDI tiles pair with this tile, and setting captures attach to presets or setting tiles.
		/// </summary>
		public	void PresetObject_Drop(object sender, DragEventArgs e)
		{
			if (e.Data.GetDataPresent(typeof(System.Windows.Media.Color)))
			{
				SetFavorite((Color)e.Data.GetData(typeof(Color)));
				e.Handled = true;
			}
			else if (e.Data.GetDataPresent("Text"))
			{
				if (Type == MIDI)
				{
					e.Handled = true;
					return;
				}
				var txt						= (String)e.Data.GetData("Text");
				// Shift+text on a tile outside any favorite window renames its file, provided the
				// preset or sprite list is not locked.
				if (FavWindow == null)
				{
					if ((Type == PRESET && !_MainWindow.bPresetsLock)
						 || (Type == SPRITE && !_MainWindow.bSpritesLock))
					{ 
						if (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift))
						{
							// The dropped text keeps the current extension: dropping 'Deep' on
							// 'Old.milk' asks to rename to 'Deep.milk'. 'Deep.MILK' is kept as
							// typed, because the check ignores case.
							var NewName			= txt;
							var Ext				= Path.GetExtension(FileNamePath).ToLowerInvariant();
							var Folder				= Path.GetDirectoryName(FileNamePath);
							if (!NewName.ToLowerInvariant().EndsWith(Ext))
								NewName			= Path.ChangeExtension(NewName, Ext);
							// Topmost is raised around the message box so the box appears over the
							// main window.
							_MainWindow.Topmost	= true;
							var result			= MessageBox.Show("Changing the file name from\r\n\r\n" + Path.GetFileName(FileNamePath) + "\r\n\r\nTo\r\n\r\n" + NewName + "\r\n\r\nAre you sure?", "Rename file", MessageBoxButton.OKCancel, MessageBoxImage.Question);
							_MainWindow.Topmost	= false;
							if (result == MessageBoxResult.OK)
							{
								var NewFile			= Path.GetFullPath(Path.Combine(Folder, NewName));
								// Paths of 258 characters or more get the \\?\ prefix so the file
								// APIs accept them beyond the classic path length limit.
								if (NewFile.Length >= 258)
									NewFile			= @"\\?\" + NewFile;
								try
								{
									var file		= Path.GetFullPath(FileNamePath);
									if (file.Length >= 258)
										file		= @"\\?\" + file;
									if (File.Exists(file))
									{
										File.Move(file, NewFile);
										// Preset companions with the same base name and a .jpg,
										// .comp or .warp extension are moved along, so the
										// thumbnail and the other files keep matching the preset.
										if (Type == PRESET)
										{
											txt		= Path.ChangeExtension(file, ".jpg");
											if (File.Exists(txt))
												File.Move(txt, Path.ChangeExtension(NewFile, ".jpg"));
											txt		= Path.ChangeExtension(file, ".comp");
											if (File.Exists(txt))
												File.Move(txt, Path.ChangeExtension(NewFile, ".comp"));
											txt		= Path.ChangeExtension(file, ".warp");
											if (File.Exists(txt))
												File.Move(txt, Path.ChangeExtension(NewFile, ".warp"));
										}
										// Updates this tile and every copy through ChangeFileName,
										// using the path without the prefix.
										ChangeFileName(this, Path.Combine(Folder, NewName)); 
									}
								}
								catch (Exception ex)
								{
									_MainWindow.Topmost	= true;
									_ = MessageBox.Show("Error changing the file name:\r\n\r\n" + ex.Message, "Rename file Error", MessageBoxButton.OK, MessageBoxImage.Error);
									_MainWindow.Topmost	= false;
								}
							}
							e.Handled		= true;
							return;
						}
					}
				}
				// Text becomes a comment when it contains a space or a colon and the tile is not a
				// text tile, or when it is blank, or when Ctrl is held. So 'hello world' becomes a
				// comment on a preset but the content of a text tile, and ' ' removes a comment.
				if (((txt.Contains(" ") || txt.Contains(":")) && (Type != TEXT || txt.TrimStart().Length == 0)) || (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)))
				{
					SetComments(txt);
					e.Handled					= true;
				}
				else if (txt.Length == 1 && (char.IsLetterOrDigit(txt, 0) || txt == "*"))
				{
					// A single letter, digit or '*' sets the hotkey, upper-cased. SetHotKey strips
					// '*', so dropping '*' clears the key.
					SetHotKey(txt.ToUpper(), null);
					e.Handled					= true;
				}
				else
				{
					// Numbers 0–99 of at most two characters set Effects on sprite and text tiles,
					// e.g. '7' gives 'FX: 07'. Otherwise a text tile takes the text as its
					// content, and any other tile adds its Id to the data object as
					// 'PresetTargetId'.
					if (!Int32.TryParse(txt, out int FxValue))
						FxValue						= -1;
					if (FxValue >= 0 && FxValue <= 99 && txt.Length <= 2)
					{
						if (Type == SPRITE || Type == SPOUTSPRITE || Type == NDISPRITE || Type == TEXT)
						{
							Effects				= FxValue;
							e.Handled			= true;
							return;
						}
					}
					if (Type == TEXT)
					{
						PresetName				= txt;
						e.Handled				= true;
					}
					else
						e.Data.SetData("PresetTargetId", Id);
				}
			}
			else if (e.Data.GetDataPresent("Sprites") && Type == PRESET && PresetParent != null)
			{
				// Only preset copies with a parent accept sprites. The drop quadrant picks the
				// slot: bottom-left 0, bottom-right 1, top-left 2, top-right 3. Only the first
				// dragged sprite is used.
				List<PresetButton> PresetsDropped = (List<PresetButton>)e.Data.GetData("Sprites");
				if (PresetsDropped?.Count > 0)
				{
					if (e.GetPosition(this).X < this.ActualWidth / 2 && e.GetPosition(this).Y >= this.ActualHeight / 2)
						AddSprite(PresetsDropped[0], 0);
					else if (e.GetPosition(this).X >= this.ActualWidth / 2 && e.GetPosition(this).Y >= this.ActualHeight / 2)
						AddSprite(PresetsDropped[0], 1);
					else if (e.GetPosition(this).X < this.ActualWidth / 2 && e.GetPosition(this).Y < this.ActualHeight / 2)
						AddSprite(PresetsDropped[0], 2);
					else if (e.GetPosition(this).X >= this.ActualWidth / 2 && e.GetPosition(this).Y < this.ActualHeight / 2)
						AddSprite(PresetsDropped[0], 3);
					if (_MainWindow != null)
						_MainWindow.SetupChanged = true;
				}
			}
			else if (e.Data.GetDataPresent("Midis") && Type != MIDI)
			{
				// A MIDI tile dropped on another tile is turned around: this tile is packaged in
				// the formats OnMouseMove uses and handed to the MIDI tile's ManualDrop, so a
				// mapping can be made by dragging either way.
				List<PresetButton> PresetsDropped = (List<PresetButton>)e.Data.GetData("Midis");
				if (PresetsDropped?.Count > 0)
				{
					var DropData = new DataObject();
					List<PresetButton> PresetsSelected = new List<PresetButton> { this };
					if (Type == SPRITE || Type == SPOUTSPRITE || Type == NDISPRITE)
					{
						DropData.SetData("Sprites", PresetsSelected);
						DropData.SetData("SpriteOverlay", (e.GetPosition(this).Y < this.Height / 2));
					}
					else if (Type == TEXT)
						DropData.SetData("Texts", PresetsSelected);
					else if (Type == MIDI)
						DropData.SetData("Midis", PresetsSelected);
					else if (Type == SETTING)
						DropData.SetData("Settings", PresetsSelected);
					else
						DropData.SetData("Presets", PresetsSelected);
					PresetsDropped[0].ManualDrop(DropData);
					e.Handled				= true;
				}
			}
			else
			{ 
				// A single setting capture attaches to a preset or setting tile in a favorite
				// window. A dropped setting tile copies each of its first four captures onto a
				// preset.
				if (e.Data.GetDataPresent("SettingCapture") && (Type == PRESET || Type == SETTING) && FavWindow != null)
				{
					SettingCapture Capture = (SettingCapture)e.Data.GetData("SettingCapture");
					if (Capture != null)
					{ 
						AddSettingCapture(Capture);
						if (_MainWindow != null)
							_MainWindow.SetupChanged = true;
					}
					e.Handled = true;
					return;
				}
				if (e.Data.GetDataPresent("Settings") && Type == PRESET && FavWindow != null)
				{
					List<PresetButton> PresetsDropped = (List<PresetButton>)e.Data.GetData("Settings");
					if (PresetsDropped?.Count > 0)
					{
						for (int i=0;i<4;i++)
							if (PresetsDropped[0].SetCaps[i] != null)
							{ 
								AddSettingCapture(PresetsDropped[0].SetCaps[i]);
								if (_MainWindow != null)
									_MainWindow.SetupChanged = true;
							}
					}
					e.Handled = true;
					return;
				}
				// Any other data dropped on a MIDI tile goes to ManualDrop, which maps presets,
				// sprites, settings and texts.
				if (Type == MIDI)
					ManualDrop((DataObject)e.Data);
			}
		}
		/// <summary>
		/// Maps a MIDI tile to the first tile in the data; for other tiles it attaches a setting
		/// capture. The tile labeled 'Clock' (Id 65536) takes no mapping. Format priority is
		/// Presets, then Sprites, Settings and Texts. For sprites, the SpriteOverlay flag picks
		/// mode 4, otherwise 0.
		/// </summary>
		public	void ManualDrop(DataObject Data)
		{
			if (Type == MIDI)
			{
				if (Id != Constants.CLOCK && (Data.GetDataPresent("Settings") || Data.GetDataPresent("Presets") || Data.GetDataPresent("Sprites") || Data.GetDataPresent("Texts")))
				{
					List<PresetButton> PresetsDropped = null;
					var useOverlay = false;
					if (Data.GetDataPresent("Presets"))
						PresetsDropped	= (List<PresetButton>)Data.GetData("Presets");
					else if (Data.GetDataPresent("Sprites"))
					{
						PresetsDropped	= (List<PresetButton>)Data.GetData("Sprites");
						if (Data.GetDataPresent("SpriteOverlay"))
							useOverlay	= (bool)Data.GetData("SpriteOverlay");
					}
					else if (Data.GetDataPresent("Settings"))
					{
						PresetsDropped	= (List<PresetButton>)Data.GetData("Settings");
					}
					else
						PresetsDropped	= (List<PresetButton>)Data.GetData("Texts");
					if (PresetsDropped == null || _MainWindow == null)
						return;
					if (PresetsDropped.Count == 0)
						return;
					// Cleanup runs first so the previous target loses its MIDI hotkey. Then the
					// new target's id, type, window and reference are stored, and the target shows
					// this tile's hotkey.
					Cleanup();
					MiDi.Preset.Id				= PresetsDropped[0].Id;
					MiDi.Preset.Type			= PresetsDropped[0].Type;
					MiDi.Preset.FavWindow		= PresetsDropped[0].FavWindow;
					MiDi.Preset.Pt				= PresetsDropped[0];
					MiDi.Mode					= useOverlay ? 4 : 0;
					MiDi.Action					= Midi.Actions.PresetActivate;
					SetMidiPreview(PresetsDropped[0]);
					PresetsDropped[0].SetMidiHotKey(_Hotkey, null);
					if (_MainWindow != null)
					{
						// The name is shown when the main window shows names, or when the target
						// is a text tile, whose content is visible only as its name.
						if (_MainWindow.ShowName || PresetsDropped[0].Type == TEXT)
							tbName.Visibility	= System.Windows.Visibility.Visible;
						else
							tbName.Visibility	= System.Windows.Visibility.Hidden;
						tbNameShadow.Visibility = tbName.Visibility;
						_MainWindow.SetupChanged = true;
					}
				}
			}
			else
			{
				if (Data.GetDataPresent("SettingCapture") && Type != MIDI && FavWindow != null)
				{
					SettingCapture Capture = (SettingCapture)Data.GetData("SettingCapture");
					if (Capture == null)
						return;
					AddSettingCapture(Capture);
				}
			}
		}
		/// <summary>
		/// The thumbnail is a copy, so it becomes a child of the source's root and receives later
		/// preview and name updates. IsMidiThumb makes those updates reach this MIDI tile too.
		/// Setting tiles are scaled rather than resized: 74 / 100 gives 0.74.
		/// </summary>
		public	void SetMidiPreview(PresetButton PrevBut)
		{
			if (grid.Children.Contains(_MIDIPreview))
				grid.Children.Remove(_MIDIPreview);
			_MIDIPreview						= new PresetButton(PrevBut);
			_MIDIPreview.IsEnabled				= false;
			_MIDIPreview.IsMidiThumb			= true;
			_MIDIPreview.ShowPreview(true);
			_MIDIPreview.tbName.Visibility		= System.Windows.Visibility.Collapsed;
			_MIDIPreview.tbNameShadow.Visibility= System.Windows.Visibility.Collapsed;
			// HavePreview is taken from the thumbnail after ShowPreview, so ShowName can hide the
			// name when a picture exists.
			HavePreview						= _MIDIPreview.HavePreview;
			if (PrevBut.Type != SETTING)
			{
				_MIDIPreview.Width					= rtRect.Width;
				_MIDIPreview.Height					= rtRect.Height;
			}
			else
			{
				var sct = new ScaleTransform();
				double Scale							= rtRect.Width / PrevBut.Width;
				sct.ScaleX							= Scale;
				sct.ScaleY							= Scale;
				_MIDIPreview.LayoutTransform		= sct;
			}
			grid.Children.Add(_MIDIPreview);
			PresetName							= PrevBut.PresetName;
			if (_MIDIPreview.Type == SPOUTSPRITE || _MIDIPreview.Type == NDISPRITE)
				ShowName(true);
		}
		/// <summary>
		/// Attaches an image or Spout sprite to a slot of this preset; other types are ignored. Two
		/// copies are made. One is a half-size thumbnail (46×46 on a 100 tile) placed in the slot's
		/// corner, and the other, stored in Sprites, carries the optional effect. Slots 2–3 show
		/// the Overlay label and slots 0–1 the Nested label.
		/// </summary>
		public	void AddSprite(PresetButton Sprite, int Slot, int Fx = -1)
		{
			if (Sprite.Type == SPRITE || Sprite.Type == SPOUTSPRITE)
			{
				var s							= new PresetButton(Sprite);
				s.ShowPreview(true);
				s.ShowName(false);
				s.IsEnabled						= false;
				s.Width							= (this.Width / 2) - 4;
				s.Height						= (this.Height / 2) - 4;
				s.rtBot.Width					= s.Width;
				s.rtTop.Width					= s.Width;
				var m							= s.Margin;
				if (Slot > 1)
				{
					s.rtTop.Padding				= new Thickness(0, 9, 0, 0);
					s.rtTop.Visibility			= System.Windows.Visibility.Visible;
					s.rtBot.Visibility			= System.Windows.Visibility.Hidden;
				}
				else
				{
					s.rtTop.Visibility			= System.Windows.Visibility.Hidden;
					s.rtBot.Visibility			= System.Windows.Visibility.Visible;
				}
				if (Slot == 0)
				{
					m.Left						= 4;
					m.Bottom					= 4;
					s.HorizontalAlignment		= System.Windows.HorizontalAlignment.Left;
					s.VerticalAlignment			= System.Windows.VerticalAlignment.Bottom;
				}
				else if (Slot == 1)
				{
					m.Right						= 4;
					m.Bottom					= 4;
					s.HorizontalAlignment		= System.Windows.HorizontalAlignment.Right;
					s.VerticalAlignment			= System.Windows.VerticalAlignment.Bottom;
				}
				else if (Slot == 2)
				{
					m.Left						= 4;
					m.Top						= 4;
					s.HorizontalAlignment		= System.Windows.HorizontalAlignment.Left;
					s.VerticalAlignment			= System.Windows.VerticalAlignment.Top;
				}
				else
				{
					m.Right						= 4;
					m.Top						= 4;
					s.HorizontalAlignment		= System.Windows.HorizontalAlignment.Right;
					s.VerticalAlignment			= System.Windows.VerticalAlignment.Top;
				}
				s.Margin						= m;
				grid.Children.Add(s);
				Sprites[Slot]					= new PresetButton(Sprite);
				if (Fx >= 0)
					Sprites[Slot].Effects		= Fx;
			}
		}
		public bool ContainsSettingCapture		= false;
		public double[] SetCapEff;
		/// <summary>
		/// Attaches a capture to the slot given by its type minus one, replacing any earlier
		/// capture there. Its values go into the 43-entry SetCapEff by range: Time 0–10, Color
		/// 11–22 and 27–34, Audio 24–26, Strobe 35–42. The array is created with the first capture
		/// and then kept, so later captures overwrite only their own range.
		/// </summary>
		public void AddSettingCapture(SettingCapture Thumb)
		{
			int Slot									= (int)Thumb.Type-1;
			if (SetCaps[Slot] != null)
				grid.Children.Remove(SetCaps[Slot]);
			if (!ContainsSettingCapture || SetCapEff == null)
				SetCapEff							= new double[43];
			var s									= new SettingCapture(Thumb);
			s.Width									= (this.Width / 2) - 4;
			s.Height								= (this.Height / 2) - 4;
			var m									= Thumb.Margin;
			switch (Thumb.Type)
			{
				case SettingCapture.Types.Time:
					Array.Copy(Thumb.SettingsTarget, 0, SetCapEff, 0, 11);
					m.Right							= 4;
					m.Top							= 4;
					s.HorizontalAlignment			= System.Windows.HorizontalAlignment.Right;
					s.VerticalAlignment				= System.Windows.VerticalAlignment.Top;
					if (Type == SETTING)
					{ 
						// Setting tiles show the captured time rounded to one decimal, e.g. 2.34
						// gives 'T2.3'.
						lbCount.Text				= "T" + Math.Round(SetCapEff[0], 1);
						lbCountShadow.Text			= lbCount.Text;
						lbCount.Visibility			= System.Windows.Visibility.Visible;
						lbCountShadow.Visibility	= System.Windows.Visibility.Visible;
						if (!grid.Children.Contains(lbCount))
						{
							grid.Children.Add(lbCount);
							grid.Children.Add(lbCountShadow);
						}
					}
					break;
				case SettingCapture.Types.Color:
					Array.Copy(Thumb.SettingsTarget, 11, SetCapEff, 11, 12);
					Array.Copy(Thumb.SettingsTarget, 27, SetCapEff, 27, 8);
					m.Right							= 4;
					m.Bottom						= 4;
					s.HorizontalAlignment			= System.Windows.HorizontalAlignment.Right;
					s.VerticalAlignment				= System.Windows.VerticalAlignment.Bottom;
					SetCaps[4]						= s;
					break;
				case SettingCapture.Types.Strobe:
					Array.Copy(Thumb.SettingsTarget, 35, SetCapEff, 35, 8);
					m.Left							= 4;
					m.Bottom						= 4;
					s.HorizontalAlignment			= System.Windows.HorizontalAlignment.Left;
					s.VerticalAlignment				= System.Windows.VerticalAlignment.Bottom;
					break;
				case SettingCapture.Types.Audio:
					Array.Copy(Thumb.SettingsTarget, 24, SetCapEff, 24, 3);
					m.Left							= 4;
					m.Top							= 4;
					s.HorizontalAlignment			= System.Windows.HorizontalAlignment.Left;
					s.VerticalAlignment				= System.Windows.VerticalAlignment.Top;
					break;
			}
			s.Margin								= m;
			grid.Children.Add(s);
			SetCaps[Slot]								= s;
			ContainsSettingCapture					= true;
		}
		#endregion MyButtonOnOff

		#region LivePreview
		/// <summary>
		/// Hovering starts the live preview unless a preview capture is running.
		/// </summary>
		private void PresetObject_MouseEnter(object sender, MouseEventArgs e)
		{
			if (!_MainWindow.IsPreviewCapturing)
				StartLivePreview();
			e.Handled						= true;
		}
		/// <summary>
		/// Returns at once if the main window already previews this Id. Presets write the id, full
		/// path and speed ×1000 (1.25 gives 1250) to the Deck0 key. Spout and NDI tiles preview
		/// only while available, writing their id to sprite slot 0. Image sprites and other types
		/// get no live preview.
		/// </summary>
		public	void StartLivePreview()
		{ 
			if (_MainWindow.LivePreviewID == this.Id)
				return;
			if (Type == PRESET)
			{
				string FullPath = Path.GetFullPath(FileNamePath);
				if (FullPath.Length >= 258)
					FullPath = @"\\?\" + FullPath;

				RegistryKey hcRegKey2      = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\NI\BDN\Deck0");
				hcRegKey2.SetValue("presetId", Id);
				hcRegKey2.SetValue("presetFileName", FullPath);
				hcRegKey2.SetValue("AnimationSpeed", Math.Round(_AnimSpeed * 1000), RegistryValueKind.DWord);
				hcRegKey2.Close();
			}
			else if (Type == SPOUTSPRITE || Type == NDISPRITE)
			{
				if (_Avail)
				{
					RegistryKey hcRegKey2			= Registry.CurrentUser.CreateSubKey(@"SOFTWARE\NI\BDN\Deck0");
					if (Type == NDISPRITE)
					{ 
						NdiPrevActivate(0, true, hcRegKey2);
						// NDI receiving starts after a 0.5 s timer (5,000,000 ticks), and only if
						// AnimationActive is still set then, so passing over a tile does not open
						// a receiver.
						if (_StartNDIPreview == null)
						{
							_StartNDIPreview					= new DispatcherTimer(DispatcherPriority.Loaded)
																{
																	Interval = new TimeSpan(5000000)
																};
							_StartNDIPreview.Tick				+= _StartNDIPreview_Tick;
						}
						_StartNDIPreview.Start();
					}
					// A sprite that also runs in slot 1 of deck 0 is blanked there while it
					// previews in slot 0; StopLivePreview restores it.
					if (Active[0])
						hcRegKey2.SetValue("SpriteId_" + 1, -1);
					hcRegKey2.SetValue("SpriteId_" + 0, Id);
					hcRegKey2.SetValue("SpriteEffect_" + 0, 0);
					hcRegKey2.SetValue("SpriteFileName_" + 0, FileNamePath);
					hcRegKey2.Close();
				}
				else
					return;
			}
			else
				return;
			// The zoom restarts at 1. Without zoom animation the speed is 1, which reaches the
			// target on the first frame.
			PreviewZoom = 1.0;
			scaleTransform.ScaleX = PreviewZoom;
			scaleTransform.ScaleY = PreviewZoom;
			PreviewZoomSize = _MainWindow.PreviewZoomSize;
			PreviewZoomSpeed = _MainWindow.AnimateZoom ? 0.08 : 1;
			_MainWindow.LivePreviewEnable = true;
			// The render hook is attached only when no animation is running, so a tile already
			// animating its border is not subscribed twice.
			lock (recvVarExch)
			{
				LivePreviewShowed = true;
				if (!AnimationActive)
					System.Windows.Media.CompositionTarget.Rendering	+= CompositionTarget_Rendering;
				AnimationActive			= true;
			}
			// The preview image and its D3DImage are created once per preview and removed by
			// StopLivePreview. The scale origin at the bottom centre makes the zoom grow upward
			// and to both sides.
			if (imgSpout == null)
			{ 
				imgSpout						= new Image();
				imgSpout.RenderTransformOrigin	= new Point(0.5, 1);
				imgSpout.Width					= 100;
				imgSpout.Height					= 100;
				imgSpout.RenderTransform		= new TransformGroup
												{
													Children = { scaleTransform },
												};
				Panel.SetZIndex(imgSpout, 10);
				d3dimg							= new D3DImage();
				imgSpout.Source					= d3dimg;
				if (!grid.Children.Contains(imgSpout))
					grid.Children.Add(imgSpout);
			}
			// The raised Z-index lets the zoomed preview draw over neighbouring tiles;
			// StopLivePreview resets it to 0.
			Panel.SetZIndex(this, 1000);
		}
		/// <summary>
		/// Stops the preview unless a capture is running or the tile is a setting, whose animation
		/// shows its transition. The sprite labels then show which placements are in use, from the
		/// instance counts of decks 1–4. A pending wheel change is sent once over OSC for the
		/// default deck.
		/// </summary>
		private	void PresetObject_MouseLeave(object sender, MouseEventArgs e)
		{
			if (AnimationActive && !_MainWindow.IsPreviewCapturing && Type != SETTING)	// does not stop when capturing to avoid changing the frame rate during capture
				StopLivePreview();
			int OverlayTotal = 0;
			int NestedTotal = 0;
			if (Type == SPRITE || Type == SPOUTSPRITE || Type == NDISPRITE)
				for (int i=1;i<=4;i++)
				{ 
					OverlayTotal += SpriteInstancesOverlay[i];
					NestedTotal += SpriteInstancesNested[i];					
				}
			if (rtTop != null && _DefaultOverlay == -1)
				rtTop.Visibility = OverlayTotal > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
			if (rtBot != null && _DefaultOverlay == -1)
				rtBot.Visibility = NestedTotal > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
			if (_ScrollChanged)
			{
				OscSendValue(GetDefaultDeck(), false);
				_ScrollChanged = false;
			}
			e.Handled						= true;
		}
		/// <summary>
		/// Ends the preview. The render hook stays while any deck is active, because the border
		/// animation needs it. The image's back buffer is cleared before the image is dropped.
		/// </summary>
		public	void StopLivePreview()
		{
			lock (recvVarExch)
			{
				LivePreviewShowed						= false;
				if (AnimationActive && DeckActive.Count == 0)
				{
					System.Windows.Media.CompositionTarget.Rendering -= CompositionTarget_Rendering;
					AnimationActive				= false;
				}
			}
			if (imgSpout != null)
			{
				d3dimg.Lock();
				d3dimg.SetBackBuffer(D3DResourceType.IDirect3DSurface9, IntPtr.Zero);
				d3dimg.Unlock();
				imgSpout.Source					= null;
				imgSpout.UpdateLayout();
				grid.Children.Remove(imgSpout);
				imgSpout						= null;
			}
			Panel.SetZIndex(this, 0);
			// Resets Deck0. presetId becomes -Id-1 (Id 5 gives -6, Id 0 gives -1), which is
			// negative for every non-negative Id, and the fixed default file and speed 100 are
			// written. Spout and NDI tiles clear slot 0, restore slot 1 if they are still active
			// on deck 0, and release the preview texture slot.
			RegistryKey hcRegKey2				= Registry.CurrentUser.CreateSubKey(@"SOFTWARE\NI\BDN\Deck0");
			hcRegKey2.SetValue("presetId",			-Id - 1);
			hcRegKey2.SetValue("presetFileName",	"Plugins\\Spectrum.milk");
			hcRegKey2.SetValue("AnimationSpeed",	100, RegistryValueKind.DWord);
			if (Type == SPOUTSPRITE || Type == NDISPRITE)
			{
				hcRegKey2.SetValue("SpriteId_" + 0, -1);
				hcRegKey2.SetValue("SpriteEffect_" + 0, 0);
				if (Active[0])
				{
					hcRegKey2.SetValue("SpriteId_" + 1, Id);
					if (Type == NDISPRITE)
						NdiPrevActivate(1, true, hcRegKey2);
				}
				if (Type == NDISPRITE)
					NdiPrevActivate(0, false, hcRegKey2);
			}
			hcRegKey2.Close();
			_MainWindow.LivePreviewEnable		= false;
		}
		private void PresetObject_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			grid.Width = e.NewSize.Width;
			grid.Height = e.NewSize.Height;
		}
		/// <summary>
		/// Texture handles published to the renderer. SharedTexture is what the decks use: it
		/// points at the full texture while the full receiver runs, and at the preview texture
		/// otherwise. NdiW and NdiH describe it.
		/// </summary>
		public	nint SharedTexture				= IntPtr.Zero;
		public	nint SharedPrevTexture			= IntPtr.Zero;
		public	nint SharedFullTexture			= IntPtr.Zero;
		public	int NdiW;
		public	int NdiH;
		private int NdiPrevW;
		private int NdiPrevH;
		private int NdiPrevShowed;
		/// <summary>
		/// recvVarExch guards the flags, sizes and handles that both the UI thread and the receiver
		/// threads use. recvPrevInstance and recvFullInstance are held around each capture call of
		/// their receiver.
		/// </summary>
		private object recvVarExch				= new object();
		private object recvPrevInstance			= new object();
		private object recvFullInstance			= new object();
		/// <summary>
		/// The exit flags start true, meaning no receiver thread runs. StartPrevNDI and
		/// StartFullNDI clear them, and a thread exits once it sees its flag set.
		/// </summary>
		private bool _exitNDIPrevThread			= true;
		private bool _exitNDIFullThread			= true;
		private nint _recvInstancePrevPtr		= IntPtr.Zero;
		private nint _recvInstanceFullPtr		= IntPtr.Zero;
		private Thread NDIReceverPrevThread;
		private Thread NDIReceverFullThread;
		/// <summary>
		/// True while the full receiver has a texture; while it is set, the preview thread stops
		/// overwriting SharedTexture.
		/// </summary>
		private bool recvFullRunning			= false;
		/// <summary>
		/// Signals both receiver threads, gives them 100 ms, then joins and destroys each receiver.
		/// </summary>
		public void StopNDI()
		{
			lock (recvVarExch)
			{ 
				_exitNDIPrevThread		= true;
				_exitNDIFullThread			= true;
			}
			Thread.Sleep(100);
			StopPrevNDI();
			StopFullNDI();
		}
		/// <summary>
		/// Favorite window copies forward to the root, which owns the receivers. The thread is
		/// joined for up to 4 s. The receiver is destroyed here only if the thread has not already
		/// destroyed it and cleared the pointer on exit.
		/// </summary>
		public void StopPrevNDI()
		{
			if (FavWindow != null && PresetParent != null)
			{
				PresetParent.StopPrevNDI();
				return;
			}
			bool AlreadyExiting;
			lock (recvVarExch)
			{ 
				AlreadyExiting						= _exitNDIPrevThread;
				NdiPrevShowed			= 0;
			}
			if (!AlreadyExiting)
			{
				lock (recvVarExch)
					_exitNDIPrevThread	= true;
				// give threads a chance to exit gracefully
				System.Threading.Thread.Sleep(100);
			}
			if (NDIReceverPrevThread?.IsAlive ?? false)
				NDIReceverPrevThread.Join(4000);
			NDIReceverPrevThread		= null;
			if (_recvInstancePrevPtr != IntPtr.Zero)
				NewTek.NDIlib.recv_destroy(_recvInstancePrevPtr);
			_recvInstancePrevPtr		= IntPtr.Zero;
		}
		/// <summary>
		/// Switches the decks back to the preview texture and size before stopping, so
		/// SharedTexture keeps pointing at a texture that is still being received.
		/// </summary>
		public void StopFullNDI()
		{
			if (FavWindow != null && PresetParent != null)
			{
				PresetParent.StopFullNDI();
				return;
			}
			bool AlreadyExiting;
			lock (recvVarExch) 
			{ 
				SharedTexture			= SharedPrevTexture;
				NdiW					= NdiPrevW;
				NdiH					= NdiPrevH;
				AlreadyExiting						= _exitNDIFullThread;
			}
			if (!AlreadyExiting)
			{
				lock (recvVarExch)
					_exitNDIFullThread		= true;
				// give threads a chance to exit gracefully
				System.Threading.Thread.Sleep(100);
			}
			if (NDIReceverFullThread?.IsAlive ?? false)
				NDIReceverFullThread.Join(4000);
			NDIReceverFullThread		= null;
			if (_recvInstanceFullPtr != IntPtr.Zero)
				NewTek.NDIlib.recv_destroy(_recvInstanceFullPtr);
			_recvInstanceFullPtr		= IntPtr.Zero;
		}
		/// <summary>
		/// One-shot: the timer stops itself and starts the preview receiver if animation is still
		/// active.
		/// </summary>
		private void _StartNDIPreview_Tick(object sender, EventArgs e)
		{
			_StartNDIPreview.Stop();
			if (AnimationActive)
				StartPrevNDI();
		}
		/// <summary>
		/// Creates the low-bandwidth receiver once and starts its thread; a call while a receiver
		/// exists does nothing. The UTF-8 name buffer is freed right after creation. The thread is
		/// a foreground thread, so the process does not end until its exit flag stops it.
		/// </summary>
		public	void StartPrevNDI()
		{
			if (FavWindow != null && PresetParent != null)
			{
				PresetParent.StartPrevNDI();
				return;
			}
			// start with the low bandwidth receiver
			if (_recvInstancePrevPtr == IntPtr.Zero)
			{
				NewTek.NDIlib.recv_create_v3_t recv_create_desc = new NewTek.NDIlib.recv_create_v3_t
				{
					source_to_connect_to = _src,
					color_format = NewTek.NDIlib.recv_color_format_e.recv_color_format_fastest,

					// A low bandwidth stream
					bandwidth = NewTek.NDIlib.recv_bandwidth_e.recv_bandwidth_lowest,

					allow_video_fields = true,
					p_ndi_recv_name = NewTek.NDI.UTF.StringToUtf8("NestDropSpritePrev" + Id)
				};
				_recvInstancePrevPtr		= NewTek.NDIlib.recv_create_v3(ref recv_create_desc);

				Marshal.FreeHGlobal(recv_create_desc.p_ndi_recv_name);

				if (_recvInstancePrevPtr != IntPtr.Zero)
				{
					_exitNDIPrevThread	= false;
					NDIReceverPrevThread	= new Thread(() => { NDIReceivePrevThreadProc(); })
					{
						IsBackground = false,
						Priority = ThreadPriority.Normal
					};
					NDIReceverPrevThread.Start();
				}
			}
		}

		/// <summary>
		/// Adds the high-bandwidth receiver used for deck output, only for tiles outside favorite
		/// windows. If no preview receiver exists, both receivers are stopped and the preview
		/// restarted first, so a preview texture is there to fall back to.
		/// </summary>
		public	void StartFullNDI()
		{
			if (FavWindow != null)
				return;
			if (_recvInstanceFullPtr == IntPtr.Zero)
			{
				if (_recvInstancePrevPtr == IntPtr.Zero)
				{ 
					StopNDI();
					StartPrevNDI();
				}
				NewTek.NDIlib.recv_create_v3_t recv_create_desc2 = new NewTek.NDIlib.recv_create_v3_t
				{
					source_to_connect_to = _src,
					color_format = NewTek.NDIlib.recv_color_format_e.recv_color_format_fastest,

					bandwidth = NewTek.NDIlib.recv_bandwidth_e.recv_bandwidth_highest,

					allow_video_fields = true,
					p_ndi_recv_name = NewTek.NDI.UTF.StringToUtf8("NestDropSprite" + Id)
				};
				_recvInstanceFullPtr	= NewTek.NDIlib.recv_create_v3(ref recv_create_desc2);

				Marshal.FreeHGlobal(recv_create_desc2.p_ndi_recv_name);

				if (_recvInstanceFullPtr != IntPtr.Zero)
				{
					_exitNDIFullThread		= false;

					NDIReceverFullThread	= new Thread(() => { NDIReceiveFullThreadProc(); })
					{
						IsBackground		= false,
						Priority			= ThreadPriority.AboveNormal
					};
					NDIReceverFullThread.Start();
				}
			}
		}
		/// <summary>
		/// Publishes or clears the preview texture for a slot of the Deck0 key. NdiPrevShowed is a
		/// bit mask of Slot + 1: slot 0 sets value 1 and slot 1 sets value 2, so both shown gives
		/// 3. The preview thread copies frames while the mask is non-zero. A key passed in is left
		/// open for the caller, and a key opened here is closed here.
		/// </summary>
		public	void NdiPrevActivate(int Slot, bool Value, RegistryKey key = null)
		{
			if (FavWindow != null && PresetParent != null)
			{
				PresetParent.NdiPrevActivate(Slot, Value, key);
				return;
			}
			bool KeyGiven				= key != null;
			if (!KeyGiven)
				key					= Registry.CurrentUser.CreateSubKey(@"SOFTWARE\NI\BDN\Deck0");
			string sl				= Slot.ToString();
			lock (recvVarExch)
				if (Value)
				{
					NdiPrevShowed	|= Slot + 1;
					key.SetValue("NdiWidth_" + sl, NdiPrevW);
					key.SetValue("NdiHeight_" + sl, NdiPrevH);
					key.SetValue("NdiTextureHandle_" + sl, (ulong)(long)SharedPrevTexture, RegistryValueKind.QWord);
				}
				else 
				{
					NdiPrevShowed	&= ~(Slot+1);
					key.SetValue("NdiTextureHandle_" + sl, 0UL, RegistryValueKind.QWord);
				}
			if (!KeyGiven)
				key.Close();
		}
		/// <summary>
		/// Publishes or clears the current texture for a slot of a deck's key. SharedTexture may be
		/// the full or the preview texture, depending on which receiver is running.
		/// </summary>
		public	void NdiFullActivate(int Slot, int Deck, bool Value, RegistryKey key = null)
		{
			if (FavWindow != null && PresetParent != null)
			{
				PresetParent.NdiFullActivate(Slot, Deck, Value, key);
				return;
			}
			bool KeyGiven				= key != null;
			if (!KeyGiven)
				key					= Registry.CurrentUser.CreateSubKey(@"SOFTWARE\NI\BDN\Deck" + Deck);
			string sl				= Slot.ToString();
			lock (recvVarExch)
				if (Value)
				{
					key.SetValue("NdiWidth_" + sl, NdiW);
					key.SetValue("NdiHeight_" + sl, NdiH);
					key.SetValue("NdiTextureHandle_" + sl, (ulong)(long)SharedTexture, RegistryValueKind.QWord);
				}
				else
					key.SetValue("NdiTextureHandle_" + sl, 0UL, RegistryValueKind.QWord);
			if (!KeyGiven)
				key.Close();
		}
		/// <summary>
		/// Preview receiver loop. Each pass copies the shared flags under the lock, then waits up
		/// to 1000 ms for a frame. Thirty seconds without a copied frame end the loop, whether no
		/// frames arrive or frames arrive while the tile is neither shown nor animating. On exit it
		/// destroys the receiver and releases its sprite layer.
		/// </summary>
		private void NDIReceivePrevThreadProc()
        {
			NewTek.NDIlib.video_frame_v2_t	video_frame = new NewTek.NDIlib.video_frame_v2_t();
			NewTek.NDIlib.audio_frame_v3_t	audio_frame = new NewTek.NDIlib.audio_frame_v3_t();
			NewTek.NDIlib.metadata_frame_t metadata_frame = new NewTek.NDIlib.metadata_frame_t();
			bool init				= false;
			bool Exit					= false;
			var _mwin				= _MainWindow;
			DateTime lastframeTime	= DateTime.Now;
			nint sharedtex_test		= IntPtr.Zero;
			bool RecShowed, RecFullRunning, RecAnimation;
			ulong ndilastFourCC		= 0;
			int ndilastxres			= 0;
			int ndilastyres			= 0;
			UInt32 _InstancePrevIdx = 0;
			while (!Exit && _recvInstancePrevPtr != IntPtr.Zero)
			{
				lock (recvVarExch)
				{
					RecShowed		= NdiPrevShowed > 0;
					RecFullRunning	= recvFullRunning;
					RecAnimation	= AnimationActive;
					Exit				= _exitNDIPrevThread;
				}
				lock (recvPrevInstance)
				{
					switch (NewTek.NDIlib.recv_capture_v3(_recvInstancePrevPtr, ref video_frame, ref audio_frame, ref metadata_frame, 1000))
					{
						case NewTek.NDIlib.frame_type_e.frame_type_none:
						{
							if (DateTime.Now.AddSeconds(-30) > lastframeTime)
							{
								lock (recvVarExch)
								{
									ndilastxres					= 0;
									ndilastyres					= 0;
									_exitNDIPrevThread			= true;
									Exit							= true;
								}
							}
							break;
						}
						case NewTek.NDIlib.frame_type_e.frame_type_video:
						{
							// A change of width, height or pixel format creates the shared texture
							// on the first frame, or resizes it later. The sizes are remembered
							// only when a texture comes back, so a failed attempt is retried on
							// the next frame.
							if (ndilastxres != video_frame.xres ||		// when frame size changes, re-create the texture to match the new frame size
								ndilastyres != video_frame.yres || (long) ndilastFourCC != (int) video_frame.FourCC)	// stride can be different too but seems no need to change it
							{
								ndilastFourCC = (ulong)(int) video_frame.FourCC;
								if (!init)
									_mwin.NDI_Sprite_New(out _InstancePrevIdx, (uint)video_frame.xres, (uint)video_frame.yres, ndilastFourCC, ref sharedtex_test);
								else
									sharedtex_test = _mwin.NDI_Sprite_SetSize(_InstancePrevIdx, (uint)video_frame.xres, (uint)video_frame.yres, (ulong)(int)video_frame.FourCC);
								if (sharedtex_test != IntPtr.Zero)
								{
									ndilastxres				= video_frame.xres;
									ndilastyres				= video_frame.yres;
									init					= true;
								}
								// The preview texture also becomes the deck texture unless the
								// full receiver is running. If a slot is shown, the new handle is
								// published again.
								lock (recvVarExch)
								{
									SharedPrevTexture = sharedtex_test;
									if (!RecFullRunning)
									{
										SharedTexture = sharedtex_test;
										NdiW = video_frame.xres;
										NdiH = video_frame.yres;
									}
									NdiPrevW = video_frame.xres;
									NdiPrevH = video_frame.yres;
								}
								if (RecShowed)
									NdiPrevActivate(0, true);
							}
							// Byte count of one frame, height × stride: 1080 × 7680 gives
							// 8,294,400 for a 1920-wide format of four bytes per pixel.
							var FrameBytes = (ulong)video_frame.yres * (ulong)video_frame.line_stride_in_bytes;
							if (init && sharedtex_test != IntPtr.Zero && (RecShowed || RecAnimation)
								&& video_frame.p_data != IntPtr.Zero)
							{
								lastframeTime	= DateTime.Now;
								_mwin.NDI_Sprite_CopyNDIBuffer(_InstancePrevIdx, video_frame.p_data, (uint)video_frame.line_stride_in_bytes, FrameBytes);
							}
							else if (DateTime.Now.AddSeconds(-30) > lastframeTime)
							{
								lock (recvVarExch)
								{
									ndilastxres					= 0;
									ndilastyres					= 0;
									_exitNDIPrevThread			= true;
									Exit							= true;
								}
							}
							// Every captured frame is handed back to the SDK, including the unused
							// audio and metadata frames.
							NewTek.NDIlib.recv_free_video_v2(_recvInstancePrevPtr, ref video_frame);
							break;
						}
						case NewTek.NDIlib.frame_type_e.frame_type_metadata:
						{
							NewTek.NDIlib.recv_free_metadata(_recvInstancePrevPtr, ref metadata_frame);
							break;
						}
						case NewTek.NDIlib.frame_type_e.frame_type_audio:
						{
							NewTek.NDIlib.recv_free_audio_v3(_recvInstancePrevPtr, ref audio_frame);
							break;
						}
						case NewTek.NDIlib.frame_type_e.frame_error:
						{
							break;
						}
					}
				}
			}
			if (_recvInstancePrevPtr != IntPtr.Zero)
				NewTek.NDIlib.recv_destroy(_recvInstancePrevPtr);
			_recvInstancePrevPtr			= IntPtr.Zero;
			_mwin.Ndi_Sprite_ReleaseNDILayer(_InstancePrevIdx);
		}
		/// <summary>
		/// Full-bandwidth receiver loop, built the same way as the preview loop. On a size or
		/// format change it creates or resizes its texture and makes it the deck texture. If no
		/// texture comes back, it falls back to the preview texture and ends. Thirty seconds
		/// without animation also make it fall back and end.
		/// </summary>
		private void NDIReceiveFullThreadProc()
		{
			NewTek.NDIlib.video_frame_v2_t video_frame = new NewTek.NDIlib.video_frame_v2_t();
			NewTek.NDIlib.audio_frame_v3_t audio_frame = new NewTek.NDIlib.audio_frame_v3_t();
			NewTek.NDIlib.metadata_frame_t metadata_frame = new NewTek.NDIlib.metadata_frame_t();
			bool init					= false;
			bool Exit						= false;
			var _mwin					= _MainWindow;
			bool RecAnimation;
			nint sharedtex_test			= IntPtr.Zero;
			ulong frameCount			= 0;
			ulong ndilastFourCC			= 0;
			int ndilastxres				= 0;
			int ndilastyres				= 0;
			var lasttime				= DateTime.Now;
			UInt32 _InstanceFullIdx		= 0;
			while (!Exit && _recvInstanceFullPtr != IntPtr.Zero)
			{
				lock (recvVarExch)
				{
					RecAnimation	= AnimationActive;
					Exit				= _exitNDIFullThread;
				}
				lock (recvFullInstance)
				{
					switch (NewTek.NDIlib.recv_capture_v3(_recvInstanceFullPtr, ref video_frame, ref audio_frame, ref metadata_frame, 1000))
					{
						// No data
						case NewTek.NDIlib.frame_type_e.frame_type_none:
						{
							if (DateTime.Now.AddSeconds(-30) > lasttime)
							{
								lock (recvVarExch)
								{
									NdiW				= NdiPrevW;
									NdiH				= NdiPrevH;
									SharedTexture		= SharedPrevTexture;
									_exitNDIFullThread		= true;
									Exit					= true;
									recvFullRunning		= false;
								}
							}
							break;
						}

						// Video data
						case NewTek.NDIlib.frame_type_e.frame_type_video:
						{
							if (ndilastxres != video_frame.xres || ndilastyres != video_frame.yres || (long) ndilastFourCC != (int) video_frame.FourCC)	// stride can be different too but seems no need to change it
							{
								ndilastFourCC		= (ulong)(int) video_frame.FourCC;
								if (!init)
									_mwin.NDI_Sprite_New(out _InstanceFullIdx, (uint)video_frame.xres, (uint)video_frame.yres, ndilastFourCC, ref sharedtex_test);
								else
									sharedtex_test	= _mwin.NDI_Sprite_SetSize(_InstanceFullIdx, (uint)video_frame.xres, (uint)video_frame.yres, ndilastFourCC);
								ndilastxres			= video_frame.xres;
								ndilastyres			= video_frame.yres;
								init				= sharedtex_test != IntPtr.Zero;
								frameCount			= 0;
								lock (recvVarExch)
								{ 
									recvFullRunning = init;
									if (!init)
									{
										NdiW					= NdiPrevW;
										NdiH					= NdiPrevH;
										SharedTexture			= SharedPrevTexture;
										_exitNDIFullThread			= true;
										Exit						= true;
									}
									else
									{ 
										NdiW					= video_frame.xres;
										NdiH					= video_frame.yres;
										SharedFullTexture		= sharedtex_test;
										SharedTexture			= sharedtex_test;
									}
								}
							}
							if (init && sharedtex_test != IntPtr.Zero)
							{
								ulong FrameBytes = (ulong)video_frame.yres * (ulong)video_frame.line_stride_in_bytes;
								_mwin.NDI_Sprite_CopyNDIBuffer(_InstanceFullIdx, video_frame.p_data, (uint)video_frame.line_stride_in_bytes, FrameBytes);
								// On the third frame copied after a creation or resize,
								// SendExternalSpriteValue is called once for each deck 1–4.
								frameCount++;
								if (frameCount == 3)
								{ 
									lock (recvVarExch)
										for (int i = 1; i < 5; i++)
											_MainWindow.SendExternalSpriteValue(i);
								}
							}
							if (!RecAnimation)
							{
								if (DateTime.Now.AddSeconds(-30) > lasttime)
								{
									lock (recvVarExch)
									{
										NdiW				= NdiPrevW;
										NdiH				= NdiPrevH;
										SharedTexture		= SharedPrevTexture;
										_exitNDIFullThread		= true;
										Exit					= true;
										recvFullRunning		= false;
									}
								}
							}
							else
								lasttime					= DateTime.Now;
							NewTek.NDIlib.recv_free_video_v2(_recvInstanceFullPtr, ref video_frame);
							break;
						}
						// Meta data
						case NewTek.NDIlib.frame_type_e.frame_type_metadata:
						{
							NewTek.NDIlib.recv_free_metadata(_recvInstanceFullPtr, ref metadata_frame);
							break;
						}
						// Audio data
						case NewTek.NDIlib.frame_type_e.frame_type_audio:
						{
							NewTek.NDIlib.recv_free_audio_v3(_recvInstanceFullPtr, ref audio_frame);
							break;
						}
						// Error
						case NewTek.NDIlib.frame_type_e.frame_error:
						{
							break;
						}
					}
				}
			}
			if (_recvInstanceFullPtr != IntPtr.Zero)
				NewTek.NDIlib.recv_destroy(_recvInstanceFullPtr);
			_recvInstanceFullPtr				= IntPtr.Zero;
			_mwin.Ndi_Sprite_ReleaseNDILayer(_InstanceFullIdx);
		}
		#endregion LivePreview

		#region MyFavWin
		/// <summary>
		/// Child elements created by MyInitializeComponent and Init, added to the grid only when
		/// first needed.
		/// </summary>
		private TextBlock lbHotKey;
		private TextBlock lbCount;
		private TextBlock lbCountShadow;
		public	TextBlock tbName;
		private	TextBlock tbNameShadow;
		private	TextBlock tbComments;
		public	Rectangle rtRect;
		private Border border;
		private TextBlock rtTop, rtBot;
		private Image imgSpout;
		private D3DImage																	d3dimg;
		private ScaleTransform																scaleTransform	= new ScaleTransform();
		private DispatcherTimer                                                             _StartNDIPreview;
		/// <summary>
		/// Base label texts; SetActive appends the instance count when it is above 1, e.g.
		/// 'Overlay2'.
		/// </summary>
		readonly string sTop = "Overlay";
		readonly string sBot = "Nested";
		/// <summary>
		/// Color changes are applied at the root and flow down. A call whose Sender is not this
		/// tile's parent is forwarded to the parent with Sender null, and the root applies the
		/// color and calls each child with itself as Sender. Black means no favorite, so the label
		/// hides unless a hotkey is set. The label text uses the inverted color: (200, 50, 0) gives
		/// (55, 205, 255).
		/// </summary>
		public	void SetFavorite(Color FavColor, PresetButton Sender = null)
		{
			if (Type == SPLITTER)
				return;
			if (Sender == PresetParent)
			{
				if (_MainWindow != null)
					_MainWindow.SetupChanged= true;
				_FavoriteColor				= FavColor;
				if (_FavoriteColor.R + _FavoriteColor.G + _FavoriteColor.B == 0)
				{
					if (_Hotkey == "" && _MidiHotkey == "")
						lbHotKey.Visibility	= System.Windows.Visibility.Hidden;
					else
					{
						lbHotKey.Visibility	= System.Windows.Visibility.Visible;
						_FavoriteColor		= Color.FromRgb(0, 0, 0);
						if (!grid.Children.Contains(lbHotKey))
							grid.Children.Add(lbHotKey);
					}
				}
				else
				{
					lbHotKey.Visibility		= System.Windows.Visibility.Visible;
					if (!grid.Children.Contains(lbHotKey))
						grid.Children.Add(lbHotKey);
				}
				lbHotKey.Background			= new SolidColorBrush(_FavoriteColor);
				lbHotKey.Foreground			= new SolidColorBrush(Color.FromRgb((byte)(255 - _FavoriteColor.R), (byte)(255 - _FavoriteColor.G), (byte)(255 - _FavoriteColor.B)));
				lbCount.Foreground			= lbHotKey.Foreground;
				foreach (PresetButton pt in PresetChild)
					pt.SetFavorite(FavColor, this);
			}
			else
				PresetParent.SetFavorite(FavColor);
		}
		public	Color GetFavorite()
		{
			return _FavoriteColor;
		}
		/// <summary>
		/// Sets the keyboard hotkey with '*' removed. A non-empty key is removed from other tiles
		/// through the main window, unless this tile sits in a MIDI-type favorite window. The label
		/// joins both keys, e.g. 'A / N:60 ch5', and hides when both keys are empty and no favorite
		/// color is set.
		/// </summary>
		public	void SetHotKey(string hotkey, PresetButton Sender = null)
		{
			if (Type == SPLITTER)
				return;
			hotkey							= hotkey.Replace("*",""); // star is reserved for randomize, and in case of key as star uses pipe '|' sign
			if (_MainWindow != null)
			{ 
				_MainWindow.SetupChanged	= true;
				if (hotkey != "")
				{
					if (FavWindow?.Type != MIDI)
						_MainWindow.RemoveSameHotkey(hotkey);
				}
			}
			_Hotkey							= hotkey;
			lbHotKey.Text					= _Hotkey + ((_Hotkey.Length > 0 && _MidiHotkey.Length > 0) ? " / " : "")
											  + _MidiHotkey;
			if (lbHotKey.Text.Length > 0 && lbHotKey.Visibility != System.Windows.Visibility.Visible)
			{
				SetFavorite(Color.FromRgb(0, 0, 0));
				lbHotKey.Visibility			= System.Windows.Visibility.Visible;
				if (!grid.Children.Contains(lbHotKey))
					grid.Children.Add(lbHotKey);
			}
			if (lbHotKey.Text.Length == 0 && (_FavoriteColor.R + _FavoriteColor.G + _FavoriteColor.B) == 0) 
				lbHotKey.Visibility			= System.Windows.Visibility.Hidden;
		}
		public	string GetHotKey()
		{
			return _Hotkey;
		}
		/// <summary>
		/// Same label logic for the MIDI key, without the duplicate check. ManualDrop sets it and
		/// Cleanup clears it on mapped tiles.
		/// </summary>
		public void SetMidiHotKey(string hotkey, PresetButton Sender = null)
		{
			if (Type == SPLITTER)
				return;
			hotkey							= hotkey.Replace("*", ""); // star is reserved for randomize, and in case of key as star uses pipe '|' sign
			_MidiHotkey						= hotkey;
			lbHotKey.Text					= _Hotkey + ((_Hotkey.Length > 0 && _MidiHotkey.Length > 0) ? " / " : "")
											  + _MidiHotkey;
			if (lbHotKey.Text.Length > 0 && lbHotKey.Visibility != System.Windows.Visibility.Visible)
			{
				SetFavorite(Color.FromRgb(0, 0, 0));
				lbHotKey.Visibility		= System.Windows.Visibility.Visible;
				if (!grid.Children.Contains(lbHotKey))
					grid.Children.Add(lbHotKey);
			}
			if (lbHotKey.Text.Length == 0 && (_FavoriteColor.R + _FavoriteColor.G + _FavoriteColor.B) == 0)
				lbHotKey.Visibility		= System.Windows.Visibility.Hidden;
		}
		public string GetMidiHotKey()
		{
			return _MidiHotkey;
		}
		/// <summary>
		/// The first non-blank text creates the comment block. Empty or single-space text removes
		/// the block, and does nothing when there is none. Any change marks the setup as changed.
		/// </summary>
		public	void SetComments(string Comments)
		{
			if (tbComments == null)
			{
				if (Comments == "" || Comments == " ")
					return;
			}
			if (tbComments == null)
			{
				tbComments = new TextBlock
				{
					Foreground = new SolidColorBrush(Color.FromRgb(0, 255, 0)),
					Background = new SolidColorBrush(Color.FromArgb(180, 0, 0, 0)),
					VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
					Margin = new Thickness(4, 0, 4, 4),
					HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
					FontSize = 12,
					FontWeight				= FontWeights.Bold,
					TextTrimming			= TextTrimming.CharacterEllipsis,
					TextWrapping			= TextWrapping.WrapWithOverflow,
					AllowDrop				= true,
					IsHitTestVisible		= true,
					IsEnabled				= false,
					Visibility				= System.Windows.Visibility.Visible
				};
				Panel.SetZIndex(tbComments, 3);
				ScrollViewer.SetVerticalScrollBarVisibility(tbComments, System.Windows.Controls.ScrollBarVisibility.Disabled);
				grid.Children.Add(tbComments);
			}
			tbComments.Text					= Comments;
			if (Comments == " " || Comments == "")
			{
				grid.Children.Remove(tbComments);
				tbComments = null;
			}
			if (_MainWindow != null)
				_MainWindow.SetupChanged	= true;
		}
		public	string GetComments()
		{
			if (tbComments != null)
				return tbComments.Text;
			return "";
		}
		public	bool HaveComments()
		{
			return tbComments != null;
		}
		private bool _Avail = false;
		/// <summary>
		/// Only Spout and NDI tiles react, and only to a change. On becoming unavailable, the tile
		/// shows the not-available image, SetActivePreset is called for each deck 1–4 it is active
		/// on, and both receiver threads are told to exit. The new state passes to every copy.
		/// </summary>
		public	void SetAvailable(bool Value)
		{
			if ((Type == SPOUTSPRITE || Type == NDISPRITE) && Value != _Avail)
			{
				string uri = "pack://application:,,,/NestDrop;component/image/";
				if (Value)
				{
					if (Type == SPOUTSPRITE)
						uri += "Spout.png";
					else
						uri += "Ndi.png";
					grid.Background = new ImageBrush() { ImageSource = new ImageSourceConverter().ConvertFromString(uri) as ImageSource };
				}
				else
				{
					if (Type == SPOUTSPRITE)
						uri += "SpoutNotAvail.png";
					else
						uri += "NdiNotAvail.png";
					grid.Background = new ImageBrush() { ImageSource = new ImageSourceConverter().ConvertFromString(uri) as ImageSource };
					for (int i = 1; i < Active.Length; i++)
						if (Active[i])
							_MainWindow.SetActivePreset(this, i, 4, false, true, false);
					lock (recvVarExch)
					{ 
						_exitNDIPrevThread = true;
						_exitNDIFullThread = true;
					}
				}
				foreach (PresetButton pt in PresetChild)
					pt.SetAvailable(Value);
				_Avail = Value;
			}
		}
		public	bool GetAvailable()
		{
			return _Avail;
		}
		/// <summary>
		/// Tracks activation per deck; a negative deck means the default deck. Sprites count
		/// instances: switching on adds an overlay or a nested instance, and switching off removes
		/// an overlay instance first, then a nested one. The labels show the totals over decks 1–4
		/// when above one.
		/// </summary>
		public	void SetActive(int Deck, bool Value, bool Overlay = true, PresetButton Sender = null)
		{
			if (Deck < 0)
			{
				if (FavWindow != null)
					Deck			= FavWindow.GetDeck();
				else
					Deck			= 1;
			}
			int OverlayTotal = 0, NestedTotal = 0;
			if (Type == SPRITE || Type == SPOUTSPRITE || Type == NDISPRITE)
			{
				if (Value)
				{
					if (Overlay)
						SpriteInstancesOverlay[Deck]++;
					else
						SpriteInstancesNested[Deck]++;
				}
				else if (SpriteInstancesOverlay[Deck] > 0)
					SpriteInstancesOverlay[Deck]--;
				else if (SpriteInstancesNested[Deck] > 0)
					SpriteInstancesNested[Deck]--;
				for (int i = 1; i <= 4; i++)
				{
					OverlayTotal += SpriteInstancesOverlay[i];
					NestedTotal += SpriteInstancesNested[i];
				}
				rtTop.Text					= sTop + (OverlayTotal > 1 ? OverlayTotal.ToString() : "");
				rtBot.Text					= sBot + (NestedTotal > 1 ? NestedTotal.ToString() : "");
			}
			if (Value)
			{
				if (Type == TEXT)
				{
					// Restarts the text timeout and writes the text for the deck. textId is the
					// current Unix time in milliseconds modulo 100000, so ...123456789 gives 56789
					// and each activation gets a new id.
					ActiveStrokAngle		= 0;
					rtRect.StrokeDashOffset = ActiveStrokAngle;
					var hcRegKey			= Registry.CurrentUser.CreateSubKey(@"SOFTWARE\NI\BDN\Deck" + Deck);
					hcRegKey.SetValue("textId", DateTimeOffset.Now.ToUnixTimeMilliseconds() % 100000, RegistryValueKind.DWord);
					hcRegKey.SetValue("text", PresetName);
					hcRegKey.SetValue("textEffect", _Effects);
					hcRegKey.Close();
				}
				// Only the first activation on a deck adds its brush, hooks rendering, counts a
				// preset play and starts the attached sprites. Later calls for an active deck only
				// update the instance counts and, for text, the registry.
				if (!Active[Deck])
				{
					if (_MainWindow != null)
					{
						var DeckBrush					= new SolidColorBrush(_MainWindow.FavFilter[Deck].Color);
						DeckActive.Add(DeckBrush);
						rtRect.Stroke			= DeckBrush;
					}
					rtRect.Visibility			= System.Windows.Visibility.Visible;
					rtRect.StrokeThickness		= 4;
					if (!grid.Children.Contains(rtRect))
						grid.Children.Add(rtRect);
					if (!AnimationActive)
						System.Windows.Media.CompositionTarget.Rendering += CompositionTarget_Rendering;
					AnimationActive	= true;
					if (Type == PRESET)
					{
						PlayCount++;

						// The play count shows as 'x3' only at normal speed, because otherwise
						// lbCount shows the speed.
						if (_AnimSpeed == 1)
						{ 
							lbCount.Text			= "x" + PlayCount;
							lbCountShadow.Text		= lbCount.Text;
							lbCount.Visibility		= System.Windows.Visibility.Visible;
							lbCountShadow.Visibility = System.Windows.Visibility.Visible;
							if (!grid.Children.Contains(lbCount))
							{
								grid.Children.Add(lbCount);
								grid.Children.Add(lbCountShadow);
							}
						}
						// Sprites attached to a favorite preset copy are started on the same deck,
						// each with its slot number.
						if (PresetParent != null && _MainWindow != null)
							for (int i = 0; i < Sprites.Length; i++)
								if (Sprites[i] != null)
									_MainWindow.SetActivePreset(Sprites[i], Deck, i, true, false, true);
					}
					else if (Type == SPRITE || Type == SPOUTSPRITE || Type == NDISPRITE)
					{
						if (!Overlay)
						{
							rtBot.Visibility	= System.Windows.Visibility.Visible;
							rtTop.Visibility	= System.Windows.Visibility.Hidden;
						}
						else
						{
							rtBot.Visibility	= System.Windows.Visibility.Hidden;
							rtTop.Visibility	= System.Windows.Visibility.Visible;
						}
						// NDI sprites outside favorite windows start the full-bandwidth receiver
						// when they go live on a deck.
						if (Type == NDISPRITE)
							if (FavWindow == null)
								StartFullNDI();
					}
					Active[Deck]				= true;
				}
			}
			else if (!Value && Active[Deck] && SpriteInstancesOverlay[Deck] == 0 && SpriteInstancesNested[Deck] == 0)
			{
				// Deactivation happens only once both instance counts for the deck are zero. A
				// preset removes its attached sprites from the deck. The deck's brush is found by
				// color and removed, and a single remaining brush becomes the stroke.
				if (_MainWindow != null)
				{
					if (Type == PRESET)
					{ 
						for (int i=0;i<4;i++)
							if (Sprites[i] != null)
								_MainWindow.RemoveSpriteInstance(Sprites[i], Deck, false);
					}
					if (SpriteInstancesOverlay[Deck] == 0 && SpriteInstancesNested[Deck] == 0)
					{ 
						var BrushIndex						= -1;
						foreach (SolidColorBrush b in DeckActive)
							if (b.Color == _MainWindow.FavFilter[Deck].Color)
								BrushIndex					= DeckActive.IndexOf(b);
						if (BrushIndex != -1)
							DeckActive.RemoveAt(BrushIndex);
						if (DeckActive.Count == 1)
							rtRect.Stroke			= DeckActive[0];
					}
				}
				// With no deck left, the border disappears and the render hook is removed.
				if (DeckActive.Count == 0)
				{
					rtRect.StrokeThickness			= 0;
					System.Windows.Media.CompositionTarget.Rendering -= CompositionTarget_Rendering;
					AnimationActive			= false;
				}
				// When no overlay or nested instance remains on decks 1–4, the matching label
				// hides or shows the default placement again, and its count text resets. The
				// copies are switched off for this deck too.
				if (Type == SPRITE || Type == SPOUTSPRITE || Type == NDISPRITE)
				{
					if (OverlayTotal == 0)
					{ 
						Sprites[0]					= null;
						if (_DefaultOverlay == -1)
						{ 
							rtTop.Visibility			= System.Windows.Visibility.Hidden;
						}
						else
							DefaultOverlay			= _DefaultOverlay == 1;
						rtTop.Text					= sTop;
					}
					if (NestedTotal == 0)
					{
						Sprites[3] = null;
						if (_DefaultOverlay == -1)
						{ 
							rtBot.Visibility			= System.Windows.Visibility.Hidden;
						}
						else
							DefaultOverlay			= _DefaultOverlay == 1;
						rtBot.Text					= sBot;
					}
					foreach (PresetButton pt in PresetChild)
						pt.SetActive(Deck, Value, Overlay, this);
				}
				Active[Deck]				= false;
			}
			// The dash pattern marks how many decks are active: one deck gives a plain dash, and
			// two to four decks add short dashes between the long ones. With no deck the last
			// pattern is set, and the deactivation path has already set the thickness to 0.
			if (DeckActive.Count == 1)
				rtRect.StrokeDashArray = new DoubleCollection() { 2.5 };
			else if (DeckActive.Count == 2)
				rtRect.StrokeDashArray = new DoubleCollection() { 2.5, 1.25, 1.25, 1.25, 1.25, 2.5 };
			else if (DeckActive.Count == 3)
				rtRect.StrokeDashArray = new DoubleCollection() { 2.5, 1.25, 1.25, 1.25, 1.25, 1.25, 1.25, 2.5 };
			else
				rtRect.StrokeDashArray = new DoubleCollection() { 2.5, 1.25, 1.25, 1.25, 1.25, 1.25, 1.25, 1.25, 1.25, 2.5 };
			// A copy passes the change up to its parent with itself as Sender. Only the first
			// call, the one without a Sender, sends OSC, and only for decks above 0.
			if (PresetParent != null && Sender == null)
				PresetParent.SetActive(Deck, Value, Overlay, this);
			if (Sender == null && Deck > 0)
				OscSendValue(Deck, Overlay);
		}
		/// <summary>
		/// Sends the tile state to '/Deck&lt;n&gt;/&lt;kind&gt;'. Presets send the id path, name,
		/// active flag, play count and speed; sprites send placement, effect and both instance
		/// counts; texts send the effect. Inside a favorite window the id path includes the
		/// window's OSC title. Example: preset Id 7 active on deck 2 sends '/Deck2/Preset' with
		/// '/PresetID/7', its name, 1, the play count and 1.0.
		/// </summary>
		public	void OscSendValue(int Deck, bool Overlay = false)
		{
			var DeckAddress				= "/Deck" + Deck;
			string IdPath;
			if (FavWindow?.Presets.Contains(this) ?? false)
				IdPath			= "/PresetID/" + FavWindow.OscTitle + "/" + Id;
			else
				IdPath			= "/PresetID/" + Id;
			if (Type == PRESET)
			{ 
				_MainWindow.OscSend(new Rug.Osc.OscMessage(DeckAddress + "/Preset", IdPath, PresetName, (Active[Deck] ? 1 : 0), PlayCount, (float)AnimSpeed));
			}
			else if (Type == SPRITE || Type == SPOUTSPRITE || Type == NDISPRITE)
			{ 
				_MainWindow.OscSend(new Rug.Osc.OscMessage(DeckAddress + "/Sprite", IdPath, PresetName, (Active[Deck] ? 1 : 0), Overlay ? "Overlay" : "Nested", Effects, SpriteInstancesOverlay[Deck], SpriteInstancesNested[Deck]));
			}
			else if (Type == TEXT)
			{
				_MainWindow.OscSend(new Rug.Osc.OscMessage(DeckAddress + "/Text", IdPath, PresetName, (Active[Deck] ? 1 : 0), Effects));
			}
		}
		/// <summary>
		/// Runs a setting tile's transition. Starting it stops every other animating tile in the
		/// same favorite window, so one setting runs there at a time, and records the play index
		/// unless random play is on. Ctrl or HardCut gives 0.05 s. Otherwise the deck's transit
		/// time is used, or the captured time when a Time capture exists: 2.5 gives a 2500 ms
		/// border countdown while the deck's ControlsTransit runs the change.
		/// </summary>
		public	void SettingActive(int Deck, bool Value, bool HardCut = false)
		{
			if (_MainWindow == null)
				return;
			if (Value)
			{
				if (FavWindow != null)
				{
					foreach (PresetButton pt in FavWindow.Presets)
						if (pt.AnimationActive)
							pt.SettingActive(0, false, false);
					if (!_MainWindow.random)
						FavWindow.PlayIndex					= FavWindow.Presets.IndexOf(this);
				}
				if (Deck < 0)
				{
					if (FavWindow != null)
						Deck							= FavWindow.GetDeck();
					else
						Deck							= 1;
				}
				rtRect.Stroke							= new SolidColorBrush(_MainWindow.FavFilter[Deck].Color);
				rtRect.StrokeThickness					= 4;
				rtRect.StrokeDashArray					= new DoubleCollection() { 24, 0 };
				if (!AnimationActive)
					System.Windows.Media.CompositionTarget.Rendering += CompositionTarget_Rendering;
				AnimationActive							= true;
				ActiveStrokAngle						= 0;

				bool IsHardCut									= (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl)) | HardCut;
				double Seconds								= IsHardCut ? 0.05 : _MainWindow.Decks[Deck].TransitTime;
				if (SetCaps[0] != null && !IsHardCut)
					Seconds									= SetCapEff[0];
				_Duration								= new TimeSpan(0, 0, 0, 0, (int)(Seconds * 1000));
				_Start									= DateTime.Now;
				_MainWindow.Decks[Deck].ControlsTransit(this, IsHardCut);
			}
			else
			{
				// Stopping restores the idle white frame and removes the render hook.
				rtRect.StrokeThickness					= 2;
				rtRect.StrokeDashArray					= null;
				rtRect.Stroke							= new SolidColorBrush(Colors.White);
				System.Windows.Media.CompositionTarget.Rendering -= CompositionTarget_Rendering;
				AnimationActive							= false;
			}
		}
		/// <summary>
		/// Loads the thumbnail once, for preset and image sprite tiles only. Presets use the .jpg
		/// beside the file, sprites the file itself, scaled to 100×100. A missing file shows a
		/// question mark and forces the name to show. The result is shared with every copy, and a
		/// MIDI tile holding a copy as its thumbnail gets that copy's HavePreview and name state.
		/// Hiding sets a black brush; either way the background is frozen.
		/// </summary>
		public void ShowPreview(bool Value)
		{
			if (Value)
			{
				if (!PreviewShowed && (Type == SPRITE || Type == PRESET))
				{
					string FileToLoad;
					if (Type == PRESET)
						FileToLoad			= Path.ChangeExtension(FileNamePath, "jpg");
					else
						FileToLoad			= FileNamePath;
					FileToLoad				= Path.GetFullPath(FileToLoad);
					if (FileToLoad.Length >= 258)
						FileToLoad			= @"\\?\" + FileToLoad;
					if (File.Exists(FileToLoad))
					{ 
						var r				= new ImageBrush();
						r.ImageSource		= ToBitmapSource(FileToLoad, 100, 100);
						grid.Background		= r;
						HavePreview			= true;
						ShowName(_MainWindow.ShowName);
					}
					else
					{
						string uri			= @"pack://application:,,,/NestDrop;component/image/QuestionSmall.png";
						grid.Background		= new ImageBrush() { ImageSource = new ImageSourceConverter().ConvertFromString(uri) as ImageSource };
						ShowName(true);
					}
					foreach (PresetButton b in PresetChild)
					{
						b.PreviewShowed		= PreviewShowed;
						b.grid.Background	= grid.Background;
						b.grid.Background.Freeze();
						b.HavePreview		= HavePreview;
						if (b.IsMidiThumb)
						{ 
							var pr			= VisualTreeHelper.GetParent(b);
							while (pr != null && !(pr is PresetButton))
								pr			= VisualTreeHelper.GetParent(pr);
							if (pr != null)
							{ 
								((PresetButton)pr).HavePreview		= HavePreview;
								((PresetButton)pr).ShowName(IsNameShowed());
							}
						}
						b.ShowName(IsNameShowed());
					}
					PreviewShowed			= true;
				}
			}
			else
			{
				if (PreviewShowed)
				{
					PreviewShowed			= false;
					grid.Background			= new SolidColorBrush(Colors.Black);
				}
			}
			grid.Background.Freeze();
		}
		/// <summary>
		/// Decodes with System.Drawing and stretches to exactly width × height without keeping the
		/// aspect ratio. It then encodes again as JPEG in memory and loads that with OnLoad
		/// caching, so the streams can be disposed before returning. Freezing lets the image cross
		/// threads.
		/// </summary>
		public static BitmapSource ToBitmapSource(string source, int width, int height)
        {
			using (var memoryStream = new MemoryStream())
			using (var source2 = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
			using (var bitmap = new System.Drawing.Bitmap(source2))
			using (var resizedBitmap = new System.Drawing.Bitmap(bitmap, width, height))
			{
				resizedBitmap.Save(memoryStream, ImageFormat.Jpeg);
				memoryStream.Position	= 0;
				var bitmapImage			= new BitmapImage();
				bitmapImage.BeginInit();
				bitmapImage.StreamSource	= memoryStream;
				bitmapImage.CacheOption		= BitmapCacheOption.OnLoad;
				bitmapImage.EndInit();
				bitmapImage.Freeze();
				return bitmapImage;
			}
		}
		/// <summary>
		/// Async form of ShowPreview. A copy hands the load to its root and returns without
		/// waiting. PreviewShowed is set before the await, so a second call during loading does not
		/// start another load. Decoding runs on the thread pool through ToBitmapSourceAsync.
		/// </summary>
		public async Task ShowPreviewAsync(bool Value)
		{
			if (Value)
			{
				if (!PreviewShowed && (Type == SPRITE || Type == PRESET))
				{
					if (PresetParent != null)
					{
						_ = PresetParent.ShowPreviewAsync(Value);
						return;
					}
					PreviewShowed		= true;
					string FileToLoad;
					if (Type == PRESET)
						FileToLoad		= Path.ChangeExtension(FileNamePath, "jpg");
					else
						FileToLoad		= FileNamePath;
					FileToLoad			= Path.GetFullPath(FileToLoad);
					if (FileToLoad.Length >= 258)
						FileToLoad		= @"\\?\" + FileToLoad;
					if (File.Exists(FileToLoad))
					{
						grid.Background	= new ImageBrush(await ToBitmapSourceAsync(FileToLoad, 100, 100));
						HavePreview		= true;
						ShowName(_MainWindow.ShowName);
					}
					else
					{
						string uri		= @"pack://application:,,,/NestDrop;component/image/QuestionSmall.png";
						grid.Background	= new ImageBrush() { ImageSource = new ImageSourceConverter().ConvertFromString(uri) as ImageSource };
						ShowName(true);
						HavePreview		= false;
					}
					foreach (PresetButton b in PresetChild)
					{
						b.PreviewShowed	= PreviewShowed;
						b.grid.Background = grid.Background;
						b.grid.Background.Freeze();
						b.HavePreview	= HavePreview;
						if (b.IsMidiThumb)
						{
							var pr		= VisualTreeHelper.GetParent(b);
							while (pr != null && !(pr is PresetButton))
								pr		= VisualTreeHelper.GetParent(pr);
							if (pr != null)
							{
								((PresetButton)pr).HavePreview = HavePreview;
								((PresetButton)pr).ShowName(IsNameShowed());
							}
						}
						b.ShowName(IsNameShowed());
					}
				}
			}
			else
			{
				if (PreviewShowed)
				{
					PreviewShowed		= false;
					grid.Background		= new SolidColorBrush(Colors.Black);
				}
			}
			grid.Background.Freeze();
		}
		/// <summary>
		/// Same conversion as ToBitmapSource, run on the thread pool through Task.Run. The result
		/// is frozen, so the UI thread can use it.
		/// </summary>
		public static Task<BitmapSource> ToBitmapSourceAsync(string source, int width, int height)
		{
			return Task.Run<BitmapSource>(() =>
			{
				using (var source2 = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
				using (var bitmap = new System.Drawing.Bitmap(source2))
				using (var resizedBitmap = new System.Drawing.Bitmap(bitmap, width, height))
				using (var memoryStream = new MemoryStream())
				{
					resizedBitmap.Save(memoryStream, ImageFormat.Jpeg);
					memoryStream.Position	= 0L;
					var bitmapImage			= new BitmapImage();
					bitmapImage.BeginInit();
					bitmapImage.StreamSource	= memoryStream;
					bitmapImage.CacheOption		= BitmapCacheOption.OnLoad;
					bitmapImage.EndInit();
					bitmapImage.Freeze();
					return bitmapImage;
				}
			});
		}
		public bool IsPreviewShowed()
		{
			return PreviewShowed;
		}
		private bool PreviewShowed				= false;
		private bool LivePreviewShowed			= false;
		public	bool HavePreview				= false;
		/// <summary>
		/// Splitter, Spout, NDI, text and setting tiles, and MIDI tiles with an Id of 0x10000 or
		/// above, keep their name state. Other tiles show the name when asked or when there is no
		/// picture, and MIDI thumbnails never show it. Wrapping for names over 15 characters and
		/// the ellipsis for names over 55 are set only when the blocks are first added. The
		/// children follow this tile's result.
		/// </summary>
		public	void ShowName(bool Value)
		{
			if (Type == SPLITTER || Type == SPOUTSPRITE || Type == NDISPRITE || Type == TEXT || (Type == SETTING) || (Type == MIDI && Id >= 0x10000))
				return;
			tbName.Visibility					= (Value || !HavePreview) && !IsMidiThumb ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
			tbNameShadow.Visibility				= tbName.Visibility;
			if (tbName.Visibility == System.Windows.Visibility.Visible)
			{
				if (!grid.Children.Contains(tbName))
				{
					grid.Children.Add(tbName);
					grid.Children.Add(tbNameShadow);
					if (PresetName.Length > 15)
					{ 
						tbName.TextWrapping				= TextWrapping.WrapWithOverflow;
						tbNameShadow.TextWrapping		= tbName.TextWrapping;
						if (PresetName.Length > 55)
						{ 
							tbName.TextTrimming			= System.Windows.TextTrimming.CharacterEllipsis;
							tbNameShadow.TextTrimming	= tbName.TextTrimming;
						}
					}
				}
			}
			foreach (PresetButton b in PresetChild)
				b.ShowName(IsNameShowed());
		}
		/// <summary>
		/// Renames preset, image sprite and MIDI tiles. A tile applies the change when it is a root
		/// or the call comes from its parent, then passes the change to its copies. A name that
		/// cannot be parsed as a path falls back to the raw text.
		/// </summary>
		public	void ChangeFileName(object sender, string FileName)
		{
			if (Type != PRESET && Type != SPRITE && Type != MIDI)
				return;
			if (PresetParent == null || sender == PresetParent)
			{
				var Separator						= new string[] { "===" };
				try
				{
					PresetName				= System.IO.Path.GetFileNameWithoutExtension(FileName).Split(Separator, StringSplitOptions.None)[0];
				}
				catch
				{
					PresetName				= FileName;
				}
				FileNamePath				= FileName;
				ShowName(true);
			}
			foreach (PresetButton b in PresetChild)
				b.ChangeFileName(this, FileName);
		}
		public	bool IsNameShowed()
		{
			return tbName.Visibility == System.Windows.Visibility.Visible;
		}
		/// <summary>
		/// Deck used when no deck is given: the favorite window's deck, or 1 outside favorite
		/// windows.
		/// </summary>
		public	int GetDefaultDeck()
		{
			if (FavWindow != null)
				return FavWindow.GetDeck();
			return 1;
		}
		#endregion MyFavWin
	}
}
