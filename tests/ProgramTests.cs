/*
 * Runs Program.Main in this process with RunProgram, which starts a Windows Forms timer before the
 * call; Main then blocks in ShowDialog, and the timer's tick runs the test's step on the window's
 * message loop. Main decides what to store only after the step clicks Save or closes the window.
 * StartProgram starts the built RenriRa.exe under mono with its own HOME, polls the base folder
 * and standard error, then ends the process. The tests share the memo file under the run's HOME
 * and the clipboard, so the assembly attribute below turns off parallel test runs.
 */
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Text.Json;
using RenriRa;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the program's own start, Program.Main, in this process and works its Memo Edit window
/// through the window's own buttons; the voice and profile slot tests start the built program as a
/// user does.
/// </summary>
public class ProgramTests
{
    [Fact]
    public void NewMemoIsSavedAtTheTopOnlyWithSave()
    {
        // The shared memo file starts with one memo, so the new one has to land above "old".
        SeedMemos("old");

        RunProgram([], form =>
        {
            Assert.Equal("", Editor(form).Text);
            // The final assertion expects this LF to be stored as CRLF.
            Editor(form).Text = "new\nmemo";
            Click(form, "Save");
        });
        RunProgram([], form =>
        {
            Editor(form).Text = "not saved";
            // Closing without Save ends ShowDialog with a result other than OK, so Main returns
            // before it touches the store.
            form.Close();
        });
        RunProgram([], form =>
        {
            // Whitespace-only text saved with Save adds nothing, as the final list shows.
            Editor(form).Text = " \r\n ";
            Click(form, "Save");
        });

        Assert.Equal(["new\r\nmemo", "old"], new MemoStore().Items);
    }

    [Fact]
    public void MemoIndexOpensThatMemoAndSaveWritesItBack()
    {
        SeedMemos("a", "b", "c");

        // "1" is parsed as a memo index, so the window opens the second memo, "b".
        RunProgram(["1"], form =>
        {
            Assert.Equal("b", Editor(form).Text);
            Editor(form).Text = "b2";
            Click(form, "Save");
        });
        Assert.Equal(["a", "b2", "c"], new MemoStore().Items);

        RunProgram(["0"], form =>
        {
            // Saving empty text at index 0 removes "a" instead of keeping a blank memo, as the
            // assertion below the next run shows.
            Editor(form).Text = "";
            Click(form, "Save");
        });
        // Index 7 is past the end, so GetAt gives "" and saving adds nothing.
        RunProgram(["7"], form =>
        {
            Assert.Equal("", Editor(form).Text);
            Editor(form).Text = "lost";
            Click(form, "Save");
        });
        Assert.Equal(["b2", "c"], new MemoStore().Items);
    }

    [Fact]
    public void EditButtonsChangeTheTextAndHideAsTheWindowNarrows()
    {
        RunProgram([], form =>
        {
            var editor = Editor(form);
            editor.Text = "hello";
            Clipboard.SetText("XY");
            // Select(1, 3) covers "ell"; Paste replaces it and leaves the caret after the inserted
            // "XY", at 3.
            editor.Select(1, 3);
            Click(form, "Paste");
            Assert.Equal("hXYo", editor.Text);
            Assert.Equal(3, editor.SelectionStart);

            // Select(1, 2) covers "XY", which "。" replaces.
            editor.Select(1, 2);
            Click(form, "。");
            Assert.Equal("h。o", editor.Text);
            Assert.Equal(2, editor.SelectionStart);

            // Index 2 of "h。o" is "o". With a selection, ⌫ deletes only the selection.
            editor.Select(2, 1);
            Click(form, "⌫");
            Assert.Equal("h。", editor.Text);
            // With no selection, ⌫ removes the character before the caret. At 0 it changes
            // nothing.
            editor.Select(1, 0);
            Click(form, "⌫");
            Assert.Equal("。", editor.Text);
            Assert.Equal(0, editor.SelectionStart);
            Click(form, "⌫");
            Assert.Equal("。", editor.Text);

            Click(form, "Copy");
            Assert.Equal("。", Clipboard.GetText());
            Click(form, "🗑");
            Assert.Equal("", editor.Text);
            editor.Text = "a\r\nb";
            // Caret 3 is after the LF of "a\r\nb", and one ⌫ removes the CR and the LF together.
            editor.Select(3, 0);
            Click(form, "⌫");
            Assert.Equal("ab", editor.Text);

            // The header needs 446 pixels for every button; at 300 the last three go.
            form.Width = 300;
            Assert.Equal(["🎤", "🗑", "⌫"], VisibleHeaderButtons(form));
            // At 160 pixels no header button is left visible.
            form.Width = 160;
            Assert.Empty(VisibleHeaderButtons(form));
            // Widening brings back all six in their header order.
            form.Width = 600;
            Assert.Equal(["🎤", "🗑", "⌫", "。", "Paste", "Copy"], VisibleHeaderButtons(form));
            form.Close();
        });
    }

