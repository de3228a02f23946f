/*
 * Turns typed text into a styled image that can be shown, copied, printed, saved or handed to
 * another window. The settings for font, size, bold and similar flags, colours, frame shape and
 * vertical layout are read from the controls and rendered as separate bitmaps: the text, a
 * border-coloured copy, a shadow copy and the frame. BitmapDraw stacks these into rtbE, which Img1
 * shows. Control changes only start a 500 ms DispatcherTimer, and its tick runs Text_Changed to
 * redraw everything. Settings are kept as Shift_JIS line files. When the program is started with a
 * keyword argument, closing the window writes the image under AppData and sends a WM_COPYDATA
 * notice to a window found by its title.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;


namespace solrara
{
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Returns the top-level window handle as an int, 0 when no window has the given title;
        /// Message_Send casts it back to IntPtr.
        /// </summary>
        [DllImport("User32.dll")]
        public static extern int FindWindow(string lpClassName, string lpWindowName);

        /// <summary>
        /// Declared with the ref COPYDATASTRUCT overload so the struct is marshalled by pointer, as
        /// WM_COPYDATA expects for lParam.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

        /// <summary>
        /// Field order and types follow the Win32 COPYDATASTRUCT layout: a pointer-sized tag, a
        /// byte count and a pointer to the data.
        /// </summary>
        private struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        /// <summary>
        /// Releases the GDI bitmap handles made by GetHbitmap in the hover helpers.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// The palette from SetColLst, filled once in the constructor: 9 greys, six 9-step colour
        /// ramps and the transparent sentinel last, 64 entries in all.
        /// </summary>
        public List<Color> colLst { get; set; }
        /// <summary>
        /// Carries a brush into and out of the modal WindowCol dialog. BU_Col_Click sets it to the
        /// button's current background and applies whatever it holds after the dialog closes.
        /// </summary>
        public System.Windows.Media.Brush ReceiveBrush { get; set; }

        /// <summary>
        /// Folder that holds the named settings files shown in the open/save panel, set in the
        /// constructor.
        /// </summary>
        string savePath = "";
        /// <summary>
        /// White with alpha 1 serves as the "transparent" marker. Buttons and brushes are
        /// recognised as transparent by comparing their ToString() with this colour's ToString(),
        /// which is "#01FFFFFF".
        /// </summary>
        System.Windows.Media.Color transparentCol = System.Windows.Media.Color.FromArgb(1, 255, 255, 255);     // 透過色
        /// <summary>
        /// The program arguments joined by spaces. It stays empty when there are none, and
        /// Window_Loaded and Window_Closing branch on its content.
        /// </summary>
        string CommandLine = "";

        /// <summary>
        /// Sets up the controls, the font lists, the palette and the checkerboard brush, then works
        /// out the AppData folder and the data folder. The data folder is created if needed and
        /// shown in TB_File_Path.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            lbLnk.Visibility = System.Windows.Visibility.Collapsed;
            // The image scroller takes the base grid's background so the area around the picture
            // matches the window.
            SV1.Background = gd_Base.Background;

            TX0.Text = "";
            Panel_Change(0);

            // The version label shows the file major part and the minor part padded to two digits,
            // e.g. 1.5 becomes "Ver. 1.05". iniFile_Save writes this text from index 5 on.
            System.Diagnostics.FileVersionInfo info = System.Diagnostics.FileVersionInfo.GetVersionInfo(typeof(App).Assembly.Location);
            this.lbVer.Content = "Ver. " + info.FileMajorPart.ToString() + "." + info.FileMinorPart.ToString("00") + "     ";

            // Redraws are delayed: change handlers call timer1.Start() and timer1_Tick redraws
            // once and stops the timer.
            timer1 = new DispatcherTimer();
            timer1.Stop();
            timer1.Interval = new TimeSpan(0, 0, 0, 0, 0500);     // ms
            timer1.Tick += new EventHandler(timer1_Tick);

            // The default selection is the combo box's own FontFamily name, which must match one
            // of the collected Win32 family names to be selected.
            CB_Font.ItemsSource = GetFontFamilies();
            CB_Font.SelectedItem = CB_Font.FontFamily.ToString();
            // Offered sizes are 9 to 12, then even sizes 14 to 28, then a few large steps up to
            // 200; 32 is the starting size.
            for (int i = 9; i < 13; i++) { CB_FontSize.Items.Add(i.ToString()); }
            for (int i = 14; i < 29; i += 2) { CB_FontSize.Items.Add(i.ToString()); }
            CB_FontSize.Items.Add("32");
            CB_FontSize.Items.Add("36");
            CB_FontSize.Items.Add("48");
            CB_FontSize.Items.Add("64");
            CB_FontSize.Items.Add("72");
            CB_FontSize.Items.Add("100");
            CB_FontSize.Items.Add("200");
            CB_FontSize.Text = "32";

            colLst = SetColLst();

            CB_Waku.SelectedIndex = 0;
            // A 16 x 16 absolute tiled checkerboard drawn behind transparent areas, so a
            // transparent background is visible as a pattern rather than as white.
            transparent_tileBrush = new System.Windows.Media.ImageBrush()
            {
                ImageSource = new BitmapImage(new Uri("pack://application:,,,/Assets/transparent_tile.png")),
                TileMode = System.Windows.Media.TileMode.Tile,
                Viewport = new System.Windows.Rect(0, 0, 16, 16),
                ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute,
                Stretch = System.Windows.Media.Stretch.Fill
            };
            GD1.Background = transparent_tileBrush;
            GD_Transparent1.Background = transparent_tileBrush;
            GD_Transparent2.Background = transparent_tileBrush;
            GD_TransparentShadow.Background = transparent_tileBrush;
            GD_TransparentBordering.Background = transparent_tileBrush;
            GD_TransparentFrame.Background = transparent_tileBrush;

            // The background button starts on the transparent marker, and BU_Col_ColorSet labels
            // it as transparent.
            BU_Col2.Background = new SolidColorBrush(transparentCol);    // 透過色
            BU_Col_ColorSet(BU_Col2);

            // GetParent on BaseDirectory, which ends with a separator, gives the program's own
            // folder, so settings go to AppData\<program folder name>.
            appdataPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "\\" + System.IO.Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory).Name;
            if (!System.IO.Directory.Exists(appdataPath))
            {
                System.IO.Directory.CreateDirectory(appdataPath);
            }

            // Substring(0, 3) is the drive root of the program folder, e.g. "D:\", so the optional
            // path file is read from the root of the drive the program runs from.
            string nsUsagi = AppDomain.CurrentDomain.BaseDirectory.Substring(0, 3) + "nspath.txt";
            string savePath0 = "";
            if (System.IO.File.Exists(nsUsagi))
            {
                System.IO.StreamReader sr = new System.IO.StreamReader(nsUsagi, System.Text.Encoding.GetEncoding("Shift_JIS"));
                savePath0 = sr.ReadLine();
                sr.Close();
                // The first line is expected to end with a separator. Its last character is
                // dropped only for the existence check, and the full line is kept as the base.
                // Example: "E:\work\" is checked as "E:\work" and gives "E:\work\文字_Data". An
                // empty line or a missing folder falls back to the drive root.
                if (string.IsNullOrEmpty(savePath0) || !System.IO.Directory.Exists(savePath0.Substring(0, savePath0.Length - 1)))
                {
                    savePath0 = AppDomain.CurrentDomain.BaseDirectory.Substring(0, 3);
                }
            }
            else
            {
                savePath0 = AppDomain.CurrentDomain.BaseDirectory.Substring(0, 3);
            }
            // The folder name is joined directly to the base, which relies on the base ending with
            // a separator. Both fallbacks, such as "D:\", do.
            savePath = savePath0 + "文字_Data";
            if (!System.IO.File.Exists(savePath))
            {
                System.IO.Directory.CreateDirectory(savePath);
            }
            TB_FilePath.Text = savePath;
        }

        /// <summary>
        /// Reads the arguments once the window has loaded and picks the companion mode, then loads
        /// the right settings file. With no "ate" mode, the shared gmoji.ini is restored; with it,
        /// the atestmp file is used instead.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Element 0 is the program path, so joining starts at index 1.
            string[] commands = System.Environment.GetCommandLineArgs();
            if (commands.Length > 1)
            {
                for (int n = 1; n < commands.Length; n++)
                {
                    CommandLine = CommandLine + " " + commands[n];
                }
                CommandLine = CommandLine.Trim();

                // Each exact keyword only shows a caption in lbLnk. Any other argument text
                // containing "ate" selects the address-stamp mode.
                switch (CommandLine)
                {
                    case "gazo":
                        lbLnk.Content = "[ ♪画像に置く文字画像を作成 ]";
                        lbLnk.Visibility = System.Windows.Visibility.Visible;
                        break;
                    case "nmeishi":
                        lbLnk.Content = "[ ♪名刺に置く文字画像を作成 ]";
                        lbLnk.Visibility = System.Windows.Visibility.Visible;
                        break;
                    case "nmap":
                        lbLnk.Content = "[ ♪案内地図に置く文字画像を作成 ]";
                        lbLnk.Visibility = System.Windows.Visibility.Visible;
                        break;
                    case "npop":
                        lbLnk.Content = "[ ♪値札に置く文字画像を作成 ]";
                        lbLnk.Visibility = System.Windows.Visibility.Visible;
                        break;
                    default:
                        if (CommandLine.IndexOf("ate") > -1)
                        {
                            lbLnk.Content = "[ ♪宛名にスタンプする文字画像を作成 ]";
                            lbLnk.Visibility = System.Windows.Visibility.Visible;

                            // This mode keeps its own settings in atestmp, separate from
                            // gmoji.ini, and Window_Closing saves it back there.
                            string atePath = appdataPath + "\\atestmp";
                            if (System.IO.File.Exists(atePath))
                            {
                                iniFile_Load(atePath);
                            }
                            int s = 0;
                            // The last space-separated token is taken as a size. Example "ate
                            // -12": -12 * 20 / 15 = -16, and Math.Abs gives 16. Integer division
                            // truncates, so "ate 10" gives 13.
                            string my = CommandLine.Substring(CommandLine.LastIndexOf(" ") + 1);
                            if (int.TryParse(my, out s))
                            {
                                CB_FontSize.Text = Math.Abs(s * 20 / 15).ToString();
                            }
                            bool b = true;
                            // The command line is trimmed, so the last token is never empty. With
                            // the single argument "ate" it is "ate" itself, and the text turns vertical.
                            if (my.Substring(0, 1) == "-")
                            {
                                b = false;
                            }
                            CB_Tategaki.IsChecked = b;
                        }
                        break;
                }
            }

            // Skipped in "ate" mode, so the atestmp settings loaded above are not overwritten by
            // gmoji.ini.
            if (CommandLine.IndexOf("ate") == -1)
            {
                iniFile_Load(appdataPath + "\\gmoji.ini");
            }

            TX1.Focus();
        }

        /// <summary>
        /// Redraws at once and lays out the file panel 320 wide, inset 16 from the left and 16
        /// below the menu, filling the remaining height minus 16 at the bottom.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            Text_Changed();

            int s = 16;
            GD_File.Width = 320;
            GD_File.Height = this.gd_Base.ActualHeight - this.gd_Menu.Height - s * 2;
            GD_File.Margin = new Thickness(s, this.gd_Menu.Height + s, 0, 0);
            GD_File.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        }

        private void Window_Closed(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// On close the general settings are stored, except in "ate" mode, which saves to atestmp
        /// instead. In any companion mode the current image is then written to napp5m.sys and the
        /// waiting window is notified.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (CommandLine.IndexOf("ate") == -1)
            {
                iniFile_Save(appdataPath + "\\gmoji.ini");
            }

            // The title is used only by FindWindow, so it must match the receiving window's
            // caption exactly; for unmatched arguments it stays empty.
            if (CommandLine != "")
            {
                string title = "";
                switch (CommandLine)
                {
                    case "gazo":
                        title = "♪画像[jalvelin soft♪アプリ]";
                        break;
                    case "nmeishi":
                        title = "♪名刺[jalvelin soft♪アプリ]";
                        break;
                    case "npop":
                        title = "♪値札[jalvelin soft♪アプリ]";
                        // The encF field switches BitmapDraw to a white backdrop and Bitmap_Save
                        // to BMP output. 0 keeps PNG with transparency.
                        encF = 1;
                        break;
                    case "nmap":
                        title = "♪案内地図[jalvelin soft♪アプリ]";
                        break;
                    default:
                        if (CommandLine.IndexOf("ate") > -1)
                        {
                            title = "♪宛名[jalvelin soft♪アプリ]";
                            iniFile_Save(appdataPath + "\\atestmp");
                            encF = 1;
                        }
                        break;
                }

                if (encF == 1)
                {
                    // A transparent background becomes white, as the GD1 backdrop and BitmapDraw
                    // also force white when encF is 1.
                    if (BU_Col2.Background.ToString() == transparentCol.ToString())
                    {
                        BU_Col2.Background = new SolidColorBrush(System.Windows.Media.Colors.White);
                    }
                    GD1.Background = new SolidColorBrush(System.Windows.Media.Colors.White);
                    Text_Changed();
                }
                // Write errors are swallowed so closing is never blocked; the notice below is
                // still sent.
                try
                {
                    Bitmap_Save(rtbE, appdataPath + "\\napp5m.sys", encF);
                }
                catch { }
                // The fixed message is sent after the file has been closed by Bitmap_Save, so the
                // receiver can read it right away.
                Message_Send(title, "123_1");
            }
        }

        /// <summary>
        /// Collects each installed font's Win32 family name, in the current culture when available
        /// and otherwise the en-US name. The list is de-duplicated across typefaces and sorted for
        /// the font combo box.
        /// </summary>
        private List<string> GetFontFamilies()
        {
            var cc = System.Globalization.CultureInfo.CurrentCulture;
            var uc = new System.Globalization.CultureInfo("en-US");
            var l = new List<string>();
            foreach (var f in System.Windows.Media.Fonts.SystemFontFamilies) // FontFamily
            {
                foreach (var t in f.GetTypefaces()) // Typeface
                {
                    System.Windows.Media.GlyphTypeface gt;
                    // Typefaces without a glyph typeface leave gt null and are skipped.
                    t.TryGetGlyphTypeface(out gt);
                    if (gt != null)
                    {
                        string n = gt.Win32FamilyNames[cc];
                        if (n == null) gt.Win32FamilyNames.TryGetValue(uc, out n);
                        if (!l.Contains(n)) l.Add(n);
                    }
                }
            }
            l.Sort();
            return l;
        }

        /// <summary>
        /// Builds the palette. Example for the red ramp: M = 0 gives (96,0,0), M = 5 gives
        /// (255,0,0), and M = 7 gives G = 320, clamped to 255, and B = 128, so (255,128,128).
        /// </summary>
        private List<Color> SetColLst()
        {
            List<Color> lst = new List<Color>();

            int G;
            // C runs 0, 32, … 256, which gives 9 greys; the last is clamped from 256 to 255 so it
            // fits a byte.
            for (int C = 0; C < 257; C += 32)
            {
                G = C;
                if (G > 255)
                {
                    G = 255;
                }
                lst.Add(Color.FromArgb(255, (byte)G, (byte)G, (byte)G));
            }

            int B;
            // The main channel value rises by 32 from 96 and is clamped at 255 from M = 5. From M
            // = 6 the other channels rise by 0x40 (64, 128, 192), fading the colour toward white.
            for (int M = 0; M < 9; M++)
            {
                G = M * 32 + 96;
                B = 0;
                if (G > 255)
                {
                    G = 255;
                }
                if (M > 5)
                {
                    B = (M - 5) * 0x40;
                }
                lst.Add(Color.FromArgb(255, (byte)G, (byte)B, (byte)B));
            }
            // The same ramp formula is applied to other channel mixes: red+green here, then green,
            // green+blue, blue and red+blue.
            for (int M = 0; M < 9; M++)
            {
                G = M * 32 + 96;
                B = 0;
                if (G > 255)
                {
                    G = 255;
                }
                if (M > 5)
                {
                    B = (M - 5) * 0x40;
                }
                lst.Add(Color.FromArgb(255, (byte)G, (byte)G, (byte)B));
            }
            for (int M = 0; M < 9; M++)
            {
                G = M * 32 + 96;
                B = 0;
                if (G > 255)
                {
                    G = 255;
                }
                if (M > 5)
                {
                    B = (M - 5) * 0x40;
                }
                lst.Add(Color.FromArgb(255, (byte)B, (byte)G, (byte)B));
            }
            for (int M = 0; M < 9; M++)
            {
                G = M * 32 + 96;
                B = 0;
                if (G > 255)
                {
                    G = 255;
                }
                if (M > 5)
                {
                    B = (M - 5) * 0x40;
                }
                lst.Add(Color.FromArgb(255, (byte)B, (byte)G, (byte)G));
            }
            for (int M = 0; M < 9; M++)
            {
                G = M * 32 + 96;
                B = 0;
                if (G > 255)
                {
                    G = 255;
                }
                if (M > 5)
                {
                    B = (M - 5) * 0x40;
                }
                lst.Add(Color.FromArgb(255, (byte)B, (byte)B, (byte)G));
            }
            for (int M = 0; M < 9; M++)
            {
                G = M * 32 + 96;
                B = 0;
                if (G > 255)
                {
                    G = 255;
                }
                if (M > 5)
                {
                    B = (M - 5) * 0x40;
                }
                lst.Add(Color.FromArgb(255, (byte)G, (byte)B, (byte)G));
            }

            // The transparent marker is added last so the palette also offers it.
            lst.Add(transparentCol);

            return lst;
        }

        /// <summary>
        /// Parses "#AARRGGBB", the form that SolidColorBrush.ToString() writes. Any string shorter
        /// than 9 characters gives black, e.g. "#FFF".
        /// </summary>
        private Color ConvCol_toColor(string str)
        {
            if (str.Length < 9)
            {
                return System.Windows.Media.Colors.Black;
            }
            int A = Convert.ToInt32(str.Substring(1, 2), 16);
            int R = Convert.ToInt32(str.Substring(3, 2), 16);
            int G = Convert.ToInt32(str.Substring(5, 2), 16);
            int B = Convert.ToInt32(str.Substring(7, 2), 16);
            return Color.FromArgb((byte)A, (byte)R, (byte)G, (byte)B);
        }

        /// <summary>
        /// Labels a button with the transparent text when its background equals the marker colour
        /// and clears the label otherwise; BU_Col_ColorSet does the same and also schedules a
        /// redraw.
        /// </summary>
        public void Button_Background_Change(Button bu)
        {
            if (bu.Background.ToString() == transparentCol.ToString())
            {
                bu.Content = "透明";
            }
            else
            {
                bu.Content = "";
            }
        }

        /// <summary>
        /// Notifies a window by exact title. It does nothing when FindWindow finds no window.
        /// </summary>
        private void Message_Send(string aTitle, string msg)
        {
            int n = FindWindow(null, aTitle);
            if (n == 0)
            {
                return;
            }

            // WM_COPYDATA (0x4A) carries an ANSI string. cbData counts the terminating null, which
            // assumes one byte per character, true only for single-byte text such as "123_1".
            // SendMessage returns once the message is handled, so the HGlobal is freed after it.
            COPYDATASTRUCT my = new COPYDATASTRUCT();
            my.dwData = IntPtr.Zero;
            my.lpData = Marshal.StringToHGlobalAnsi(msg);
            my.cbData = msg.Length + 1;

            SendMessage((IntPtr)n, 0x4A, IntPtr.Zero, ref my);
            Marshal.FreeHGlobal(my.lpData);
        }

        private void Menu_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            button_Enter_Sub(sender);
        }

        private void Menu_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            button_Leave_Sub(sender);
        }

        private void button_GotFocus(object sender, RoutedEventArgs e)
        {
            button_Enter_Sub(sender);
        }

        private void button_LostFocus(object sender, RoutedEventArgs e)
        {
            button_Leave_Sub(sender);
        }

        /// <summary>
        /// Shows the hover image: the button's Tag names an image under Assets, which is loaded and
        /// recoloured pixel by pixel before it becomes the background.
        /// </summary>
        private void button_Enter_Sub(object sender)
        {
            Button bu = (Button)sender;
            string bitmapstr = bu.Tag.ToString();

            using (var strms = App.GetResourceStream(new Uri("Assets/" + bitmapstr, UriKind.Relative)).Stream)
            {
                var bmp = new System.Drawing.Bitmap(strms);
                for (int x = 0; x < bmp.Width; x++)
                {
                    for (int y = 0; y < bmp.Height; y++)
                    {
                        System.Drawing.Color pixel = bmp.GetPixel(x, y);
                        // Blue is rounded down to 0 or 128, e.g. 200 becomes 128 and 100 becomes
                        // 0. The three-argument FromArgb also makes every pixel fully opaque.
                        bmp.SetPixel(x, y, System.Drawing.Color.FromArgb(pixel.R, pixel.G, pixel.B / 0x80 * 0x80));
                    }
                }
                IntPtr ptr = bmp.GetHbitmap();
                ImageBrush bg = new ImageBrush();
                bg.ImageSource = Imaging.CreateBitmapSourceFromHBitmap(ptr, IntPtr.Zero, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                bu.Background = bg;
                // GetHbitmap allocates a GDI bitmap that CreateBitmapSourceFromHBitmap copies, so
                // the handle and the GDI+ bitmap are released here to avoid leaking GDI objects on
                // every hover.
                DeleteObject(ptr);
                bmp.Dispose();
            }
        }

        /// <summary>
        /// Restores the unmodified Assets image from the Tag, undoing the recolouring of
        /// button_Enter_Sub.
        /// </summary>
        private void button_Leave_Sub(object sender)
        {
            Button bu = (Button)sender;
            string bitmapstr = bu.Tag.ToString();

            using (var strms = App.GetResourceStream(new Uri("Assets/" + bitmapstr, UriKind.Relative)).Stream)
            {
                var bmp2 = new System.Drawing.Bitmap(strms);

                IntPtr ptr = bmp2.GetHbitmap();
                ImageBrush bg = new ImageBrush();
                bg.ImageSource = Imaging.CreateBitmapSourceFromHBitmap(ptr, IntPtr.Zero, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
                bu.Background = bg;
                DeleteObject(ptr);
                bmp2.Dispose();
            }
        }

        /// <summary>
        /// Copies the raw pixel bytes into a new 32 bpp ARGB GDI+ bitmap of the same size, with no
        /// format conversion. A null source gives null.
        /// </summary>
        public static System.Drawing.Bitmap ToBitmap(System.Windows.Media.Imaging.BitmapSource bitmapSource)
        {
            if (bitmapSource == null)
                return null;

            var bitmap = new System.Drawing.Bitmap(
                bitmapSource.PixelWidth,
                bitmapSource.PixelHeight,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            var bitmapData = bitmap.LockBits(
                new System.Drawing.Rectangle(System.Drawing.Point.Empty, bitmap.Size),
                System.Drawing.Imaging.ImageLockMode.WriteOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            // An empty Int32Rect means the whole source, and the buffer size is the locked height
            // times the stride.
            bitmapSource.CopyPixels(
                System.Windows.Int32Rect.Empty,
                bitmapData.Scan0,
                bitmapData.Height * bitmapData.Stride,
                bitmapData.Stride);
            bitmap.UnlockBits(bitmapData);

            return bitmap;
        }

        /// <summary>
        /// After a Yes answer, every style, colour and size goes back to its start value. Each
        /// BU_Col_ColorSet call also starts the redraw timer.
        /// </summary>
        private void Menu_Clear_Click(object sender, RoutedEventArgs e)
        {
            if(System.Windows.MessageBox.Show("クリアしますか?", Title, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                TX1.Text = "";
                CB_Bold.IsChecked = false;
                CB_Italic.IsChecked = false;
                CB_Underline.IsChecked = false;
                CB_Strikethrough.IsChecked = false;
                CB_Shadow.IsChecked = false;
                CB_Bordering.IsChecked = false;
                CB_Waku.SelectedIndex = 0;
                BU_Col1.Background = new SolidColorBrush(System.Windows.Media.Colors.Black);
                BU_Col_ColorSet(BU_Col1);
                BU_Col2.Background = new SolidColorBrush(transparentCol);
                BU_Col_ColorSet(BU_Col2);
                BU_Shadow.Background = new SolidColorBrush(Color.FromArgb(255, 192, 192, 192));
                BU_Col_ColorSet(BU_Shadow);
                BU_Bordering.Background = new SolidColorBrush(System.Windows.Media.Colors.Red);
                BU_Col_ColorSet(BU_Bordering);
                BU_Waku.Background = new SolidColorBrush(System.Windows.Media.Colors.Blue);
                BU_Col_ColorSet(BU_Waku);
                CB_FontSize.Text = "32";
                CB_Font.SelectedItem = CB_Font.FontFamily.ToString();
            }
        }

        private void Menu_Print_Click(object sender, RoutedEventArgs e)
        {
            WindowPrint winPrint = new WindowPrint(this);
            winPrint.ShowDialog();
        }

        private void Menu_Copy_Click(object sender, RoutedEventArgs e)
        {
            // Copies the composite image rtbE, as last drawn by Text_Changed.
            Clipboard.SetImage(rtbE);
        }

        /// <summary>
        /// Saves the composite as a PNG on the desktop, named from the current time down to the
        /// second, then opens it with mspaint.exe. An existing file with the same name is deleted
        /// first.
        /// </summary>
        private void Menu_Paint_Click(object sender, RoutedEventArgs e)
        {
            string filename = string.Format("{0:yyyy年MM月dd日_HH時mm分ss秒}", System.DateTime.Now) + ".png";
            string savepath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory) + "\\" + filename;
            if(System.IO.File.Exists(savepath))
            {
                System.IO.File.Delete(savepath);
            }
            Bitmap_Save(rtbE, savepath, 0);
            MessageBox.Show("デスクトップに、" + filename + "\nという名称で保存しました\nペイントで起動します", "ファイル");

            // The path is quoted because the desktop path or the name may contain spaces.
            System.Diagnostics.Process.Start("mspaint.exe", "\"" + savepath + "\"");
        }

        private void Menu_weldevo_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("https://www.weldevo.example");
        }

        private void Menu_Help_Click(object sender, RoutedEventArgs e)
        {
            // A relative path, resolved against the current working directory; nothing happens if
            // the file is not there.
            string helpPath = "solrara.htm";
            if (System.IO.File.Exists(helpPath))
            {
                System.Diagnostics.Process.Start(helpPath);
            }
        }

        /// <summary>
        /// This and the following change handlers only start timer1, so the drawing work runs in
        /// timer1_Tick.
        /// </summary>
        private void TX1_TextChanged(object sender, TextChangedEventArgs e)
        {
            timer1.Start();
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            timer1.Start();
        }

        private void CB_FontSize_KeyUp(object sender, KeyEventArgs e)
        {
            // Full-width digits are turned into ASCII so a size typed with an IME parses, e.g.
            // "３２" becomes "32".
            CB_FontSize.Text = CB_FontSize.Text.Replace("１", "1").Replace("２", "2").Replace("３", "3").Replace("４", "4").Replace("５", "5").Replace("６", "6").Replace("７", "7").Replace("８", "8").Replace("９", "9").Replace("０", "0");
            timer1.Start();
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            timer1.Start();
        }

        /// <summary>
        /// Opens WindowCol for the clicked colour button. WinColF is 0 only for the background
        /// button BU_Col2 and -1 for the others, so the dialog can tell the two cases apart.
        /// </summary>
        private void BU_Col_Click(object sender, RoutedEventArgs e)
        {
            Button bu = (Button)sender;
            ReceiveBrush = bu.Background;
            WinColF = -1;
            if (bu.Name == "BU_Col2")
            {
                WinColF = 0;
            }

            WindowCol myWin = new WindowCol(this);
            myWin.ShowDialog();
            // Whatever ReceiveBrush holds once the modal dialog returns becomes the button colour,
            // which is unchanged if the dialog left it alone.
            bu.Background = ReceiveBrush;
            BU_Col_ColorSet(sender);
        }

        /// <summary>
        /// Labels a button as transparent when its colour equals the marker, then schedules a
        /// redraw.
        /// </summary>
        private void BU_Col_ColorSet(object sender)
        {
            Button bu = (Button)sender;
            if (bu.Background.ToString() == transparentCol.ToString())
            {
                bu.Content = "透明";
            }
            else
            {
                bu.Content = "";
            }
            timer1.Start();
        }

        private void CB_Waku_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            timer1.Start();
        }

        /// <summary>
        /// The single redraw for a burst of changes: the timer is stopped after Text_Changed, so it
        /// fires again only after the next Start.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            Text_Changed();
            timer1.Stop();
        }

        /// <summary>
        /// Rebuilds every layer and the composite. Border and shadow layers are redrawn only while
        /// their boxes are checked, and BitmapDraw reads them only under the same checks. DrawWaku
        /// must follow the text layer because it sizes itself from rtb1.
        /// </summary>
        private void Text_Changed()
        {
            // Before the first layout ActualWidth is 0, and drawing then is skipped.
            if (this.gd_Main.ActualWidth == 0)
            {
                return;
            }

            if (CB_Tategaki.IsChecked == false)
            {
                rtb1 = DrawText(TX1.Text, BU_Col1.Background);
            }
            else
            {
                rtb1 = DrawTategaki(TX1.Text, BU_Col1.Background);
            }
            if (CB_Bordering.IsChecked == true)
            {
                if (CB_Tategaki.IsChecked == false)
                {
                    rtb2 = DrawText(TX1.Text, BU_Bordering.Background);
                }
                else
                {
                    rtb2 = DrawTategaki(TX1.Text, BU_Bordering.Background);
                }
            }
            if (CB_Shadow.IsChecked == true)
            {
                if (CB_Tategaki.IsChecked == false)
                {
                    rtb3 = DrawText(TX1.Text, BU_Shadow.Background);
                }
                else
                {
                    rtb3 = DrawTategaki(TX1.Text, BU_Shadow.Background);
                }
            }

            // The frame is drawn after rtb1 because DrawWaku copies rtb1's size.
            rtbW = DrawWaku();

            rtbE = BitmapDraw();
            Img1.Source = rtbE;

            // At 96 dpi pixel and DIP sizes are equal, so the image shows at 1:1 and the label
            // gives its pixel size.
            Img1.Width = rtbE.PixelWidth;
            Img1.Height = rtbE.PixelHeight;
            TX0.Text = Img1.Width.ToString() + " x " + Img1.Height.ToString();
        }

        /// <summary>
        /// Measures and renders horizontal text by placing a TextBlock alone on the shared canvas
        /// cv0 and forcing layout. The returned bitmap has room for the margin, the shadow offset
        /// and the italic slant.
        /// </summary>
        private RenderTargetBitmap DrawText(string str, Brush br)
        {
            // Empty text is drawn as three full-width spaces so the bitmap still has a font-sized
            // height and some width.
            if (str == "")
            {
                str = "　　　";
            }

            var fontWeight = FontWeights.Normal;
            var fontStyle = FontStyles.Normal;
            System.Windows.TextDecorationCollection textDecorations = new System.Windows.TextDecorationCollection();

            if (CB_Bold.IsChecked == true)
            {
                fontWeight = FontWeights.Bold;
            }
            if (CB_Italic.IsChecked == true)
            {
                fontStyle = FontStyles.Italic;
            }
            if (CB_Underline.IsChecked == true)
            {
                textDecorations.Add(System.Windows.TextDecorations.Underline);
            }
            if (CB_Strikethrough.IsChecked == true)
            {
                textDecorations.Add(System.Windows.TextDecorations.Strikethrough);
            }

            System.Windows.Controls.TextBlock myText = new System.Windows.Controls.TextBlock();
            myText.Text = str;
            myText.FontFamily = new System.Windows.Media.FontFamily(CB_Font.SelectedItem.ToString());
            myText.FontSize = FontSize_Get();
            myText.FontStyle = fontStyle;
            myText.FontWeight = fontWeight;
            myText.TextDecorations = textDecorations;
            myText.Foreground = br;
            // A half-size margin on the left and top, plus the full size added to the canvas
            // below, gives a half-size pad on every side. Example: size 32 gives a 16 px pad.
            myText.Margin = new Thickness(FontSize_Get() / 2, FontSize_Get() / 2, 0, 0);

            cv0.Children.Clear();
            cv0.Children.Add(myText);
            cv0.UpdateLayout();

            cv0.Width = myText.ActualWidth + FontSize_Get();
            cv0.Height = myText.ActualHeight + FontSize_Get();

            int wid = 0;
            int hei = 0;
            // Extra room for the shadow and the italic slant. Example at size 32: the shadow adds
            // (int)1.6 = 1 px each way and italic adds (int)8.64 = 8 px width.
            if (CB_Shadow.IsChecked == true)
            {
                wid += (int)(FontSize_Get() * 0.025 * 2);
                hei += (int)(FontSize_Get() * 0.025 * 2);
            }
            if (CB_Italic.IsChecked == true)
            {
                wid += (int)(FontSize_Get() * 0.27);
            }
            RenderTargetBitmap rtb = new RenderTargetBitmap((int)cv0.Width + wid, (int)cv0.Height + hei, 96.0, 96.0, PixelFormats.Pbgra32);
            rtb.Render(cv0);

            return rtb;
        }

        /// <summary>
        /// Lays out vertical text. Each line becomes a column, the columns run from right to left,
        /// and each character sits centred in a square cell of the font size. Example: size 32 and
        /// "ab\ncde" give 2 columns and 3 rows, a 96 x 128 bitmap before the extras, with "ab" in
        /// the right-hand column.
        /// </summary>
        private RenderTargetBitmap DrawTategaki(string str, Brush br)
        {
            if (str == "")
            {
                str = "　　　";
            }
            // Line breaks are normalised so "\r\n", a lone "\r" and "\n" all start a new column.
            str = str.Replace("\r\n", "\n").Replace("\r", "\n");
            string[] ss = str.Split('\n');
            int wLen = ss.Length;
            int hLen = 0;
            // The tallest column sets the bitmap height.
            for (int w = 0; w < ss.Length; w++)
            {
                if (hLen < ss[w].Length)
                { 
                    hLen = ss[w].Length; 
                }
            }

            double fSize = FontSize_Get();

            var fontWeight = FontWeights.Normal;
            var fontStyle = FontStyles.Normal;
            System.Windows.TextDecorationCollection textDecorations = new System.Windows.TextDecorationCollection();

            if (CB_Bold.IsChecked == true)
            {
                fontWeight = FontWeights.Bold;
            }
            if (CB_Italic.IsChecked == true)
            {
                fontStyle = FontStyles.Italic;
            }
            if (CB_Underline.IsChecked == true)
            {
                textDecorations.Add(System.Windows.TextDecorations.Underline);
            }
            if (CB_Strikethrough.IsChecked == true)
            {
                textDecorations.Add(System.Windows.TextDecorations.Strikethrough);
            }

            int wid = 0;
            int hei = 0;
            if (CB_Shadow.IsChecked == true)
            {
                wid += (int)(FontSize_Get() * 0.025 * 2);
                hei += (int)(FontSize_Get() * 0.025 * 2);
            }
            if (CB_Italic.IsChecked == true)
            {
                wid += (int)(FontSize_Get() * 0.27);
            }

            var overlay = new System.Windows.Media.DrawingVisual();
            using (DrawingContext dc = overlay.RenderOpen())
            {
                // レンダリング ターゲットへのポイントの描画
                for (int h = 0; h < ss.Length; h++)
                {
                    for (int i2 = 0; i2 < ss[h].Length; i2++)
                    {
                        string ll = ss[h].Substring(i2, 1);
                        FormattedText ft = new System.Windows.Media.FormattedText(
                            ll,
                            System.Globalization.CultureInfo.CurrentCulture,
                            FlowDirection.LeftToRight,
                            new Typeface(new System.Windows.Media.FontFamily(CB_Font.SelectedItem.ToString()), fontStyle, fontWeight, TX1.FontStretch),
                            FontSize_Get(),
                            br,
                            1.0
                        );

                        ft.SetTextDecorations(textDecorations);

                        // wW and hW centre the glyph in its cell; they are negative when the glyph
                        // is larger than the cell.
                        double wW = (fSize - ft.Width) / 2;
                        double hW = (fSize - ft.Height) / 2;

                        Tategaki_CharAdjust(ll);

                        // The columns are counted from the right. The per-character offset from
                        // Tategaki_CharAdjust is scaled by the cell size, and the half-size pad
                        // matches DrawText.
                        var dpoint = new System.Windows.Point(
                            (ss.Length - h - 1) * fSize + wW + fSize * tategakiPoint.X + FontSize_Get() / 2,
                            i2 * fSize + hW + fSize * tategakiPoint.Y + FontSize_Get() / 2
                        );

                        // The mirror and the rotation both pivot on the glyph centre. They are
                        // popped after each character so they never carry over to the next one.
                        dc.PushTransform(new ScaleTransform(this.tategakiScaleX, 1, dpoint.X + ft.Width / 2, dpoint.Y + ft.Height / 2));
                        dc.PushTransform(new RotateTransform(this.tategakiAngle, dpoint.X + ft.Width / 2, dpoint.Y + ft.Height / 2));
                        dc.DrawText(ft, dpoint);
                        dc.Pop();
                        dc.Pop();
                    }
                }
            }

            // The bitmap is the cells plus one font size of padding. When every line is empty, hh
            // is only the padding and falls back to six font sizes, e.g. 192 at size 32.
            int ww = (int)(wLen * fSize + FontSize_Get());
            int hh = (int)(hLen * fSize + FontSize_Get());
            if (ww <= FontSize_Get())
            {
                ww = (int)FontSize_Get() * 2;
            }
            if (hh <= FontSize_Get())
            {
                hh = (int)FontSize_Get() * 2 * 3;
            }

            RenderTargetBitmap rtb = new RenderTargetBitmap(ww + wid, hh + hei, 96.0, 96.0, PixelFormats.Pbgra32);
            rtb.Render(overlay);

            return rtb;
        }

        /// <summary>
        /// Sets the three per-character fields that DrawTategaki reads straight after the call.
        /// They are reset first, so characters not listed draw unshifted and upright.
        /// </summary>
        private void Tategaki_CharAdjust(string ch)
        {
            this.tategakiPoint = new System.Windows.Point(0.00, 0.00);
            this.tategakiAngle = 0.0;
            this.tategakiScaleX = 1.0;
            // Small kana move 0.15 of a cell to the right and up.
            if (ch == "ぁ" || ch == "ぃ" || ch == "ぅ" || ch == "ぇ" || ch == "ぉ" || ch == "っ" || ch == "ゃ" || ch == "ゅ" || ch == "ょ" || ch == "ゎ" || ch == "ァ" || ch == "ィ" || ch == "ゥ" || ch == "ェ" || ch == "ォ" || ch == "ッ" || ch == "ャ" || ch == "ュ" || ch == "ョ" || ch == "ヮ")
            {
                this.tategakiPoint = new System.Windows.Point(0.15, -0.15);
            }
            // The full stop and comma move 0.6 of a cell to the right and 0.45 up.
            if (ch == "。" || ch == "、")
            {
                this.tategakiPoint = new System.Windows.Point(0.6, -0.45);
            }
            // Long-vowel and dash marks are turned 90° and flipped by a negative X scale.
            if (ch == "ー" || ch == "－" || ch == "～")
            {
                this.tategakiAngle = 90d;
                this.tategakiScaleX = -1d;
            }
            // Brackets are turned 90° without flipping.
            if (ch == "「" || ch == "」" || ch == "『" || ch == "』" || ch == "［" || ch == "］" || ch == "【" || ch == "】" || ch == "（" || ch == "）" || ch == "｛" || ch == "｝" || ch == "〔" || ch == "〕" || ch == "＜" || ch == "＞" || ch == "〖" || ch == "〗")
            {
                this.tategakiAngle = 90d;
            }
        }

        /// <summary>
        /// Renders the background and frame layer at the size of the text bitmap rtb1, so it lines
        /// up with the text in BitmapDraw. Frame and corner sizes scale with the font: at size 32
        /// the stroke is 1.6 and the corner radius 9.6.
        /// </summary>
        private RenderTargetBitmap DrawWaku()
        {
            cv0.Width = rtb1.Width;
            cv0.Height = rtb1.Height;

            double waku = FontSize_Get() * 0.05;
            double Rad = FontSize_Get() * 0.3;
            Grid gd = new Grid();
            // Index 0 is a fill with no stroke, 1 a square frame, 2 rounded corners, 3 an ellipse
            // and 4 a 36-point star. Any other index leaves an empty Grid.
            switch (CB_Waku.SelectedIndex)
            {
                case 0:
                    gd = Add_rctW(cv0.Width, cv0.Height, 0, BU_Waku.Background, BU_Col2.Background, 0, 0);
                    break;
                case 1:
                    gd = Add_rctW(cv0.Width, cv0.Height, waku, BU_Waku.Background, BU_Col2.Background, 0, 0);
                    break;
                case 2:
                    gd = Add_rctW(cv0.Width, cv0.Height, waku, BU_Waku.Background, BU_Col2.Background, Rad, Rad);
                    break;
                case 3:
                    gd = Add_ellW(cv0.Width, cv0.Height, waku, BU_Waku.Background, BU_Col2.Background);
                    break;
                case 4:
                    // A 36-point star with the inner radius at 0.81 of the outer one.
                    gd = Add_starW(cv0.Width, cv0.Height, waku, BU_Waku.Background, BU_Col2.Background, 36.0, 0.81);
                    break;
            }
            cv0.Children.Clear();
            cv0.Children.Add(gd);

            cv0.UpdateLayout();

            RenderTargetBitmap rtb = new RenderTargetBitmap((int)cv0.Width, (int)cv0.Height, 96.0, 96.0, PixelFormats.Pbgra32);
            rtb.Render(cv0);

            return rtb;
        }

        /// <summary>
        /// 四角(透過可能)
        /// </summary>
        /// <param name="wid">width</param>
        /// <param name="hei">height</param>
        /// <param name="st">thickness</param>
        /// <param name="stCol">stroke_Col</param>
        /// <param name="fillCol">fill_Col</param>
        /// <param name="radiX">radiusX</param>
        /// <param name="radiY">radiusY</param>
        /// <returns></returns>
        public Grid Add_rctW(double wid, double hei, double st, Brush stCol, Brush fillCol, double radiX, double radiY)
        {
            Grid gd = new Grid
            {
                Width = wid,
                Height = hei
            };
            Rectangle rs = new Rectangle();
            rs.Width = wid;
            rs.Height = hei;
            rs.StrokeThickness = st;
            rs.Stroke = stCol;
            rs.Fill = fillCol;
            rs.RadiusX = radiX;
            rs.RadiusY = radiY;
            gd.Children.Add(rs);

            return gd;
        }

        /// <summary>
        /// 楕円(透過可能)
        /// </summary>
        /// <param name="wid">width</param>
        /// <param name="hei">height</param>
        /// <param name="st">thickness</param>
        /// <param name="stCol">stroke_Col</param>
        /// <param name="fillCol">fill_Col</param>
        /// <returns></returns>
        public Grid Add_ellW(double wid, double hei, double st, Brush stCol, Brush fillCol)
        {
            Grid gd = new Grid
            {
                Width = wid,
                Height = hei
            };
            Ellipse el = new Ellipse();
            el.Width = wid;
            el.Height = hei;
            el.StrokeThickness = st;
            el.Stroke = stCol;
            el.Fill = fillCol;
            gd.Children.Add(el);

            return gd;
        }

        /// <summary>
        /// 星型
        /// </summary>
        /// <param name="wid">width</param>
        /// <param name="hei">height</param>
        /// <param name="st">thickness</param>
        /// <param name="stCol">stroke_Col</param>
        /// <param name="fillCol">fill_Col</param>
        /// <param name="kaku">角</param>
        /// <param name="heko">凹凸 0-0.8</param>
        /// <returns></returns>
        public Grid Add_starW(double wid, double hei, double st, Brush stCol, Brush fillCol, double kaku, double heko)
        {
            Grid gd = new Grid();
            gd.Width = wid;
            gd.Height = hei;

            Polygon pl = new Polygon();
            pl.Stroke = stCol;
            pl.Fill = fillCol;
            pl.StrokeThickness = st;
            pl.Points = GetStarPointCollection(gd, kaku, heko, 0, st);
            pl.Tag = kaku.ToString() + "," + heko.ToString();
            gd.Children.Add(pl);

            return gd;
        }

        /// <summary>
        /// Computes the star outline as 2 × kaku points that alternate between the outer and inner
        /// radius, stretched sideways by width/height so the star fills a non-square box. Example:
        /// kaku = 36 gives a 5° step and 72 points.
        /// </summary>
        public PointCollection GetStarPointCollection(Grid gd, double kaku, double heko, double Kaiten, double st)
        {
            PointCollection pc = new PointCollection();

            // The outer radius is the truncated half height minus twice the stroke, so the stroke
            // stays inside the grid. Example: height 100 and stroke 1.6 give 46.8, and with 0.81
            // the inner radius is about 37.9.
            double Rad = (int)(gd.Height / 2) - (st * 2);
            double x = gd.Width / 2;
            double y = gd.Height / 2;
            double xd, yd;
            xd = gd.Width / gd.Height;
            yd = 1d;

            double heko2 = Rad * heko;
            // A ratio of 0 falls back to an inner radius of 0.38 of the outer one.
            if (heko == 0f)
            {
                heko2 = Rad * 0.38;
            }

            double wari = (Kaiten * Math.PI) / 180f;
            // With no rotation the first point is at -π/2, the top of the shape, since screen Y
            // grows downward.
            if (Kaiten == 0f)
            {
                wari = -Math.PI / 2f;
            }      // -3.1415f / 2f が Math.Cos, Sin 一番上

            // eX is half the angle between two tips, π / kaku, so the odd steps land between the
            // tips.
            double eX = Math.PI * 2 / kaku / 2;

            pc.Add(new Point(x + xd * Math.Cos(wari) * Rad, y + yd * Math.Sin(wari) * Rad));

            for (int i = 1; i < kaku * 2; i++)
            {
                double Toyu = eX * i + wari;
                if (i % 2 == 1)
                {
                    pc.Add(new Point(x + xd * Math.Cos(Toyu) * heko2, y + yd * Math.Sin(Toyu) * heko2));
                }
                else
                {
                    pc.Add(new Point(x + xd * Math.Cos(Toyu) * Rad, y + yd * Math.Sin(Toyu) * Rad));
                }
            }

            return pc;
        }

        /// <summary>
        /// Builds the composite in layers from bottom to top: a white backdrop in encF mode, the
        /// frame, the shadow, the border, then the text. Everything is clipped to rtb1's size, and
        /// the extra width and height from DrawText give room for the offsets.
        /// </summary>
        private RenderTargetBitmap BitmapDraw()
        {
            // The offset unit is 2.5% of the font size, at least 1. Example: size 32 gives
            // (int)0.8 = 0, raised to 1, and size 80 gives 2.
            int myInt = (int)(FontSize_Get() * 0.025);
            if (myInt < 1)
            {
                myInt = 1;
            }

            var overlay = new System.Windows.Media.DrawingVisual();
            using (DrawingContext dc = overlay.RenderOpen())
            {
                if (encF == 1)
                {
                    dc.DrawRectangle(new SolidColorBrush(System.Windows.Media.Colors.White), new System.Windows.Media.Pen(), new Rect(0, 0, rtb1.Width, rtb1.Height));
                }

                // The frame goes first so every text layer draws over it.
                dc.DrawImage(rtbW, new Rect(0, 0, rtbW.PixelWidth, rtbW.PixelHeight));

                if (CB_Shadow.IsChecked == true)
                {
                    // With a border, the shadow is smeared over offsets 0 to 4 units, (4m+1)²
                    // copies, so it is as thick as the bordered text. Without a border a single
                    // copy is drawn 2 units down and right.
                    if (CB_Bordering.IsChecked == true)
                    {
                        // 影
                        for (int y = -myInt * 2; y < myInt * 2 + 1; y++)
                        {
                            for (int x = -myInt * 2; x < myInt * 2 + 1; x++)
                            {
                                dc.DrawImage(rtb3, new Rect(x + myInt * 2, y + myInt * 2, rtb3.PixelWidth, rtb3.PixelHeight));
                            }
                        }
                    }
                    else
                    {
                        dc.DrawImage(rtb3, new Rect(myInt * 2, myInt * 2, rtb3.PixelWidth, rtb3.PixelHeight));
                    }
                }

                // The border colour copy is drawn at every offset in a square of ±m, (2m+1)²
                // copies, which leaves an outline around the text drawn on top. Example: m = 1
                // gives 9 copies.
                if (CB_Bordering.IsChecked == true)
                {
                    // 周囲
                    for (int y = -myInt; y < myInt + 1; y++)
                    {
                        for (int x = -myInt; x < myInt + 1; x++)
                        {
                            dc.DrawImage(rtb2, new Rect(x, y, rtb2.PixelWidth, rtb2.PixelHeight));
                        }
                    }
                }

                // 文字
                dc.DrawImage(rtb1, new Rect(0, 0, rtb1.PixelWidth, rtb1.PixelHeight));
            }

            // The output has rtb1's pixel size, so anything drawn past it, such as the shadow's
            // lower-right offsets, is cut off.
            RenderTargetBitmap rtb = new RenderTargetBitmap(rtb1.PixelWidth, rtb1.PixelHeight, 96.0, 96.0, PixelFormats.Pbgra32);
            rtb.Render(overlay);
            return rtb;
        }

        /// <summary>
        /// Returns the font size in use by every drawing method. Example: "abc" gives 9 and "400"
        /// gives 300, with the box rewritten to "300".
        /// </summary>
        private double FontSize_Get()
        {
            string fontStr = CB_FontSize.Text;
            // A chosen list item takes priority over typed text. An unparsable or non-positive
            // value falls back to 9, and anything above 300 is clamped, with the box rewritten to
            // match.
            if (CB_FontSize.SelectedItem != null)
            {
                fontStr = CB_FontSize.SelectedItem.ToString();
            }
            double FS = 9;
            double FS2 = 9;
            if (double.TryParse(fontStr, out FS2) && FS2 > 0)
            {
                FS = FS2;
            }
            if (FS > 300)
            {
                FS = 300; CB_FontSize.Text = FS.ToString();
            }
            return FS;
        }

        /// <summary>
        /// Refreshes the file list, then toggles the panel: an open panel closes, and a closed one
        /// opens in open mode.
        /// </summary>
        private void Menu_Open_Click(object sender, RoutedEventArgs e)
        {
            LB_File_Update();

            if (GD_File.Visibility == System.Windows.Visibility.Visible)
            {
                Panel_Change(0);
            }
            else
            {
                Panel_Change(10);   // [開く]
            }
        }

        /// <summary>
        /// Same toggle as Menu_Open_Click, but it opens the panel in save mode.
        /// </summary>
        private void Menu_Save_Click(object sender, RoutedEventArgs e)
        {
            LB_File_Update();

            if (GD_File.Visibility == System.Windows.Visibility.Visible)
            {
                Panel_Change(0);
            }
            else
            {
                Panel_Change(11);   // [保存]
            }
        }

        /// <summary>
        /// Any index other than 10 or 11, such as 0, just hides the file panel. Open mode makes the
        /// name box read-only and focuses the list; save mode lets a name be typed and selects it.
        /// </summary>
        private void Panel_Change(int Index)
        {
            GD_File.Visibility = System.Windows.Visibility.Collapsed;

            switch (Index)
            {
                case 10:    // [開く]
                    GD_File.Visibility = System.Windows.Visibility.Visible;
                    IMG_File.Source = new BitmapImage(new Uri("/Assets/Open.png", UriKind.Relative));
                    TB_File.Text = "開く";
                    TX_File.IsReadOnly = true;
                    BU_FileOK.Content = "開く";
                    LB_File.Focus();
                    break;
                case 11:    // [保存]
                    GD_File.Visibility = System.Windows.Visibility.Visible;
                    IMG_File.Source = new BitmapImage(new Uri("/Assets/Save.png", UriKind.Relative));
                    TB_File.Text = "保存";
                    TX_File.IsReadOnly = false;
                    BU_FileOK.Content = "保存";
                    TX_File.SelectAll();
                    TX_File.Focus();
                    break;
            }
        }

        private void BU_Close_Click(object sender, RoutedEventArgs e)
        {
            Panel_Change(0);
        }

        private void LB_File_Update()
        {
            // Lists every file in the data folder by name only, and FileGo joins the name back
            // onto savePath.
            string[] fiLst = System.IO.Directory.GetFiles(savePath);    // フルパス

            LB_File.Items.Clear();
            foreach (string fi in fiLst)
            {
                LB_File.Items.Add(System.IO.Path.GetFileName(fi));   // ファイル名
            }
        }

        private void LB_File_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LB_File.SelectedIndex == -1)
            {
                return;
            }
            // Picking a file copies its name into the name box, which FileGo then uses for both
            // open and save.
            TX_File.Text = LB_File.SelectedItem.ToString();
        }

        private void LB_File_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            FileGo();
        }

        private void BU_FileDel_Click(object sender, RoutedEventArgs e)
        {
            if (LB_File.SelectedIndex == -1)
            {
                return;
            }
            if (System.Windows.MessageBox.Show(LB_File.SelectedItem.ToString() + " を削除しますか?", "削除", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // The path is built from the selected list entry, which is a name in savePath.
                System.IO.File.Delete(savePath + "\\" + LB_File.SelectedItem.ToString());
                LB_File_Update();
            }
        }

        private void BU_FileOK_Click(object sender, RoutedEventArgs e)
        {
            FileGo();
        }

        private void TX_File_KeyDown(object sender, KeyEventArgs e)
        {
            if(e.Key == Key.Return)
            {
                FileGo();
            }
        }

        private void LB_File_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                FileGo();
            }
        }

        /// <summary>
        /// Dispatches on the OK button's caption, set by Panel_Change, and then always closes the
        /// panel. Open needs a selected list entry; save writes to whatever name is in the box.
        /// </summary>
        private void FileGo()
        {
            switch (BU_FileOK.Content.ToString())
            {
                case "開く":
                    if (LB_File.SelectedIndex == -1)
                    {
                        break;
                    }
                    iniFile_Load(savePath + "\\" + TX_File.Text);
                    break;
                case "保存":
                    iniFile_Save(savePath + "\\" + TX_File.Text);
                    break;
            }
            Panel_Change(0);
        }

        /// <summary>
        /// Reads a settings file in the layout iniFile_Save writes and applies each value to the
        /// controls as it goes. A missing file does nothing, and any exception stops the read
        /// silently, keeping the values applied so far.
        /// </summary>
        private void iniFile_Load(string iniPath)
        {
            if (!System.IO.File.Exists(iniPath))
            {
                return;
            }

            string sts;
            int myNum;

            int verM = 0;
            try
            {
                using (System.IO.StreamReader sr = new System.IO.StreamReader(iniPath, System.Text.Encoding.GetEncoding("Shift_JIS")))
                {
                    // Four leading lines, written empty by iniFile_Save, are skipped.
                    sts = sr.ReadLine();
                    sts = sr.ReadLine();
                    sts = sr.ReadLine();
                    sts = sr.ReadLine();

                    sts = sr.ReadLine();    // version
                    // Only the number before the first dot is kept, e.g. "30.05" gives 30. A line
                    // without a dot throws and ends the load.
                    int.TryParse(sts.Substring(0, sts.IndexOf(".")), out verM);

                    // 編集
                    sts = sr.ReadLine();    // font
                    CB_Font.SelectedItem = sts;

                    sts = sr.ReadLine();    // FontSize
                    myNum = 12;
                    if (int.TryParse(sts, out myNum))
                    {
                        // Files with a version below 28 hold sizes in another unit, scaled by
                        // 20/15 with integer division, e.g. 12 becomes 16. A size such as "32.5"
                        // fails int.TryParse and leaves the current size.
                        if (verM < 28)
                        {
                            myNum = (myNum * 20 / 15);
                            sts = myNum.ToString();
                        }
                        CB_FontSize.Text = sts;
                    }

                    sts = sr.ReadLine();    // Bold
                    myNum = 0;
                    if (int.TryParse(sts, out myNum))
                    {
                        CB_Bold.IsChecked = myNum == 1;
                    }

                    sts = sr.ReadLine();    // Italic
                    myNum = 0;
                    if (int.TryParse(sts, out myNum))
                    {
                        CB_Italic.IsChecked = myNum == 1;
                    }

                    sts = sr.ReadLine();    // Underline
                    myNum = 0;
                    if (int.TryParse(sts, out myNum))
                    {
                        CB_Underline.IsChecked = myNum == 1;
                    }

                    sts = sr.ReadLine();    // Strikethrough
                    myNum = 0;
                    if (int.TryParse(sts, out myNum))
                    {
                        CB_Strikethrough.IsChecked = myNum == 1;
                    }

                    sts = sr.ReadLine();    // Shadow
                    myNum = 0;
                    if (int.TryParse(sts, out myNum))
                    {
                        CB_Shadow.IsChecked = myNum == 1;
                    }

                    sts = sr.ReadLine();    // Bordering
                    myNum = 0;
                    if (int.TryParse(sts, out myNum))
                    {
                        CB_Bordering.IsChecked = myNum == 1;
                    }

                    sts = sr.ReadLine();    // Tategaki
                    myNum = 0;
                    if (int.TryParse(sts, out myNum))
                    {
                        CB_Tategaki.IsChecked = myNum == 1;
                    }

                    sts = sr.ReadLine();    // Waku
                    myNum = 0;
                    if (int.TryParse(sts, out myNum))
                    {
                        CB_Waku.SelectedIndex = myNum;
                    }

                    // 色
                    sts = sr.ReadLine();    // Col1
                    // A colour line may be "#AARRGGBB" or, in older files, a decimal integer with
                    // red in the low byte. Example: 255 gives "0000FF", which is reordered to
                    // "#FFFF0000", opaque red. Other text is passed on unchanged.
                    if (sts.Substring(0, 1) != "#")
                    {
                        myNum = 0;
                        if (int.TryParse(sts, out myNum))
                        {
                            sts = myNum.ToString("X6");
                            sts = "#FF" + sts.Substring(4, 2) + sts.Substring(2, 2) + sts.Substring(0, 2);
                        }
                    }
                    BU_Col1.Background = new SolidColorBrush(ConvCol_toColor(sts));
                    BU_Col_ColorSet(BU_Col1);

                    sts = sr.ReadLine();    // Col2
                    if (sts.Substring(0, 1) != "#")
                    {
                        myNum = 0;
                        if (int.TryParse(sts, out myNum))
                        {
                            sts = myNum.ToString("X6");
                            sts = "#FF" + sts.Substring(4, 2) + sts.Substring(2, 2) + sts.Substring(0, 2);
                        }
                    }
                    BU_Col2.Background = new SolidColorBrush(ConvCol_toColor(sts));
                    BU_Col_ColorSet(BU_Col2);

                    sts = sr.ReadLine();    // Shadow
                    if (sts.Substring(0, 1) != "#")
                    {
                        myNum = 0;
                        if (int.TryParse(sts, out myNum))
                        {
                            sts = myNum.ToString("X6");
                            sts = "#FF" + sts.Substring(4, 2) + sts.Substring(2, 2) + sts.Substring(0, 2);
                        }
                    }
                    BU_Shadow.Background = new SolidColorBrush(ConvCol_toColor(sts));
                    BU_Col_ColorSet(BU_Shadow);

                    sts = sr.ReadLine();    // Bordering
                    if (sts.Substring(0, 1) != "#")
                    {
                        myNum = 0;
                        if (int.TryParse(sts, out myNum))
                        {
                            sts = myNum.ToString("X6");
                            sts = "#FF" + sts.Substring(4, 2) + sts.Substring(2, 2) + sts.Substring(0, 2);
                        }
                    }
                    BU_Bordering.Background = new SolidColorBrush(ConvCol_toColor(sts));
                    BU_Col_ColorSet(BU_Bordering);

                    sts = sr.ReadLine();    // Waku
                    if (sts.Substring(0, 1) != "#")
                    {
                        myNum = 0;
                        if (int.TryParse(sts, out myNum))
                        {
                            sts = myNum.ToString("X6");
                            sts = "#FF" + sts.Substring(4, 2) + sts.Substring(2, 2) + sts.Substring(0, 2);
                        }
                    }
                    BU_Waku.Background = new SolidColorBrush(ConvCol_toColor(sts));
                    BU_Col_ColorSet(BU_Waku);

                    // Each text line loses its "&%$#" markers and gets its commas back from
                    // "#$%&".
                    sts = sr.ReadLine();    // TX1.Text
                    sts = sts.Replace("#$%&", ",").Replace("&%$#", "");
                    TX1.Text = sts;
                    sts = sr.ReadLine();
                    // Lines are appended until the stream ends. The last line read is the
                    // "[TextEnd]" marker, and it is not appended because EndOfStream is already
                    // true by then.
                    while (!sr.EndOfStream)
                    {
                        sts = sts.Replace("#$%&", ",").Replace("&%$#", "");
                        TX1.Text = TX1.Text + "\r\n" + sts;
                        sts = sr.ReadLine();
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the settings one value per line, in the order iniFile_Load reads them, and
        /// overwrites any existing file. Errors are reported in a message box rather than thrown.
        /// </summary>
        private void iniFile_Save(string iniPath)
        {
            try
            {
                using (System.IO.StreamWriter sw = new System.IO.StreamWriter(iniPath, false, System.Text.Encoding.GetEncoding("Shift_JIS")))
                {
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");
                    sw.WriteLine("");

                    // Everything after "Ver. " is written, trailing spaces included, e.g. "1.05
                    // "; the loader keeps only the part before the dot.
                    sw.WriteLine(lbVer.Content.ToString().Substring(5));

                    sw.WriteLine(CB_Font.SelectedItem.ToString());
                    // A decimal comma becomes a dot so the stored size does not contain the comma
                    // that the text encoding below replaces.
                    sw.WriteLine(CB_FontSize.Text.Replace(",", "."));
                    sw.WriteLine(CB_Bold.IsChecked == true ? 1 : 0);
                    sw.WriteLine(CB_Italic.IsChecked == true ? 1 : 0);
                    sw.WriteLine(CB_Underline.IsChecked == true ? 1 : 0);
                    sw.WriteLine(CB_Strikethrough.IsChecked == true ? 1 : 0);
                    sw.WriteLine(CB_Shadow.IsChecked == true ? 1 : 0);
                    sw.WriteLine(CB_Bordering.IsChecked == true ? 1 : 0);
                    sw.WriteLine(CB_Tategaki.IsChecked == true ? 1 : 0);
                    sw.WriteLine(CB_Waku.SelectedIndex.ToString());

                    // Brush ToString() gives "#AARRGGBB", the form ConvCol_toColor parses back,
                    // transparent marker included.
                    sw.WriteLine(BU_Col1.Background.ToString());
                    sw.WriteLine(BU_Col2.Background.ToString());
                    sw.WriteLine(BU_Shadow.Background.ToString());
                    sw.WriteLine(BU_Bordering.Background.ToString());
                    sw.WriteLine(BU_Waku.Background.ToString());

                    // The text is wrapped in "&%$#", commas become "#$%&", and every line after a
                    // break is prefixed with the marker. Example: "a,b\r\nc" is written as the
                    // lines "&%$#a#$%&b" and "&%$#c&%$#".
                    string s2 = "&%$#" + TX1.Text + "&%$#";
                    s2 = s2.Replace(",", "#$%&").Replace("\r\r", "\r").Replace("\r\n", "\r\n&%$#");
                    sw.WriteLine(s2);

                    // The end marker line is what stops the loader's text loop.
                    sw.WriteLine("[TextEnd]");
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("保存できませんでした\n" + ex.Message, "保存");
            }
        }

        /// <summary>
        /// Encodes bitmapSource to the path, as PNG for 0 or BMP for 1; any other value leaves an
        /// empty file. The encF parameter hides the field of the same name, and the null check
        /// looks at the rtbE field, not the argument.
        /// </summary>
        private void Bitmap_Save(BitmapSource bitmapSource, string path, int encF)
        {
            if (this.rtbE == null)
            {
                return;
            }
            // FileMode.Create replaces an existing file, and FileShare.None keeps others from
            // opening it until it is written.
            using (var fileStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                switch (encF)
                {
                    case 0:
                        BitmapEncoder pngEncoder = new PngBitmapEncoder();
                        pngEncoder.Frames.Add(BitmapFrame.Create(bitmapSource));
                        pngEncoder.Save(fileStream);
                        break;
                    case 1:
                        BitmapEncoder bmpEncoder = new BmpBitmapEncoder();
                        bmpEncoder.Frames.Add(BitmapFrame.Create(bitmapSource));
                        bmpEncoder.Save(fileStream);
                        break;
                }
            }
        }

        /// <summary>
        /// AppData folder for gmoji.ini, atestmp and the napp5m.sys image, created in the
        /// constructor.
        /// </summary>
        private string appdataPath;
        /// <summary>
        /// Background and frame layer from DrawWaku, at rtb1's size.
        /// </summary>
        System.Windows.Media.Imaging.RenderTargetBitmap rtbW;
        /// <summary>
        /// Text layer in the main text colour; its size sets the size of the frame and the
        /// composite.
        /// </summary>
        System.Windows.Media.Imaging.RenderTargetBitmap rtb1;
        /// <summary>
        /// Text in the border colour; refreshed only while bordering is checked.
        /// </summary>
        System.Windows.Media.Imaging.RenderTargetBitmap rtb2;
        /// <summary>
        /// Text in the shadow colour; refreshed only while the shadow is checked.
        /// </summary>
        System.Windows.Media.Imaging.RenderTargetBitmap rtb3;
        /// <summary>
        /// Composite from BitmapDraw. It is shown in Img1 and used for copy, desktop save and the
        /// companion-mode image file.
        /// </summary>
        public System.Windows.Media.Imaging.RenderTargetBitmap rtbE;
        /// <summary>
        /// Rotation in degrees for the current vertical character, set by Tategaki_CharAdjust.
        /// </summary>
        private double tategakiAngle;
        /// <summary>
        /// Horizontal scale for the current vertical character: 1, or -1 to mirror it.
        /// </summary>
        private double tategakiScaleX;
        /// <summary>
        /// Shift of the current vertical character as a fraction of the cell size.
        /// </summary>
        private System.Windows.Point tategakiPoint;
        private DispatcherTimer timer1;
        private System.Windows.Media.ImageBrush transparent_tileBrush;
        /// <summary>
        /// Set by BU_Col_Click before WindowCol opens: 0 for the background button, -1 for the
        /// others.
        /// </summary>
        public int WinColF;
        /// <summary>
        /// 0 by default. Window_Closing sets it to 1 in the price-tag and address modes, which
        /// gives a white backdrop and BMP output.
        /// </summary>
        private int encF;
    }
}
