/*
 * Drives the IconMake window end to end. Each test starts the program's own Main in a fresh
 * application domain, queues UI steps that a timer runs one per tick on the window's thread, and
 * then checks the list, the controls, the message text or the icon file written. Steps fill in
 * file and colour dialogs through their controls, raise protected event methods by reflection, and
 * read a message window's private text field. Written icons are parsed by hand from their ICO
 * directory and 32-bit bitmap data, then compared pixel by pixel with the pictures they came from.
 * All tests share one temp folder, so tests that save an icon delete it first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using IconMake;
using Xunit;

public class ProgramTests
{
    /// <summary>
    /// Created once, on first use of the class, and shared by every test; files left in it outlive
    /// a run, which is why tests delete their icons before making them.
    /// </summary>
    static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "IconMakeTests")).FullName;

    static string In(string name) => Path.Combine(Dir, name);

    //Запуск IconMake.exe его же Main в новом домене; install ставит там шаги, которые выполняет таймер
    static void Run(CrossAppDomainDelegate install)
    {
        // Reuses this domain's setup information, so the program loads from the same application
        // base.
        var domain = AppDomain.CreateDomain("IconMake", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            // install runs in the new domain on this thread before Main, so the timer it starts
            // belongs to the thread whose message loop Main then runs.
            domain.DoCallBack(install);
            // Blocks until Main returns, which happens once Steps has closed the main window.
            domain.ExecuteAssemblyByName("IconMake");
            // A step that threw leaves its exception text here; null means every step passed, and
            // the text becomes the assertion message.
            var error = (string)domain.GetData("error");
            Assert.True(error == null, error);
        }
        finally { AppDomain.Unload(domain); }
    }

    //Шаги по одному на такт таймера, затем закрытие окон по одному сверху; шаг может открыть диалог, который ждёт следующего шага
    static void Steps(params Action[] steps)
    {
        var queue = new Queue<Action>(steps);
        var timer = new Timer { Interval = 200 };
        // Each tick posts its work onto the main form's thread with BeginInvoke, so every step and
        // close runs on the UI thread.
        timer.Tick += (s, e) => Program.MainForm.BeginInvoke((Action)(() =>
        {
            // On failure the text goes into domain data for Run to read, and the queue is cleared
            // so the remaining steps are skipped and the windows still get closed.
            try
            {
                // With the queue empty, later ticks close windows from the top down; when the main
                // form is on top, the timer stops before it closes, ending Main.
                if (queue.Count > 0) queue.Dequeue()();
                else { var top = Top; if (top == Program.MainForm) timer.Stop(); top.Close(); }
            }
            catch (Exception ex) { AppDomain.CurrentDomain.SetData("error", ex.ToString()); queue.Clear(); }
        }));
        timer.Start();
    }

    //Верхнее окно: диалог или сообщение программы
    static Form Top => Application.OpenForms.Cast<Form>().Last();

    //Ответ файловому диалогу: имена файлов и кнопка
    static void Answer(string button, params string[] files)
    {
        // The second ComboBox on the top window gets the names: one file as is, several as quoted
        // names joined by spaces, e.g. "a.png" and "b.png" in quotes with a space between; then
        // the button with the given text is clicked.
        Top.Controls.OfType<ComboBox>().ElementAt(1).Text = files.Length == 1 ? files[0] : string.Join(" ", files.Select(f => "\"" + f + "\""));
        Top.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
    }

    /// <summary>
    /// Calls a protected On… method such as OnDragDrop through reflection, so the event fires
    /// without a real mouse or drag.
    /// </summary>
    static void Raise(Control control, string on, EventArgs e) =>
        typeof(Control).GetMethod(on, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { e });

    static string[] Listed => Program.Sources.Items.Cast<string>().ToArray();

    //Текст сообщения на верху
    static string Message => (string)Top.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Top);

    //Узор из непрозрачных точек, разный для каждого размера
    static Bitmap Picture(int width, int height)
    {
        // Red and green step by 7 per pixel and wrap at 256 (x = 40 gives 280 % 256 = 24), and
        // blue is the width, so pictures of different sizes differ; a width above 255 would make
        // FromArgb throw.
        var picture = new Bitmap(width, height);
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                picture.SetPixel(x, y, Color.FromArgb(255, 7 * x % 256, 7 * y % 256, width));
        return picture;
    }

    //Картинка 32x32 с квадратом цвета square посередине; GIF хранит её цвета точно
    static Bitmap Keyed(Color square, PixelFormat format = PixelFormat.Format24bppRgb)
    {
        // The square covers x and y from 8 to 23, a 16x16 block, on a (248, 0, 0) background;
        // format lets an expected picture keep zero alpha, which the default 24-bit format has no
        // channel for.
        var picture = new Bitmap(32, 32, format);
        for (var y = 0; y < 32; y++)
            for (var x = 0; x < 32; x++)
                picture.SetPixel(x, y, x >= 8 && x < 24 && y >= 8 && y < 24 ? square : Color.FromArgb(248, 0, 0));
        return picture;
    }

    //Кадры иконки, прочитанные из её байтов: 32-битный BMP снизу вверх
    static Bitmap[] Frames(string ico)
    {
        var bytes = File.ReadAllBytes(ico);
        // The image count is the ICO header's 16-bit field at offset 4; 16-byte directory entries
        // start at 6, so entry i has its data size at 14 + 16i and its data offset at 18 + 16i.
        return Enumerable.Range(0, BitConverter.ToUInt16(bytes, 4)).Select(i =>
        {
            var at = BitConverter.ToInt32(bytes, 18 + 16 * i);
            // The bitmap header holds the width at +4 and twice the height at +8, because that
            // height spans both the colour data and the AND mask.
            int width = BitConverter.ToInt32(bytes, at + 4), height = BitConverter.ToInt32(bytes, at + 8) / 2;
            // Expected data size: a 40-byte header, 4 bytes per pixel, and a 1-bit mask padded to
            // 32-bit rows of 4 * ((width + 31) / 32) bytes; for 48x48 that is 40 + 4 * (48 + 2) *
            // 48 = 9640.
            Assert.Equal(40 + 4 * (width + (width + 31) / 32) * height, BitConverter.ToInt32(bytes, 14 + 16 * i));
            var frame = new Bitmap(width, height);
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                {
                    // Rows are stored bottom to top after the header, so top row y reads stored
                    // row height - 1 - y; each pixel's bytes are blue, green, red, alpha.
                    var p = at + 40 + 4 * ((height - 1 - y) * width + x);
                    frame.SetPixel(x, y, Color.FromArgb(bytes[p + 3], bytes[p + 2], bytes[p + 1], bytes[p]));
                }
            return frame;
        }).ToArray();
    }

    static void AssertSame(Bitmap expected, Bitmap actual)
    {
        // Compares whole ARGB values, so a difference in alpha alone fails too.
        Assert.Equal(expected.Size, actual.Size);
        for (var y = 0; y < expected.Height; y++)
            for (var x = 0; x < expected.Width; x++)
                Assert.Equal(expected.GetPixel(x, y).ToArgb(), actual.GetPixel(x, y).ToArgb());
    }

    [Fact]
    public void StartShowsTheWindowWithTheCommandLineFilesListed()
    {
        Run(() => Steps(() =>
        {
            Assert.Equal("IconMake", Program.MainForm.Text);
            Assert.True(Program.MainForm.Visible);
            // The order of the form's controls is checked, not just their presence.
            Assert.Equal(new Control[] { Program.Sources, Program.SettingsBox, Program.AddSource, Program.MakeIcon }, Program.MainForm.Controls.Cast<Control>());
            // The expected list is the process command line minus its first entry, with quotes
            // trimmed.
            Assert.Equal(Environment.GetCommandLineArgs().Skip(1).Select(a => a.Trim('"')), Listed);
            Assert.True(Program.BySources.Checked);
            // Later tests rely on FrameSize index 0 being 16, index 2 being 32 and index 7 being
            // 256.
            Assert.Equal("16x16 24x24 32x32 48x48 64x64 80x80 128x128 256x256", string.Join(" ", Program.FrameSize.Select(c => c.Text)));
            Assert.False(Program.FrameSizeBox.Enabled);
            Assert.Equal("#FF0000", Program.ColorSelect.Text);
        }));
    }

    [Fact]
    public void SourceAddsSeveralFilesInListModeAndOneInScalingMode()
    {
        new Bitmap(16, 16).Save(In("a.png"));
        new Bitmap(16, 16).Save(In("b.png"));
        // In list mode both chosen files are appended to the cleared list; switching to scaling
        // with two items empties the list, so adding b.png leaves it alone.
        Run(() => Steps(
            () => { Program.Sources.Items.Clear(); Program.AddSource.PerformClick(); },
            () => Answer("Open", In("a.png"), In("b.png")),
            () => { Assert.Equal(new[] { In("a.png"), In("b.png") }, Listed); Program.ByScaling.PerformClick(); Program.AddSource.PerformClick(); },
            () => Answer("Open", In("b.png")),
            () => Assert.Equal(new[] { In("b.png") }, Listed)));
    }

    [Fact]
    public void DroppedFilesAreListedAndOtherDataIsNot()
    {
        Run(() => Steps(() =>
        {
            Program.Sources.Items.Clear();
            // The same args object goes to DragEnter and DragDrop, so the Effect set on enter can
            // be checked afterwards; the text-only drop adds nothing.
            var files = new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { "x.png", "y.png" }), 0, 0, 0, DragDropEffects.All, DragDropEffects.None);
            Raise(Program.Sources, "OnDragEnter", files);
            Raise(Program.Sources, "OnDragDrop", files);
            Raise(Program.Sources, "OnDragDrop", new DragEventArgs(new DataObject(DataFormats.Text, "z.png"), 0, 0, 0, DragDropEffects.All, DragDropEffects.None));
            Assert.Equal(DragDropEffects.All, files.Effect);
            Assert.Equal(new[] { "x.png", "y.png" }, Listed);
        }));
    }

    [Fact]
    public void ClearEmptiesTheList()
    {
        Run(() => Steps(() =>
        {
            Program.Sources.Items.Add("x.png");
            Program.Sources.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == "Clear").PerformClick();
            Assert.Empty(Listed);
        }));
    }

    [Fact]
    public void ScalingModeEnablesFrameSizesAndKeepsAtMostOneFile()
    {
        // Switching to scaling keeps a one-file list but empties a two-file list; switching back
        // to list mode keeps the items and disables the size boxes again.
        Run(() => Steps(() =>
        {
            Program.Sources.Items.Clear();
            Program.Sources.Items.Add("x.png");
            Program.ByScaling.PerformClick();
            Assert.True(Program.FrameSizeBox.Enabled);
            Assert.Equal(new[] { "x.png" }, Listed);
            Program.Sources.Items.Add("y.png");
            Program.BySources.PerformClick();
            Assert.False(Program.FrameSizeBox.Enabled);
            Assert.Equal(2, Listed.Length);
            Program.ByScaling.PerformClick();
            Assert.Empty(Listed);
        }));
    }

    [Fact]
    public void IconHoldsOneFrameForEachListedImage()
    {
        File.Delete(In("list.ico"));
        Picture(48, 48).Save(In("48.png"));
        Picture(16, 16).Save(In("16.png"));
        Run(() => Steps(
            () => { Program.Sources.Items.Clear(); Program.Sources.Items.Add(In("48.png")); Program.Sources.Items.Add(In("16.png")); Program.MakeIcon.PerformClick(); },
            () => Answer("Save", In("list.ico"))));
        // Frames come out in list order, 48 then 16, each unchanged from its source.
        var frames = Frames(In("list.ico"));
        Assert.Equal(2, frames.Length);
        AssertSame(Picture(48, 48), frames[0]);
        AssertSame(Picture(16, 16), frames[1]);
        // System.Drawing's Icon must also find each frame by its size in the written file.
        foreach (var size in new[] { 48, 16 })
            using (var icon = new Icon(In("list.ico"), size, size))
                Assert.Equal(size, icon.ToBitmap().Width);
    }

    [Fact]
    public void IconHoldsOneFrameForEachCheckedSize()
    {
        File.Delete(In("scaled.ico"));
        Picture(32, 32).Save(In("32.png"));
        Run(() => Steps(
            () => { Program.ByScaling.PerformClick(); Program.Sources.Items.Clear(); Program.Sources.Items.Add(In("32.png")); },
            () => { Program.FrameSize[0].Checked = Program.FrameSize[2].Checked = Program.FrameSize[7].Checked = true; Program.MakeIcon.PerformClick(); },
            () => Answer("Save", In("scaled.ico"))));
        var frames = Frames(In("scaled.ico"));
        // Checked indexes 0, 2 and 7 give frames of 16, 32 and 256; the 32x32 frame must equal the
        // 32x32 source, so a frame at the source's own size is not altered.
        Assert.Equal(new[] { 16, 32, 256 }.Select(size => new Size(size, size)), frames.Select(f => f.Size));
        AssertSame(Picture(32, 32), frames[1]);
    }

    [Fact]
    public void IconReportsAnEmptyListNoSizeAndAFileThatIsNotAnImage()
    {
        File.Delete(In("none.ico"));
        Picture(16, 16).Save(In("16.png"));
        File.WriteAllText(In("text.png"), "not an image");
        // Each error opens a message window; the next step reads its text and closes it, so the
        // main form is on top again for the following step.
        Run(() => Steps(
            () => { Program.Sources.Items.Clear(); Program.MakeIcon.PerformClick(); },
            () => Answer("Save", In("none.ico")),
            () => { Assert.Equal("Not selected image source files.", Message); Top.Close(); },
            () => { Program.Sources.Items.Add(In("16.png")); Program.ByScaling.PerformClick(); Program.MakeIcon.PerformClick(); },
            () => Answer("Save", In("none.ico")),
            () => { Assert.Equal("Not selected frame sizes.", Message); Top.Close(); },
            () => { Program.BySources.PerformClick(); Program.Sources.Items.Add(In("text.png")); Program.MakeIcon.PerformClick(); },
            () => Answer("Save", In("none.ico")),
            () => Assert.StartsWith("Load file \"" + In("text.png") + "\" error: ", Message)));
        // None of the three attempts may write the icon, which is why it was deleted first.
        Assert.False(File.Exists(In("none.ico")));
    }

    [Fact]
    public void ChosenColourIsTransparentInBothModesOnlyWhenChecked()
    {
        foreach (var ico in new[] { "keyed.ico", "scaled-keyed.ico", "plain.ico" })
            File.Delete(In(ico));
        Keyed(Color.Black).Save(In("keyed.bmp"), ImageFormat.Bmp);
        Keyed(Color.Black).Save(In("keyed.png"), ImageFormat.Png);
        Keyed(Color.Black).Save(In("keyed.gif"), ImageFormat.Gif);
        Run(() => Steps(
            () => Raise(Program.ColorSelect, "OnClick", EventArgs.Empty),
            () =>
            {
                // Finds the swatch with InternalColor black among the children of the colour
                // dialog's controls and clicks it; OK then closes the dialog.
                Raise(Top.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).First(c =>
                    c.GetType().GetProperty("InternalColor")?.GetValue(c) is Color color && color.ToArgb() == Color.Black.ToArgb()), "OnClick", EventArgs.Empty);
                Top.Controls.OfType<Button>().First(b => b.Text == "OK").PerformClick();
            },
            () =>
            {
                // The chosen colour shows both as hex text and as the selector's text colour.
                Assert.Equal("#000000", Program.ColorSelect.Text);
                Assert.Equal(Color.Black.ToArgb(), Program.ColorSelect.ForeColor.ToArgb());
                Program.ColorEnable.Checked = true;
                Program.Sources.Items.Clear();
                Program.Sources.Items.Add(In("keyed.bmp"));
                Program.Sources.Items.Add(In("keyed.gif"));
                Program.MakeIcon.PerformClick();
            },
            () => Answer("Save", In("keyed.ico")),
            () => { Program.ByScaling.PerformClick(); Program.Sources.Items.Add(In("keyed.png")); Program.FrameSize[2].Checked = true; Program.MakeIcon.PerformClick(); },
            () => Answer("Save", In("scaled-keyed.ico")),
            () => { Program.ColorEnable.Checked = false; Program.MakeIcon.PerformClick(); },
            () => Answer("Save", In("plain.ico"))));
        // With the colour enabled, the black square becomes ARGB 0 in every frame from the BMP,
        // the GIF and the scaled PNG, while the border stays opaque; with it off, the single frame
        // matches the source exactly.
        foreach (var frame in Frames(In("keyed.ico")).Concat(Frames(In("scaled-keyed.ico"))))
            AssertSame(Keyed(Color.FromArgb(0), PixelFormat.Format32bppArgb), frame);
        AssertSame(Keyed(Color.Black), Frames(In("plain.ico")).Single());
    }
}