    [Fact]
    public void WindowBoundsAreSavedAndRestored()
    {
        // Without a saved state the first window takes the default size and is centred.
        File.Delete(AppPaths.MemoEditWindowFile);
        var screen = Screen.PrimaryScreen.WorkingArea;

        RunProgram([], form =>
        {
            Assert.Equal(new Size(560, 360), form.ClientSize);
            // For example, a working area 1920 wide at x 0 and a form 576 wide give Left (1920 -
            // 576) / 2 = 672.
            Assert.Equal(screen.Left + (screen.Width - form.Width) / 2, form.Left);
            Assert.Equal(screen.Top + (screen.Height - form.Height) / 2, form.Top);
            // The expected behaviour is that bounds set before Close are stored when the window
            // closes.
            form.Bounds = new Rectangle(200, 150, 600, 400);
            form.Close();
        });
        var saved = AppStorage.LoadMemoEditWindowState();
        Assert.Equal((200, 150, 600, 400), (saved.X, saved.Y, saved.Width, saved.Height));
        RunProgram([], form =>
        {
            Assert.Equal(new Rectangle(200, 150, 600, 400), form.Bounds);
            form.Close();
        });

        // Too narrow a width takes the default; bounds on no screen are recentred.
        AppStorage.SaveMemoEditWindowState(new FloatingWindowState { X = 20000, Y = 20000, Width = 100, Height = 300 });
        RunProgram([], form =>
        {
            // Width 100 falls back to 560, height 300 is kept, and the window is centred in the
            // working area.
            Assert.Equal(new Rectangle(screen.Left + (screen.Width - 560) / 2, screen.Top + (screen.Height - 300) / 2, 560, 300), form.Bounds);
            form.Close();
        });
    }

    [Fact]
    public void VoiceTypingSendsWinHOnceWhenTheWindowFirstActivates()
    {
        // The wait ends once the program reports the Win key going up on standard error.
        var (_, errors) = StartProgram("", (_, output) => output.Contains("Win (0x5B) up"));

        // Exactly these four key events, in this order, mean Win+H was sent only once.
        Assert.Equal(
            ["keybd_event: Win (0x5B) down", "keybd_event: H (0x48) down", "keybd_event: H (0x48) up", "keybd_event: Win (0x5B) up"],
            errors.Split('\n').Where(line => line.StartsWith("keybd_event")).Select(line => line.Trim()));
    }

    [Fact]
    public void SubSlotKeepsItsOwnProfileWhileMemosStayShared()
    {
        // The wait ends when memoedit_window.json appears in the Config folder of the base folder,
        // not of the profile.
        var (home, _) = StartProgram("--sub 2", (baseDir, _) => File.Exists(Path.Combine(baseDir, "Config", "memoedit_window.json")));

        // The variable home holds the returned base folder, not HOME itself.
        var profile = Path.Combine(home, "Profiles", "sub2");
        Assert.All(new[] { "Config", "Data", "Logs", "UserData" }, name => Assert.True(Directory.Exists(Path.Combine(profile, name))));
        Assert.True(File.Exists(Path.Combine(home, "Data", "memo.json")));
        Assert.False(File.Exists(Path.Combine(profile, "Data", "memo.json")));
        Assert.False(File.Exists(Path.Combine(profile, "Config", "memoedit_window.json")));

        // Not a number of at least 1: the main slot.
        var (mainHome, _) = StartProgram("--sub 0", (baseDir, _) => Directory.Exists(Path.Combine(baseDir, "Logs")));
        Assert.True(Directory.Exists(Path.Combine(mainHome, "Config")));
        Assert.False(Directory.Exists(Path.Combine(mainHome, "Profiles")));
    }

