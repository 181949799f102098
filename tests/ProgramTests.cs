using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using IconMake;
using Xunit;

public class ProgramTests
{
    static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "IconMakeTests")).FullName;

    static string In(string name) => Path.Combine(Dir, name);

    //Запуск IconMake.exe его же Main в новом домене; install ставит там шаги, которые выполняет таймер
    static void Run(CrossAppDomainDelegate install)
    {
        var domain = AppDomain.CreateDomain("IconMake", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            domain.DoCallBack(install);
            domain.ExecuteAssemblyByName("IconMake");
            Assert.Null(domain.GetData("error"));
        }
        finally { AppDomain.Unload(domain); }
    }

    //Шаги по одному на такт таймера, затем закрытие окон по одному сверху; шаг может открыть диалог, который ждёт следующего шага
    static void Steps(params Action[] steps)
    {
        var queue = new Queue<Action>(steps);
        var timer = new Timer { Interval = 200 };
        timer.Tick += (s, e) => Program.MainForm.BeginInvoke((Action)(() =>
        {
            try
            {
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
        Top.Controls.OfType<ComboBox>().ElementAt(1).Text = files.Length == 1 ? files[0] : string.Join(" ", files.Select(f => "\"" + f + "\""));
        Top.Controls.OfType<Button>().First(b => b.Text == button).PerformClick();
    }

    static void Raise(Control control, string on, EventArgs e) =>
        typeof(Control).GetMethod(on, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { e });

    static string[] Listed => Program.Sources.Items.Cast<string>().ToArray();

    [Fact]
    public void StartShowsTheWindowWithTheCommandLineFilesListed()
    {
        Run(() => Steps(() =>
        {
            Assert.Equal("IconMake", Program.MainForm.Text);
            Assert.True(Program.MainForm.Visible);
            Assert.Equal(new Control[] { Program.Sources, Program.SettingsBox, Program.AddSource, Program.MakeIcon }, Program.MainForm.Controls.Cast<Control>());
            Assert.Equal(Environment.GetCommandLineArgs().Skip(1).Select(a => a.Trim('"')), Listed);
            Assert.True(Program.BySources.Checked);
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
}
