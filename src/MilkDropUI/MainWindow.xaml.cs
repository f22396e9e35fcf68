/*
 * Scans the preset and sprite folders into named categories of buttons, lays those categories out
 * as rows of buttons that fit the window width, and loads setup and queue files. LoadPresetFiles
 * fills Presets (id to button), PresetDic (file path to id), PresetWraps (category to its buttons)
 * and PresetWrapCats (category display order). UpdatePresetLibrary reads those collections, builds
 * a header panel for each category once in PresetCatButtons, and rebuilds LibraryRows for WP on
 * every call. LoadConfigFiles either replaces the whole setup from one XML file, running
 * UnloadQueueWindows, ReadConfigFile and UpdatePresetLibrary in that order, or adds queue windows
 * from several files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MilkDropUI
{

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        #region Load presets

        /// <summary>
        /// Runs two passes that share one id counter: presets under PresetPath, then images under
        /// SpritesPath. Each file becomes a PresetButton. A new category starts whenever the first
        /// folder level under the root changes, and a folder button is added whenever the file's
        /// folder changes within it.
        /// </summary>
        private void LoadPresetFiles()
        {
            // Next button id. It is not reset between passes, so sprite ids continue after preset
            // ids, and at the end it equals Presets.Count.
            int curbuttons = 0;
            DirectoryInfo presets = new(PresetPath);
            IEnumerable<string> allFiles = [];
            Presets = [];
            PresetDic = [];

            // init
            List<PresetButton> LastPresetsList;
            // Receives the buttons being made. It starts as the "--- Presets ---" list, so files
            // lying directly in the root folder land there.
            LastPresetsList = [];

            if (presets.Exists)
            {
                try
                {
                    // The loop below notices a new folder only by comparing each file's folder
                    // with the previous file's, so it depends on this ordering keeping a folder's
                    // files together.
                    allFiles = Directory.EnumerateFiles(PresetPath, "*.milk?", SearchOption.AllDirectories)
                                        .OrderBy(f => f, PathComparer);
                }
                catch
                { }

                if (allFiles.Any() == true)
                {
                    List<string> sprites = [];
                    try
                    {
                        // The sprites are counted too, so the collections are sized for all items.
                        sprites = [.. Directory.EnumerateFiles(SpritesPath, "*.jpg", SearchOption.AllDirectories)];
                        sprites.AddRange([.. Directory.EnumerateFiles(SpritesPath, "*.png", SearchOption.AllDirectories)]);
                    }
                    catch { }

                    // Both passes add to Presets and PresetDic, so capacity covers presets plus
                    // sprites. Only the sprite count was needed, so the list is emptied right
                    // after.
                    Presets = new(allFiles.Count() + sprites.Count);
                    PresetDic = new(allFiles.Count() + sprites.Count);
                    sprites.Clear();

                    // Drops the last character of PresetPath. With a PresetPath of "C:\P\", this
                    // gives "C:\P", the directory name of root files, and those files skip the
                    // folder step. The slicing below also needs that trailing separator, so that
                    // the relative path starts with the folder name.
                    string lastpath = PresetPath[..^1];
                    // Segments of the previous file's folder relative to the root. The starting
                    // value only has to differ from the first real folder name.
                    string[] lastdirs = ["Base"];

                    // The root category is registered before any folder category, so it comes
                    // first in PresetWrapCats.
                    PresetWraps.Add("--- Presets ---", LastPresetsList);
                    PresetWrapCats.Add("--- Presets ---");//Added so categories order remained fixed
                    foreach (string ifile in allFiles)
                    {
                        string curpath = Path.GetDirectoryName(ifile);
                        // Root files fail the length test; files in the same folder as the
                        // previous file fail the second test.
                        if ((curpath.Length > PresetPath.Length) && (curpath != lastpath))
                        {
                            // For example, "C:\P\Cat\Sub" with PresetPath "C:\P\" gives ["Cat",
                            // "Sub"].
                            string[] curdirs = curpath[PresetPath.Length..].Split(Path.DirectorySeparatorChar);
                            // A different first segment means a new top-level folder, so a
                            // ">"-prefixed category is opened and becomes the target list.
                            if (curdirs[0] != lastdirs[0])
                            {
                                // Capacity only: the number of presets anywhere under this
                                // top-level folder.
                                int buttons = Directory.EnumerateFiles(PresetPath + Path.DirectorySeparatorChar + curdirs[0], "*.milk?", SearchOption.AllDirectories).Count();
                                PresetWraps.Add(">" + curdirs[0], LastPresetsList = new List<PresetButton>(buttons));
                                PresetWrapCats.Add(">" + curdirs[0]);//Added so categories order remained fixed
                                // When the first folder reached in a category is nested, a folder
                                // button built from its second segment comes before its files.
                                if (curdirs.Length > 1)
                                {
                                    // up level
                                    PresetButton b = new(curpath + Path.DirectorySeparatorChar, null, curdirs[1]);
                                    b._MainWindow = this;
                                    b.Id = curbuttons;
                                    Presets.Add(curbuttons, b);
                                    LastPresetsList.Add(b);
                                    curbuttons++;
                                }
                            }
                            else
                            {
                                // up level
                                PresetButton b = new(curpath + Path.DirectorySeparatorChar, lastdirs.Length > 1 ? lastdirs[^1] : null, curdirs[^1]);
                                b._MainWindow = this;
                                b.Id = curbuttons;
                                Presets.Add(curbuttons, b);
                                LastPresetsList.Add(b);
                                curbuttons++;
                            }

                            // Remembers this folder so the next file can be compared with it.
                            lastdirs = (string[])curdirs.Clone();
                            lastpath = curpath;
                        }
                        // preset
                        PresetButton bb = new(ifile, curbuttons, 1, this);
                        Presets.Add(curbuttons, bb);
                        LastPresetsList.Add(bb);
                        string presetPath = bb.FileNamePath;
                        // If two buttons share a FileNamePath, PresetDic keeps the first id; the
                        // later button is still listed in its category.
                        if (!PresetDic.ContainsKey(presetPath))
                        {
                            PresetDic.Add(presetPath, curbuttons);
                        }

                        curbuttons++;
                    }
                }
            }
            // ProMode 1 adds only the Spout header, 2 adds Spout and NDI, and 0 adds neither.
            // Their lists stay empty because these categories show DPSpout and DPNdi instead of
            // buttons.
            if (ProMode > 0)//Header outside of file found statement so it appears even if there are none
            {
                PresetWraps.Add("--- Spout Sprites ---", LastPresetsList = []);
                PresetWrapCats.Add("--- Spout Sprites ---");//Added so categories order remained fixed
                if (ProMode == 2)
                {
                    PresetWraps.Add("--- NDI Sprites ---", LastPresetsList = []);
                    PresetWrapCats.Add("--- NDI Sprites ---");
                }
            }
            // Sprite pass. It mirrors the preset pass, with ">>" category names and button ids
            // continuing from curbuttons.
            if (new DirectoryInfo(SpritesPath).Exists == true)
            {
                try
                {
                    // The extension filter is case-insensitive, so ".PNG" and ".Jpg" are included.
                    // If enumeration fails, the method returns and no image category is added.
                    allFiles = Directory.EnumerateFiles(SpritesPath, "*.*", SearchOption.AllDirectories)
                                        .Where(f => f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                                        .OrderBy(f => f, PathComparer);
                }
                catch { return; }

                if (allFiles.Any() == true)
                {
                    //SPRITES
                    string lastpath = SpritesPath[..^1];
                    string[] lastdirs = ["Base"];

                    // Unlike the Spout and NDI headers, this header is only added when at least
                    // one image was found.
                    PresetWraps.Add("--- Image Sprites ---", LastPresetsList = []);
                    PresetWrapCats.Add("--- Image Sprites ---");//Added so categories order remained fixed
                    foreach (string ifile in allFiles)
                    {
                        string curpath = Path.GetDirectoryName(ifile);
                        if ((curpath.Length > SpritesPath.Length) && (curpath != lastpath))
                        {
                            string[] curdirs = curpath[SpritesPath.Length..].Split(Path.DirectorySeparatorChar);
                            if (curdirs[0] != lastdirs[0])
                            {
                                // Capacity only. It counts every file under the folder, not just
                                // images.
                                int buttons = Directory.EnumerateFiles(SpritesPath + Path.DirectorySeparatorChar + curdirs[0], "*.*", SearchOption.AllDirectories).Count();
                                // The ">>" prefix keeps sprite folder names apart from preset
                                // folders with the same name. Header labels strip every ">", so
                                // both look alike on screen.
                                PresetWraps.Add(">>" + curdirs[0], LastPresetsList = new List<PresetButton>(buttons));
                                PresetWrapCats.Add(">>" + curdirs[0]);//Added so categories order remained fixed
                                if (curdirs.Length > 1)
                                {
                                    // up level
                                    PresetButton bb = new(curpath + Path.DirectorySeparatorChar, null, curdirs[1]);
                                    bb._MainWindow = this;
                                    bb.Id = curbuttons;
                                    Presets.Add(curbuttons, bb);
                                    LastPresetsList.Add(bb);
                                    curbuttons++;
                                }
                            }
                            else
                            {
                                // up level
                                PresetButton bb = new(curpath + Path.DirectorySeparatorChar, lastdirs.Length > 1 ? lastdirs[^1] : null, curdirs[^1]);
                                bb._MainWindow = this;
                                bb.Id = curbuttons;
                                Presets.Add(curbuttons, bb);
                                LastPresetsList.Add(bb);
                                curbuttons++;
                            }

                            lastdirs = (string[])curdirs.Clone();
                            lastpath = curpath;
                        }
                        // preset
                        PresetButton b = new(ifile, curbuttons, 2, this);

                        // Keyed by the shared counter, so a sprite id never collides with a preset
                        // id.
                        Presets.Add(curbuttons, b);
                        LastPresetsList.Add(b);
                        string filePath = b.FileNamePath;
                        // Same first-wins rule for duplicate paths as in the preset pass.
                        if (!PresetDic.ContainsKey(filePath))
                        {
                            PresetDic.Add(filePath, curbuttons);
                        }

                        curbuttons++;
                    }
                    //SPRITES
                }
            }
        }

        #endregion

        #region update library

        /// <summary>
        /// Rebuilds LibraryRows from PresetWrapCats, PresetWraps and PresetCatButtons. Each open
        /// category gets its header followed by rows of up to `columns` visible buttons; closed
        /// ones get only their header.
        /// </summary>
        public void UpdatePresetLibrary() //redoes rows to correspond with preset files that already exist
        {
            // Emptying the old button rows detaches the PresetButtons. A WPF element can have only
            // one parent, so adding a button that is still inside an old row to a new row would
            // throw. Header panels are not tagged "Main" and keep their children.
            foreach (Panel item in LibraryRows)
            {
                if ((string)item.Tag == "Main" && item is not WrapPanel)
                {
                    item.Children.Clear();
                    
                }
            }
            LibraryRows.Clear();

            // Each button slot is 100 wide. For example, a width of 1240 with a SCROLL_WIDTH of 40
            // gives 12 columns.
            int columns = ((int)Math.Max(this.ActualWidth, this.Width) - SCROLL_WIDTH) / 100;

            // Zero columns would make the modulo in the row loop divide by zero.
            if (columns == 0)
            {
                return;
            }

            // init vars
            string CatString = "pack://application:,,,/NestDrop;component/image/CatOpen.png";
            StackPanel row;
            row = new()
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Height = 100,
                Tag = "Main"
            };

            // Moves Spout (and NDI, if present) to the front or away from it, depending on
            // SpoutFirst. This is only done when there are more than two categories.
            int IndexSpout = PresetWrapCats.IndexOf("--- Spout Sprites ---");
            if (IndexSpout > -1 && PresetWrapCats.Count > 2)
            {
               

                // Both are inserted at index 0, NDI first and then Spout, so the result starts
                // with Spout, NDI.
                if (IndexSpout != 0 && SpoutFirst == true)
                {
                    if (PresetWrapCats.Contains("--- NDI Sprites ---"))
                    {
                        PresetWrapCats.Remove("--- NDI Sprites ---");
                        PresetWrapCats.Insert(0, "--- NDI Sprites ---");
                    }
                    PresetWrapCats.Remove("--- Spout Sprites ---");
                    PresetWrapCats.Insert(0, "--- Spout Sprites ---");
                }
                else if (IndexSpout == 0 && SpoutFirst == false)
                {
                    // Each one is reinserted before the Image Sprites header, or at the end
                    // when there is none. For example, [Spout, NDI, Presets, >A, Image, >>B]
                    // becomes [Presets, >A, NDI, Spout, Image, >>B].
                    if (PresetWrapCats.Contains("--- NDI Sprites ---"))
                    {
                        PresetWrapCats.Remove("--- NDI Sprites ---");
                        int indexNDI = PresetWrapCats.IndexOf("--- Image Sprites ---");
                        if (indexNDI < 0) indexNDI = PresetWrapCats.Count;
                        PresetWrapCats.Insert(indexNDI, "--- NDI Sprites ---");
                    }
                    PresetWrapCats.Remove("--- Spout Sprites ---");
                    int index = PresetWrapCats.IndexOf("--- Image Sprites ---");
                    if (index < 0) index = PresetWrapCats.Count;
                    PresetWrapCats.Insert(index, "--- Spout Sprites ---");
                }
            }

            // Headers are built only once and reused by later calls, so their open/closed Tag and
            // lock buttons survive rebuilds. The loop below looks up every name in PresetWrapCats
            // in this dictionary.
            if (PresetCatButtons.Count == 0)      // create headers for each category
            {
                Label catLabel;
                System.Windows.Controls.Image catImage;
                StackPanel catPanel;
                foreach (string c in PresetWraps.Keys)
                {
                    // Top-level headers contain "--- " and get the larger bold italic style.
                    // Folder categories start with ">" or ">>".
                    bool catHeader = c.Contains("--- ");
                    // The label drops ">" and "---": ">>Birds" shows as "Birds", and "--- Presets
                    // ---" shows as " Presets ".
                    catLabel = new()
                    {
                        Content = c.Replace(">", "").Replace("---", ""),
                        Tag = c,
                        FontSize = catHeader ? 25 : 22,
                        FontWeight = catHeader ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Regular,
                        FontStyle = catHeader ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal,
                        Foreground = new SolidColorBrush(System.Windows.Media.Colors.White)
                    };
                    catLabel.PreviewMouseDown += CatLabel_PreviewMouseDown;
                    catLabel.MouseMove += CatLabel_OnMouseMove;

                    catPanel = new()
                    {
                        Orientation = System.Windows.Controls.Orientation.Horizontal,
                    };

                    catImage = new();

                    // The icon is square and matches the label's font size, so it is 25 for
                    // top-level headers and 22 for folder headers.
                    catImage.Source = new ImageSourceConverter().ConvertFromString(CatString) as ImageSource;
                    catImage.Height = catLabel.FontSize;
                    catImage.Width = catImage.Height;
                    // Carries the category key, so the click handlers know which category was
                    // toggled.
                    catImage.Tag = catLabel.Tag;

                    catImage.MouseLeftButtonUp += CatButton_Click;
                    catImage.MouseRightButtonUp += CatButton_RightClick;

                    catPanel.Children.Add(catImage);
                    catPanel.Children.Add(catLabel);

                    // Every category starts open. The row loop reads this Tag to decide whether to
                    // show the category's buttons.
                    catPanel.Tag = "CatOpen";
                    // Only the Presets and Image Sprites headers get a lock button. Its Tag,
                    // "presets" or "sprites", tells the shared click handler which library it
                    // controls.
                    if (c == "--- Presets ---")
                    {
                        // Presets Lock Button
                        Button LockButton = new();
                        System.Windows.Controls.Image LockImage = new();
                        LockImage.Source = new BitmapImage(new Uri("pack://application:,,,/NestDrop;component/image/lock.png"));
                        LockButton.Height = catLabel.FontSize;
                        LockButton.Width = LockButton.Height;
                        // A green background marks the locked state; unlocked has no background.
                        LockButton.Background = bPresetsLock ? new SolidColorBrush(System.Windows.Media.Colors.Green) : null;
                        LockButton.Content = LockImage;
                        LockButton.BorderBrush = null;
                        LockButton.Tag = "presets";
                        LockButton.ToolTip = "Lock the Presets in Library, unlock to rename, move or copy them";

                        LockButton.Click += PresetButtonLock_Click;
                        catPanel.Children.Add(LockButton);
                        catPanel.Drop += SP_Drop;
                    }
                    else if (c == "--- Image Sprites ---")
                    {
                        // Image Sprites Lock Button
                        Button LockButton = new();
                        System.Windows.Controls.Image LockImage = new();
                        LockImage.Source = new BitmapImage(new Uri("pack://application:,,,/NestDrop;component/image/lock.png"));
                        LockButton.Height = catLabel.FontSize;
                        LockButton.Width = LockButton.Height;
                        LockButton.Background = bSpritesLock ? new SolidColorBrush(System.Windows.Media.Colors.Green) : null;
                        LockButton.Content = LockImage;
                        LockButton.BorderBrush = null;
                        LockButton.Tag = "sprites";
                        LockButton.ToolTip = "Lock the Image Sprites in Library, unlock to rename, move or copy them";

                        LockButton.Click += PresetButtonLock_Click;
                        catPanel.Children.Add(LockButton);
                        catPanel.Drop += SP_Drop;
                    }
                    else if (c == "--- NDI Sprites ---")
                    {
                        // The NDI header is built but hidden. It has no drop handler, unlike all
                        // the others except Spout.
                        catPanel.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        catPanel.Drop += SP_Drop;
                    }

                    PresetCatButtons.Add(c, catPanel);
                }

                // Both are hidden on the first build.
                DPSpout.Visibility = Visibility.Collapsed;
                DPNdi.Visibility = Visibility.Collapsed;
            }

            // construct rows in LibraryRows and show
            bool catOpened = false;
            // catOpened carries over from the last top-level header. The ">" and ">>" folder
            // categories that follow a closed top-level header are skipped entirely.
            foreach (var c in PresetWrapCats)
            {
                // A closed top-level header is shown alone. An open one is added in the block
                // below, together with its contents.
                if (c.StartsWith("--- "))
                {
                    catOpened = (string)PresetCatButtons[c].Tag == "CatOpen";
                    if (!catOpened)
                    {
                        LibraryRows.Add(PresetCatButtons[c]);
                    }
                }

                // Reached by an open top-level header and by every folder category under it. Each
                // one adds its header, and its buttons only if its own panel is open.
                if (catOpened == true)
                {
                    LibraryRows.Add(PresetCatButtons[c]);
                    if ((string)PresetCatButtons[c].Tag == "CatOpen")
                    {
                        if (c == "--- Spout Sprites ---")
                        {
                            LibraryRows.Add(DPSpout);
                        }
                        else if (c == "--- NDI Sprites ---")
                        {
                            LibraryRows.Add(DPNdi);
                        }
                        else
                        {
                            // Counts only visible buttons, so hidden ones take no slot in a row.
                            int SPnum = 0;
                            // create more rows
                            row = new StackPanel()
                            {
                                Orientation = System.Windows.Controls.Orientation.Horizontal,
                                Height = 100,
                                Tag = "Main"
                            };
                            // A transparent brush, unlike a null background, makes the empty part
                            // of the row hit-testable, so drops there reach SP_Drop.
                            row.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0, 0, 0, 0));

                            foreach (PresetButton pb in PresetWraps[c])
                            {
                                if (pb.Visibility == Visibility.Visible)
                                {
                                    row.Children.Add(pb);
                                    SPnum++;
                                    // Full rows are flushed every `columns` buttons. With 12
                                    // columns, 25 visible buttons give rows of 12, 12 and 1.
                                    if ((SPnum) % columns == 0)
                                    {
                                        LibraryRows.Add(row);
                                        row.Drop += SP_Drop;
                                        row = new StackPanel()
                                        {
                                            Orientation = System.Windows.Controls.Orientation.Horizontal,
                                            Height = 100,
                                            Tag = "Main"
                                        };
                                        row.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0, 0, 0, 0));
                                    }
                                }
                            }

                            // The last, partly filled row. It is skipped when the count divides
                            // evenly, so no empty row is added.
                            if (row.Children.Count > 0)
                            {
                                LibraryRows.Add(row);

                                row.Drop += SP_Drop;

                            }
                        }

                    }
                }
            }
            
            WP.ItemsSource = LibraryRows; // displays it all
            WP.Visibility = Visibility.Visible;
            // Records the column count these rows were built for.
            OldColumns = columns;
        }
        #endregion

        #region Setup XML Loader
        /// <summary>
        /// Does nothing for an empty array. The render timer is stopped for the whole load and
        /// restarted on every exit path, including Cancel.
        /// </summary>
        private void LoadConfigFiles(string[] files)
        {
            if (files.Count() == 0) return;

            _RenderTimer.Stop();

            using (new WaitCursor())
            {
                // One file with neither Ctrl key held replaces the whole setup. Several files, or
                // holding Ctrl, only add queue windows from each XML file. A single non-XML file
                // does nothing.
                if (files.Count() == 1 && !Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl))
                {
                    if (Path.GetExtension(files[0]).ToLower() == ".xml")
                    {
                        if (SetupChanged == true)
                        {

                            // Topmost is raised for the duration of the question and cleared on
                            // every answer.
                            Topmost = true;
                            MessageBoxResult Result = System.Windows.MessageBox.Show("Setup changed, save before opening a new Setup ?", "SAVE and OPEN", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Cancel, MessageBoxOptions.DefaultDesktopOnly);
                            // Cancel keeps the current setup. The return is inside the using
                            // block, so the wait cursor is still disposed.
                            if (Result == MessageBoxResult.Cancel)
                            {
                                Topmost = false;
                                _RenderTimer.Start();
                                return; // Well they asked for it :)
                            }
                            else if (Result == MessageBoxResult.Yes)
                            {
                                // Yes saves to the current setup file first; No continues and
                                // discards the unsaved changes.
                                WriteConfigFile(CurrentSettingFileName);
                            }
                            Topmost = false;
                        }
                        // The old favourite windows are closed before the new file is read. After
                        // that the same file feeds the settings, the queue windows and the library
                        // rows, in that order.
                        UnloadQueueWindows();
                        ReadConfigFile(files[0]);
                        LoadQueueWindow(files[0]);
                        AddTrashWindow();
                        UpdatePresetLibrary();
                        LoadDeckSettingQueue();

                        SendExternalValue(true);


                        // Starts at 1, so deck 0 never gets a projector window opened here.
                        for (var i = 1; i < Decks.Count(); i++)
                        {
                            OpenProjector(i);
                        }

                        // The freshly loaded setup counts as unchanged, so the next load does not
                        // ask to save.
                        SetupChanged = false;
                    }
                }
                else
                {
                    foreach (string file in files)
                    {
                        if (Path.GetExtension(file).ToLower() == ".xml")
                        {
                            LoadQueueWindow(file);
                        }
                    }
                }
            }
            _RenderTimer.Start();
        }
        #endregion

        #region unload
        // empties all favorites and whatnot for new setup
        private void UnloadQueueWindows()
        {
            // The loop walks a copy, so it stays valid even if closing a window changes
            // FavoriteWinList.
            FavoriteWin[] queueWindows = new FavoriteWin[FavoriteWinList.Count];
            FavoriteWinList.CopyTo(queueWindows);
            foreach (FavoriteWin fw in queueWindows)
            {
                fw.ClearAndClose(false);
            }

            FavoriteWinList.Clear();
            // Ids run from 0 to Presets.Count - 1, so Presets.Count is an id that no button holds.
            PreviewLoaded = Presets.Count;
            PresetNameLoaded = Presets.Count;
        }
        #endregion


    }
}
