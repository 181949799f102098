/*
 * Builds a Windows .ico file from images through a small WinForms window. The image files come
 * from a list filled by a file dialog, drag and drop or the command line, and there are two modes:
 * one file per icon frame, or one image scaled to each checked size. Main sets up the runtime,
 * then the size tables, then the form, because the form builder loops over those tables. All
 * controls are static fields shared by the handlers. MakeIconClick loads the bitmaps, can make a
 * key colour transparent, scales when needed, and hands the frames to IconBuild, which writes the
 * file bytes.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Reflection;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using PABCSystem;

namespace IconMake
{
    public class Program
    {
        public static Form       MainForm;           //Главное окно программы
        public static ListBox    Sources;            //Список входящих изображений
        public static GroupBox   SettingsBox;        //Группа настроек
        public static RadioButton BySources;         //Настройка по списку файлов изображений
        public static RadioButton ByScaling;         //Настройка по одному файлу изображения с масштабированием
        public static Panel      FrameSizeBox;       //Группа выбора размеров входящих изображений
        /// <summary>
        /// Runs in parallel with FrameSizes: checkbox i stands for FrameSizes[i], and its Tag holds
        /// that size for MakeIconClick.
        /// </summary>
        public static CheckBox[] FrameSize;          //Коллекция чекбоксов выбора размера входящих изображений
        public static int[] FrameSizes; //Коллекция размеров входящих изображений
        public static CheckBox   ColorEnable;        //Чекбокс включения замены цвета
        /// <summary>
        /// Its ForeColor, not its text, holds the key colour that DoTransparent compares against.
        /// </summary>
        public static Label      ColorSelect;        //Виджет выбора цвета замены
        public static Button     AddSource;          //Добавить исходник
        public static Button     MakeIcon;           //Собрать иконку
        /// <summary>
        /// Guards InitSystem so that the configuration entries and module setup happen at most
        /// once.
        /// </summary>
        public static bool       Initialized;        //Признак выполненной инициализации
        
        
        
        [STAThread]
        public static void Main()
        {
            // InitFields must run before RunMainForm, which indexes FrameSize and FrameSizes.
            InitSystem();
            InitFields();
            RunMainForm();
            // Runs only after Application.Run returns, that is, after the main window has closed.
            PABCSystem_implementation______.PABCSystem_implementation______.FinalizeModule();
        }
        
        
        //Заглушка активности графической формы
        public static void WaitGMW() {}
        
        
        //Загрузка файла с изображением
        public static Bitmap ImageLoad(string fname)
        {
            Bitmap result = null;
            try
            {
                // Draws the loaded image into a new bitmap, which is what gets returned and later
                // edited with SetPixel or cloned.
                result = new Bitmap(new Bitmap(fname));
            }
            catch (Exception e)
            {
                // On any load error the user sees the message and null is returned; callers stop
                // the build on null.
                MessageBox.Show($"Load file \"{fname}\" error: {e.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            return result;
        }
        
        
        //Масштабирование изображения
        public static Bitmap ImageScale(Bitmap img, int width)
        {
            // The target is always square, so a non-square source is stretched; for example, a
            // 48x32 image scaled to 32 becomes 32x32.
            Bitmap result = new Bitmap(width, width);
            Graphics graph = Graphics.FromImage(result);
            graph.PageUnit = GraphicsUnit.Pixel;
            graph.InterpolationMode = InterpolationMode.High;
            graph.CompositingQuality = CompositingQuality.HighQuality;
            graph.SmoothingMode = SmoothingMode.AntiAlias;
            graph.DrawImage(img, 0f, 0f, (float)(width - 0.5), (float)(width - 0.5));
            return result;
        }
        
        
        //Сборка иконки из коллекции изображений
        public static void IconBuild(string fname, Bitmap[] frames)
        {
            var sc = frames.Length;
            // Total file size: a 6-byte icon header, then a 16-byte directory entry and a 40-byte
            // bitmap header for each frame, plus each frame's image data.
            var offset = 6 + 16 * sc + 40 * sc;
            for (var i = 0; i <= sc - 1; i++)
                offset += 4 * (frames[i].Width + (frames[i].Width + 31) / 32) * frames[i].Height;
            
            byte[] memory = new byte[offset];
            int pos = 0;
            // Starts at the end of the directory and serves both as the write cursor for the
            // bitmap blocks and as the offset recorded in each directory entry.
            int sc_size = 6 + 16 * sc;
            // Icon header fields: reserved 0, type 1 for an icon, then a 16-bit frame count. The
            // 4-byte copies advance by only 2, so each next write covers the upper zero bytes.
            Array.Copy(BitConverter.GetBytes(0), 0, memory, pos, 4);
            pos += 2;
            Array.Copy(BitConverter.GetBytes(1), 0, memory, pos, 4);
            pos += 2;
            Array.Copy(BitConverter.GetBytes(sc), 0, memory, pos, 2);
            pos += 2;
            for (var i = 0; i <= sc - 1; i++)
            {
                var img_size = 4 * (frames[i].Width + (frames[i].Width + 31) / 32) * frames[i].Height;
                // Width and height are single bytes, so 256 wraps to 0, which the icon format
                // reads as 256.
                memory[pos] = (byte)frames[i].Width;
                pos += 1;
                memory[pos] = (byte)frames[i].Height;
                pos += 1;
                // Colour count 0 (no palette), then the reserved byte.
                memory[pos] = 0;
                pos += 1;
                memory[pos] = 0;
                pos += 1;
                // One colour plane and 32 bits per pixel.
                Array.Copy(BitConverter.GetBytes(1), 0, memory, pos, 2);
                pos += 2;
                Array.Copy(BitConverter.GetBytes(32), 0, memory, pos, 2);
                pos += 2;
                // Byte count of this frame's block: the 40-byte header plus the pixel and mask
                // data.
                Array.Copy(BitConverter.GetBytes(40 + img_size), 0, memory, pos, 4);
                pos += 4;
                // The block for this frame starts where the previous frame's block ended, so the
                // blocks lie back to back in frame order.
                Array.Copy(BitConverter.GetBytes(sc_size), 0, memory, pos, 4);
                pos += 4;
                // The 40-byte bitmap header is written at the data cursor, not in the directory.
                Array.Copy(BitConverter.GetBytes(40), 0, memory, sc_size, 4);
                sc_size += 4;
                Array.Copy(BitConverter.GetBytes(frames[i].Width), 0, memory, sc_size, 4);
                sc_size += 4;
                // Height is doubled because an icon bitmap header counts the colour image and the
                // mask together.
                Array.Copy(BitConverter.GetBytes(2 * frames[i].Height), 0, memory, sc_size, 4);
                sc_size += 4;
                Array.Copy(BitConverter.GetBytes(1), 0, memory, sc_size, 2);
                sc_size += 2;
                Array.Copy(BitConverter.GetBytes(32), 0, memory, sc_size, 2);
                sc_size += 2;
                // Compression 0 means uncompressed RGB, followed by the image size. The four zeros
                // after it are resolution and palette counts.
                Array.Copy(BitConverter.GetBytes(0), 0, memory, sc_size, 4);
                sc_size += 4;
                Array.Copy(BitConverter.GetBytes(img_size), 0, memory, sc_size, 4);
                sc_size += 4;
                Array.Copy(BitConverter.GetBytes(0), 0, memory, sc_size, 4);
                sc_size += 4;
                Array.Copy(BitConverter.GetBytes(0), 0, memory, sc_size, 4);
                sc_size += 4;
                Array.Copy(BitConverter.GetBytes(0), 0, memory, sc_size, 4);
                sc_size += 4;
                Array.Copy(BitConverter.GetBytes(0), 0, memory, sc_size, 4);
                sc_size += 4;
                // Rows go from bottom to top, as bottom-up DIB data needs, with each pixel written
                // in B, G, R, A byte order.
                for (var y = frames[i].Height - 1; y >= 0; y--)
                    for (var x = 0; x <= frames[i].Width - 1; x++)
                    {
                        var clr = frames[i].GetPixel(x, y);
                        memory[sc_size] = clr.B;
                        sc_size += 1;
                        memory[sc_size] = clr.G;
                        sc_size += 1;
                        memory[sc_size] = clr.R;
                        sc_size += 1;
                        memory[sc_size] = clr.A;
                        sc_size += 1;
                    }
                // Прозрачная маска
                for (var y = frames[i].Height - 1; y >= 0; y--)
                    for (var k = 0; k <= (frames[i].Width + 31) / 32 - 1; k++)
                    {
                        memory[sc_size] = 0;
                        sc_size += 1;
                        memory[sc_size] = 0;
                        sc_size += 1;
                        memory[sc_size] = 0;
                        sc_size += 1;
                        memory[sc_size] = 0;
                        sc_size += 1;
                    }
            }
            // The cursor ends exactly at the computed size, so the whole buffer is written in one
            // call.
            File.WriteAllBytes(fname, memory);
        }
        
        
        //Прозрачность указанного цвета в изображении
        public static void DoTransparent(Bitmap self, Color key)
        {
            // Colour equality includes alpha, and the key is always built with alpha 255, so only
            // fully opaque pixels of that RGB become transparent black.
            for (int x = 0; x <= self.Width - 1; x++)
                for (int y = 0; y <= self.Height - 1; y++)
                    if (self.GetPixel(x, y) == key) self.SetPixel(x, y, Color.FromArgb(0, 0, 0, 0));
        }
        
        //*** Обработчики событий
        
        public static void SettingsRadioButtonCheckedChanged(object sender, EventArgs e)
        {
            // The size checkboxes only apply in scaling mode.
            FrameSizeBox.Enabled = ByScaling.Checked;
            // Scaling mode uses only the first list entry, so a list of several files is cleared
            // when switching to it.
            if ((ByScaling.Checked) && (Sources.Items.Count > 1)) Sources.Items.Clear();
        }
        
        //Выбор цвета замены
        public static void ColorSelectClick(object sender, EventArgs e)
        {
            ColorDialog color_dlg = new ColorDialog();
            color_dlg.Color = ColorSelect.ForeColor;
            if (color_dlg.ShowDialog() == DialogResult.OK)
            {
                // The alpha is forced to 255 so the key matches opaque pixels. The label shows RGB
                // in hex; for example, R=255, G=128, B=0 gives #FF8000.
                ColorSelect.ForeColor = Color.FromArgb(255, color_dlg.Color.R, color_dlg.Color.G, color_dlg.Color.B);
                ColorSelect.Text = $"#{color_dlg.Color.R:X2}{color_dlg.Color.G:X2}{color_dlg.Color.B:X2}";
            }
        }
        
        //Добавление файла в список исходников
        public static void AddSourceClick(object sender, EventArgs e)
        {
            OpenFileDialog file = new OpenFileDialog();
            file.Title = "Select image source file";
            // Several files can be picked in list mode only; in scaling mode each dialog adds one
            // file.
            file.Multiselect = BySources.Checked;
            file.Filter = "Portable Network Graphics (*.png)|*.png|Windows Bitmap (*.bmp)|*.bmp|Photo Picture (*.jpg;*.jpeg)|*.jpg;*.jpeg|Graphics Interchange (*.gif)|*.gif";
            file.FilterIndex = 0;
            if (file.ShowDialog() == DialogResult.OK)
            {
                if (BySources.Checked)
                {
                    foreach (string fil in file.FileNames)
                        Sources.Items.Add(fil);
                }
                else Sources.Items.Add(file.FileName);
            }
        }
        
        //Сборка иконки
        public static void MakeIconClick(object sender, EventArgs e)
        {
            SaveFileDialog file = new SaveFileDialog();
            file.Title = "Select destination file";
            file.Filter = "Windows Icon (*.ico)|*.ico";
            Bitmap[] frames = null;
            if (file.ShowDialog() == DialogResult.OK)
            {
                if (Sources.Items.Count > 0)
                {
                    if (BySources.Checked)
                    {
                        // One frame per list entry, in list order. If any load fails, the method
                        // returns and no file is written; ImageLoad has already shown the error.
                        frames = new Bitmap[Sources.Items.Count];
                        for (var i = 0; i <= Sources.Items.Count - 1; i++)
                        {
                            frames[i] = ImageLoad(Sources.Items[i].ToString());
                            if (frames[i] == null) return;
                        }
                        // Transparency is applied only after every frame has loaded.
                        if (ColorEnable.Checked)
                            for (var i = 0; i <= frames.Length - 1; i++)
                                DoTransparent(frames[i], ColorSelect.ForeColor);
                    }
                    else
                    {
                        // Scaling mode reads only the first entry, whatever else the list holds.
                        var img = ImageLoad(Sources.Items[0].ToString());
                        if (img == null) return;
                        if (ColorEnable.Checked) DoTransparent(img, ColorSelect.ForeColor);
                        // Counts the checked sizes to size the frame array; with none checked the
                        // build is refused.
                        var sc = FrameSize.Sum(a => a.Checked ? 1 : 0);
                        if (sc > 0)
                        {
                            var j = 0;
                            frames = new Bitmap[sc];
                            for (var i = 0; i <= FrameSize.Length - 1; i++)
                                if (FrameSize[i].Checked)
                                {
                                    var sz = (int)FrameSize[i].Tag;
                                    // When a checked size equals the image width, the image is
                                    // cloned without resampling, so its height is kept as is;
                                    // otherwise it is scaled to a square. Frames follow FrameSizes
                                    // order, smallest first.
                                    frames[j] = (sz == img.Width) ? (Bitmap)img.Clone() : ImageScale(img, sz);
                                    j++;
                                }
                        }
                        else
                        {
                            MessageBox.Show("Not selected frame sizes.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return;
                        }
                    }
                    // Reached only after every branch above has filled the frame array.
                    IconBuild(file.FileName, frames);
                }
                else MessageBox.Show("Not selected image source files.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
        public static void ClearSourcesClick(object sender, EventArgs e)
        {
            Sources.Items.Clear();
        }
        
        public static void SourcesDragEnter(object sender, DragEventArgs e)
        {
            // Any dragged data is accepted here; the drop handler keeps only file lists.
            e.Effect = DragDropEffects.All;
        }
        
        public static void SourcesDragDrop(object sender, DragEventArgs e)
        {
            // Non-file data casts to null and is ignored. Dropped paths are not checked here, so
            // unreadable files show up only at build time through ImageLoad.
            string[] FILES = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (FILES == null) return;
            for (var i = 0; i <= FILES.Length - 1; i++)
                Sources.Items.Add(FILES[i]);
        }
        
        public static void RunMainForm()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            MainForm = new Form();
            MainForm.Size = new Size(510, 260);
            MainForm.MinimumSize = new Size(510, 260);
            // Icons and button images are read from resources embedded in the entry assembly, by
            // resource name.
            MainForm.Icon = new Icon(Assembly.GetEntryAssembly().GetManifestResourceStream("icon.ico"));
            MainForm.StartPosition = FormStartPosition.CenterScreen;
            MainForm.Text = "IconMake";
            ContextMenuStrip sources_menu = new ContextMenuStrip();
            ToolStripMenuItem c_menu = new ToolStripMenuItem();
            c_menu.Text = "Clear";
            c_menu.Image = Image.FromStream(Assembly.GetEntryAssembly().GetManifestResourceStream("clear.png"));
            c_menu.Click += new EventHandler(ClearSourcesClick);
            sources_menu.Items.Add(c_menu);
            Sources = new ListBox();
            Sources.Size = new Size(300, 220);
            Sources.Location = new Point(5, 5);
            Sources.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Sources.ContextMenuStrip = sources_menu;
            Sources.AllowDrop = true;
            Sources.DragEnter += new DragEventHandler(SourcesDragEnter);
            Sources.DragDrop += new DragEventHandler(SourcesDragDrop);
            MainForm.Controls.Add(Sources);
            SettingsBox = new GroupBox();
            SettingsBox.Size = new Size(180, 183);
            SettingsBox.Location = new Point(Sources.Left + Sources.Width + 5, 5);
            SettingsBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
            SettingsBox.Text = "Settings";
            MainForm.Controls.Add(SettingsBox);
            BySources = new RadioButton();
            BySources.Size = new Size(170, 20);
            BySources.Location = new Point(5, 15);
            BySources.Text = "By source image list";
            // List mode is the default, matching FrameSizeBox starting disabled.
            BySources.Checked = true;
            BySources.CheckedChanged += new EventHandler(SettingsRadioButtonCheckedChanged);
            SettingsBox.Controls.Add(BySources);
            ByScaling = new RadioButton();
            ByScaling.Size = new Size(170, 20);
            ByScaling.Location = new Point(5, 35);
            ByScaling.Text = "By scaling one source image";
            ByScaling.CheckedChanged += new EventHandler(SettingsRadioButtonCheckedChanged);
            SettingsBox.Controls.Add(ByScaling);
            FrameSizeBox = new Panel();
            FrameSizeBox.Size = new Size(150, 70);
            FrameSizeBox.Location = new Point(20, 55);
            FrameSizeBox.Enabled = false;
            SettingsBox.Controls.Add(FrameSizeBox);
            for (var i = 0; i <= FrameSize.Length - 1; i++)
            {
                FrameSize[i] = new CheckBox();
                FrameSize[i].Size = new Size(70, 15);
                // Lays the checkboxes out as two columns of four: column i/4, row i%4. For
                // example, i=5 (80x80) goes to column 1, row 1, at (75, 20).
                FrameSize[i].Location = new Point(75 * (i / 4), 5 + 15 * (i % 4));
                FrameSize[i].Text = FrameSizes[i] + "x" + FrameSizes[i];
                // The boxed int read back with a cast in MakeIconClick.
                FrameSize[i].Tag = FrameSizes[i];
                FrameSizeBox.Controls.Add(FrameSize[i]);
            }
            ColorEnable = new CheckBox();
            ColorEnable.Size = new Size(170, 19);
            ColorEnable.Location = new Point(5, 130);
            ColorEnable.Text = "Transparent color";
            SettingsBox.Controls.Add(ColorEnable);
            ColorSelect = new Label();
            ColorSelect.Size = new Size(170, 25);
            ColorSelect.Location = new Point(5, 150);
            ColorSelect.BorderStyle = BorderStyle.FixedSingle;
            ColorSelect.Font = new Font("Consolas", 10, FontStyle.Regular, GraphicsUnit.Point);
            ColorSelect.TextAlign = ContentAlignment.MiddleCenter;
            // The initial text and ForeColor show the same opaque red, so the label agrees with
            // the colour used.
            ColorSelect.Text = "#FF0000";
            ColorSelect.BackColor = Color.White;
            ColorSelect.ForeColor = Color.FromArgb(255, 255, 0, 0);
            ColorSelect.Cursor = Cursors.Hand;
            ColorSelect.Click += new EventHandler(ColorSelectClick);
            SettingsBox.Controls.Add(ColorSelect);
            AddSource = new Button();
            AddSource.Size = new Size(85, 24);
            AddSource.Location = new Point(SettingsBox.Left, SettingsBox.Top + SettingsBox.Height + 5);
            AddSource.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            AddSource.Text = "  Source";
            AddSource.ImageAlign = ContentAlignment.MiddleLeft;
            AddSource.Image = Image.FromStream(Assembly.GetEntryAssembly().GetManifestResourceStream("add.png"));
            AddSource.Click += new EventHandler(AddSourceClick);
            MainForm.Controls.Add(AddSource);
            MakeIcon = new Button();
            MakeIcon.Size = new Size(85, 24);
            MakeIcon.Location = new Point(AddSource.Left + AddSource.Width + 10, SettingsBox.Top + SettingsBox.Height + 5);
            MakeIcon.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            MakeIcon.Text = "  Icon";
            MakeIcon.ImageAlign = ContentAlignment.MiddleLeft;
            MakeIcon.Image = Image.FromStream(Assembly.GetEntryAssembly().GetManifestResourceStream("compile.png"));
            MakeIcon.Click += new EventHandler(MakeIconClick);
            MainForm.Controls.Add(MakeIcon);
            // Element 0 is the program path, so only later arguments are added, with surrounding
            // quotes trimmed.
            var CMDL_PARAMS = Environment.GetCommandLineArgs();
            if (CMDL_PARAMS.Length > 1)
                for (var i = 1; i <= CMDL_PARAMS.Length - 1; i++)
                    Sources.Items.Add(CMDL_PARAMS[i].Trim('"'));
            Application.Run(MainForm);
        }
        
        
        /// <summary>
        /// Sets up the runtime library for a windowed program with a Russian locale, then runs its
        /// module setup, all under the Initialized guard.
        /// </summary>
        public static void InitSystem()
        {
            if (!Initialized)
            {
                Initialized = true;
                PABCSystem.PABCSystem.IsConsoleApplication = false;
                
                PABCSystem.PABCSystem.__CONFIG__.Add("locale", "ru");
                
                PABCSystem.PABCSystem.__CONFIG__.Add("full_locale", "ru-RU");
                
                PABCSystem_implementation______.PABCSystem_implementation______.InitModule();
                
                PABCExtensions_implementation______.PABCExtensions_implementation______.InitModule();
            }
            
        }
        
        public static void InitFields()
        {
            // Eight checkboxes for eight sizes. The two arrays must stay the same length, since
            // RunMainForm reads FrameSizes[i] for each checkbox.
            FrameSize = new CheckBox[8];
            FrameSizes = new int[]{ 16, 24, 32, 48, 64, 80, 128, 256};
            
        }
    }
}