    private static void SeedMemos(params string[] items)
    {
        // The memo file is written with a PascalCase "Items" array.
        File.WriteAllText(AppPaths.MemoFile, JsonSerializer.Serialize(new { Items = items }));
    }

    private static void RunProgram(string[] args, Action<MemoEditForm> act)
    {
        Exception? failure = null;
        // The timer ticks only while a message loop runs, and that loop is the one ShowDialog
        // starts inside Main. So the timer must be started before Main, which blocks.
        using var timer = new System.Windows.Forms.Timer { Interval = 500 };
        timer.Tick += (_, _) =>
        {
            var form = Application.OpenForms.OfType<MemoEditForm>().FirstOrDefault();
            // The form can exist before it is shown, so steps wait until it is visible.
            if (form == null || !form.Visible)
                return;

            // Stopping first keeps a later tick from running the step a second time.
            timer.Stop();
            try
            {
                act(form);
            }
            catch (Exception e)
            {
                failure = e;
                // Closing ends the modal loop so that Main returns. Without this, a failed step
                // would leave ShowDialog waiting.
                form.Close();
            }
        };
        timer.Start();
        Program.Main(args);
        if (failure != null)
            throw new Exception("A step in the Memo Edit window failed.", failure);
    }

    /// <summary>
    /// Starts the built program with a fresh HOME, waits until <paramref name="done"/> holds for
    /// its base folder and standard error (30 s at most), ends it and returns both.
    /// </summary>
    private static (string BaseDir, string Errors) StartProgram(string args, Func<string, string, bool> done)
    {
        var home = Path.Combine(Path.GetTempPath(), "renrira-" + Guid.NewGuid().ToString("N"));
        var baseDir = Path.Combine(home, ".local", "share", "Window Rec");
        // The arguments are appended unquoted, so "--sub 2" arrives as two arguments.
        var start = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RenriRa.exe")}\" {args}")
        {
            UseShellExecute = false,
            RedirectStandardError = true
        };
        start.EnvironmentVariables["HOME"] = home;
        start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");

        var errors = new StringBuilder();
        using var process = Process.Start(start)!;
        // Lines arrive on another thread, and the lock keeps them from racing the polling loop.
        process.ErrorDataReceived += (_, e) => { lock (errors) errors.AppendLine(e.Data); };
        process.BeginErrorReadLine();
        // The loop checks every 200 ms, for at most 150 checks or until the process exits.
        for (var waited = 0; waited < 30000 && !process.HasExited; waited += 200)
        {
            lock (errors)
            {
                if (done(baseDir, errors.ToString()))
                    break;
            }

            Thread.Sleep(200);
        }

        if (!process.HasExited)
            process.Kill();
        // Waiting after Kill ensures the process has ended before the collected output is
        // returned.
        process.WaitForExit();
        lock (errors)
            return (baseDir, errors.ToString());
    }

    /// <summary>
    /// Single throws unless the window holds exactly one TextBox.
    /// </summary>
    private static TextBox Editor(Form form) => Find<TextBox>(form).Single();

    private static IEnumerable<string> VisibleHeaderButtons(Form form)
        => Find<Button>(form).Where(b => b.Visible && b.Text != "Save").Select(b => b.Text);

    private static IEnumerable<T> Find<T>(Control parent) where T : Control
        => parent.Controls.Cast<Control>().SelectMany(c => (c is T t ? [t] : Enumerable.Empty<T>()).Concat(Find<T>(c)));

    /// <summary>
    /// Single throws if there is no button with that text or more than one. PerformClick runs the
    /// button's Click handler.
    /// </summary>
    private static void Click(Form form, string text) => Find<Button>(form).Single(b => b.Text == text).PerformClick();
}
