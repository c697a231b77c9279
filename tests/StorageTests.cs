/*
 * Calls the storage types directly against the files AppPaths names under the HOME of the test
 * run. Each test first deletes or writes the file it reads, so the order of tests doesn't matter.
 * The memo and copy stores are shown throwing on an unreadable file and leaving it as it was. The
 * settings and memo loaders instead fall back to defaults. Other tests pin how out-of-range
 * values, legacy file shapes and generated output paths come back.
 */
using System.Text.Json;
using RenriRa;

/// <summary>
/// The calls the rest of the program makes into the memo list, the copy history, the settings and
/// the paths, all under the HOME the test run points at.
/// </summary>
public class StorageTests
{
    [Fact]
    public void MemoListPromotesGetsDeletesAndUpdates()
    {
        // Starting with no file gives an empty list.
        File.Delete(AppPaths.MemoFile);
        var store = new MemoStore();

        Assert.True(store.Promote("a"));
        Assert.True(store.Promote("b\nc"));
        // Promoting "a" again moves it to the top without a duplicate: [a], then [b\r\nc, a], then
        // [a, b\r\nc].
        Assert.True(store.Promote("a"));
        // Whitespace-only text returns false and adds nothing.
        Assert.False(store.Promote(" \r\n "));
        Assert.Equal(["a", "b\r\nc"], store.Items);

        Assert.Equal("b\r\nc", store.GetAt(1));
        // An index past the end gives "". A negative index fails to delete.
        Assert.Equal("", store.GetAt(2));
        Assert.False(store.DeleteAt(-1));
        Assert.True(store.DeleteAt(0));
        Assert.Equal(["b\r\nc"], store.Items);
    }

    [Fact]
    public void MemoUpdateRemovesDuplicatesAndShiftsTheEditedSlot()
    {
        File.Delete(AppPaths.MemoFile);
        var store = new MemoStore();
        store.Promote("c");
        store.Promote("b");
        // Each Promote goes on top, leaving [a, b, c].
        store.Promote("a");

        // Slot 2 becomes "a", and the older "a" at 0 is removed as a duplicate, so the edited memo
        // shifts to index 1: [b, a].
        Assert.True(store.UpdateAt(2, "a"));
        Assert.Equal(["b", "a"], store.Items);
        // A lone CR is stored as CRLF.
        Assert.True(store.UpdateAt(0, "x\ry"));
        Assert.Equal(["x\r\ny", "a"], store.Items);
        // Blank text deletes the slot instead of storing it.
        Assert.True(store.UpdateAt(1, "  "));
        Assert.Equal(["x\r\ny"], store.Items);
        // Index 1 is now past the end, so the update fails.
        Assert.False(store.UpdateAt(1, "z"));
    }

    [Fact]
    public void MemoListReadsLegacyShapesAndKeepsAtMost200()
    {
        // The store is created before the file is written, yet Items reflects each later file, so
        // the file is read on each call.
        var store = new MemoStore();

        // A lowercase "items" key is accepted. Strings and objects with "text" or "Text" are kept.
        // Other objects, numbers and blank strings are skipped.
        File.WriteAllText(AppPaths.MemoFile, """{"items":["s",{"text":"t"},{"Text":"u"},{"other":"v"},5,"  "]}""");
        Assert.Equal(["s", "t", "u"], store.Items);
        // A single-memo file with only "Text" reads as a one-item list.
        File.WriteAllText(AppPaths.MemoFile, """{"Text":"single"}""");
        Assert.Equal(["single"], store.Items);
        // A file that can't be read throws and is kept, so no save writes over its memos.
        File.WriteAllText(AppPaths.MemoFile, """{"Items":["kept",""");
        // Promote throws before writing, and the constructor also reads the file and throws.
        Assert.ThrowsAny<JsonException>(() => store.Promote("new"));
        Assert.ThrowsAny<JsonException>(() => new MemoStore());
        Assert.Equal("""{"Items":["kept",""", File.ReadAllText(AppPaths.MemoFile));

        // Of 250 stored memos, only the first 200 are read.
        File.WriteAllText(AppPaths.MemoFile, JsonSerializer.Serialize(new { Items = Enumerable.Range(0, 250).Select(i => $"m{i}") }));
        Assert.Equal(200, store.Items.Count);
        store.Promote("new");
        Assert.Equal(200, store.Items.Count);
        // "new" goes on top and the oldest falls off the end: m0 to m198 plus "new" make 200.
        Assert.Equal(("new", "m198"), (store.GetAt(0), store.GetAt(199)));
    }

    [Fact]
    public void CopyHistoryKeepsLfTextInItsOwnFile()
    {
        File.Delete(AppPaths.CopyListFile);
        var store = new CopyListStore();

        Assert.True(store.Promote("a\r\nb"));
        Assert.True(store.Promote("c\rd"));
        Assert.True(store.Promote("a\nb"));
        Assert.False(store.Promote(" "));
        // The copy history stores LF: "a\r\nb" and "a\nb" are the same entry, promoted back to the
        // top.
        Assert.Equal(["a\nb", "c\nd"], store.Items);
        Assert.Equal("c\nd", store.GetAt(1));
        Assert.Equal("", store.GetAt(5));
        // With two items, index 2 is past the end.
        Assert.False(store.DeleteAt(2));
        Assert.True(store.DeleteAt(0));
        // Reading the file afresh shows the deletion was written.
        Assert.Equal(["c\nd"], AppStorage.LoadCopyList().Items);

        File.WriteAllText(AppPaths.CopyListFile, """{"Items":["kept",""");
        Assert.ThrowsAny<JsonException>(() => store.Promote("new"));
        Assert.Equal("""{"Items":["kept",""", File.ReadAllText(AppPaths.CopyListFile));
    }

    [Fact]
    public void SettingsAreCreatedAndSanitised()
    {
        File.Delete(AppPaths.ConfigFile);
        var config = AppStorage.LoadConfig();
        // A missing settings file is created with the defaults.
        Assert.True(File.Exists(AppPaths.ConfigFile));
        Assert.Equal((1280, 900, RecordScrollMode.Continuous), (config.Width, config.Height, config.RecordScrollMode));

        File.WriteAllText(AppPaths.ConfigFile, """
            {"Width":399,"Height":299,"WindowState":1,"LastMainUrl":" ","RecordScrollSpeed":0,
             "RecordStartDelaySeconds":-1,"RecordScrollDelaySeconds":-2,"RecordScrollMode":9,
             "RecordPageDisplaySeconds":0,"RecordOutputDirectory":" ","RecordOutputFileName":"clip"}
            """);
        config = AppStorage.LoadConfig();
        // Width 399 and height 299 fall back to the defaults, a minimised state becomes Normal,
        // and a blank URL takes the start page.
        Assert.Equal((1280, 900, FormWindowState.Normal, "https://www.google.com/"), (config.Width, config.Height, config.WindowState, config.LastMainUrl));
        // Speed 0 and page time 0 take their defaults, 120 and 2, not a minimum. Negative delays
        // become 0, and the undefined mode 9 becomes Continuous.
        Assert.Equal((120, 0, 0, RecordScrollMode.Continuous, 2), (config.RecordScrollSpeed, config.RecordStartDelaySeconds, config.RecordScrollDelaySeconds, config.RecordScrollMode, config.RecordPageDisplaySeconds));
        // A blank folder becomes Downloads, and a name without an extension gets ".mp4".
        Assert.Equal((AppPaths.Downloads, "clip.mp4"), (config.RecordOutputDirectory, config.RecordOutputFileName));

        config.WindowState = FormWindowState.Maximized;
        config.RecordScrollMode = RecordScrollMode.Page;
        config.Width = 10;
        AppStorage.SaveConfig(config);
        config = AppStorage.LoadConfig();
        // The width 10 saved comes back as 1280, while the valid window state and mode are kept.
        Assert.Equal((1280, FormWindowState.Maximized, RecordScrollMode.Page), (config.Width, config.WindowState, config.RecordScrollMode));

        File.WriteAllText(AppPaths.ConfigFile, "{ not json");
        Assert.Equal(1280, AppStorage.LoadConfig().Width);
        // Unparseable settings give defaults and leave the file as it was, unlike the memo list,
        // which throws.
        Assert.Equal("{ not json", File.ReadAllText(AppPaths.ConfigFile));
    }

    [Fact]
    public void RecordingSettingsAreBuiltFromTheSettingsAndClamped()
    {
        var config = AppConfig.CreateDefault();
        var settings = new RecordOperationSettings(config.RecordStartDelaySeconds, config.RecordScrollEnabled,
            config.RecordScrollDelaySeconds, config.RecordScrollSpeed, config.RecordScrollMode,
            config.RecordPageDisplaySeconds, config.RecordOutputDirectory, config.RecordOutputFileName);
        Assert.Equal((120, RecordScrollMode.Continuous, 2, AppPaths.Downloads), (settings.ScrollSpeedPxPerSec, settings.ScrollMode, settings.PageDisplaySeconds, settings.OutputDirectory));

        // Here the constructor clamps instead of taking defaults: negatives become 0, speed 0
        // becomes 1, page time 0 becomes 1, and undefined mode 7 becomes Continuous.
        settings = new RecordOperationSettings(-1, false, -2, 0, (RecordScrollMode)7, 0, " ", " clip ");
        Assert.Equal((0, 0, 1, RecordScrollMode.Continuous, 1), (settings.RecordStartDelaySeconds, settings.ScrollStartDelaySeconds, settings.ScrollSpeedPxPerSec, settings.ScrollMode, settings.PageDisplaySeconds));
        // The name " clip " is trimmed and gets ".mp4", and the blank folder becomes Downloads.
        Assert.Equal((AppPaths.Downloads, "clip.mp4"), (settings.OutputDirectory, settings.OutputFileName));
        Assert.Equal(RecordScrollMode.Page, new RecordOperationSettings(0, true, 0, 1, RecordScrollMode.Page, 1, "d", "f").ScrollMode);
    }

    [Fact]
    public void RecordingPathsFillInDownloadsNameAndTime()
    {
        // A blank folder and a null name give Downloads and "WindowRec_" with the date and time.
        Assert.Matches(@"^WindowRec_\d{8}_\d{6}\.mp4$", Path.GetFileName(AppPaths.CreateRecordingPath(" ", null)));
        Assert.Equal(AppPaths.Downloads, Path.GetDirectoryName(AppPaths.CreateRecordingPath()));

        var folder = Path.Combine(Path.GetTempPath(), "renrira-" + Guid.NewGuid().ToString("N"));
        // Only the first yyyyMMdd and HHmmss are filled in, and the later "yyyy" stays as written.
        // The missing folder is created.
        Assert.Matches(@"^take_\d{8}_\d{6}_yyyy\.mp4$", Path.GetFileName(AppPaths.CreateRecordingPath(folder, "take_yyyyMMdd_HHmmss_yyyy")));
        Assert.True(Directory.Exists(folder));
        // A name that has an extension is used as given.
        Assert.Equal(Path.Combine(folder, "clip.avi"), AppPaths.CreateRecordingPath(folder, "clip.avi"));
    }

    [Fact]
    public void CutPathsKeepStemAndTimestampAndTakeTheFirstFreeNumber()
    {
        var cut01 = Path.Combine(AppPaths.Downloads, "Rec_20240101_120000_cut01.webm");
        File.Delete(cut01);
        // The stem and timestamp are kept, the old "_cut03" is dropped, and the output goes to
        // Downloads with the first free number, 01.
        Assert.Equal(cut01, AppPaths.CreateMoveCutOutputPath("/videos/Rec_20240101_120000_cut03.webm"));

        File.WriteAllText(cut01, "");
        // With cut01 taken, the next free number is 02.
        Assert.Equal(Path.Combine(AppPaths.Downloads, "Rec_20240101_120000_cut02.webm"), AppPaths.CreateMoveCutOutputPath("/videos/Rec_20240101_120000.webm"));
        // A name without a timestamp gets the current date and time and ".mp4".
        Assert.Matches(@"^clip_\d{8}_\d{6}_cut01\.mp4$", Path.GetFileName(AppPaths.CreateMoveCutOutputPath("clip")));
    }

    [Fact]
    public void FloatingWindowStatesFallBackFieldByField()
    {
        File.Delete(AppPaths.MemoWindowFile);
        var state = AppStorage.LoadMemoWindowState();
        // Without a file, the defaults are used.
        Assert.Equal((120, 120, 404, 280), (state.X, state.Y, state.Width, state.Height));

        AppStorage.SaveMemoWindowState(new FloatingWindowState { X = 5, Y = 6, Width = 219, Height = 500 });
        state = AppStorage.LoadMemoWindowState();
        // Width 219 is refused and takes 404, while X, Y and height 500 are kept.
        Assert.Equal((5, 6, 404, 500), (state.X, state.Y, state.Width, state.Height));

        AppStorage.SaveMemoEditWindowState(new FloatingWindowState { X = -32000, Y = 40, Width = 700, Height = 139 });
        state = AppStorage.LoadMemoEditWindowState();
        // X -32000 sends Y's 40 back to 120 as well, so the position falls back as a pair. Height
        // 139 takes 360, and width 700 is kept.
        Assert.Equal((120, 120, 700, 360), (state.X, state.Y, state.Width, state.Height));
    }

    [Fact]
    public void InputPadIsVisibleUntilSavedHidden()
    {
        File.Delete(AppPaths.InputPadVisibilityFile);
        // A missing file means the pad is visible.
        Assert.True(AppStorage.LoadInputPadVisibility().Visible);
        AppStorage.SaveInputPadVisibility(new InputPadVisibilityData { Visible = false });
        Assert.False(AppStorage.LoadInputPadVisibility().Visible);
    }

    [Fact]
    public void SingleMemoAndCopyListAreSavedWithTheTime()
    {
        File.WriteAllText(AppPaths.MemoFile, """{"Text":"kept""");
        // An unreadable memo file gives empty text and is left on disk unchanged.
        Assert.Equal("", AppStorage.LoadMemo().Text);
        Assert.Equal("""{"Text":"kept""", File.ReadAllText(AppPaths.MemoFile));

        var before = DateTimeOffset.Now.AddSeconds(-1);
        // The UpdatedAt passed in is replaced by the save time. The one-second margin on before
        // allows for clock resolution.
        AppStorage.SaveMemo(new MemoData { Text = "memo", UpdatedAt = DateTimeOffset.MinValue });
        var memo = AppStorage.LoadMemo();
        Assert.Equal("memo", memo.Text);
        Assert.True(memo.UpdatedAt >= before);

        AppStorage.SaveCopyList(new CopyListData { Items = ["x"], UpdatedAt = DateTimeOffset.MinValue });
        var copyList = AppStorage.LoadCopyList();
        Assert.Equal(["x"], copyList.Items);
        Assert.True(copyList.UpdatedAt >= before);
    }

    [Fact]
    public void LogLinesGoToTheDaysFile()
    {
        // Deleting today's file first leaves only this test's lines in it.
        var logFile = AppPaths.LogFileForDate(DateTime.Now);
        File.Delete(logFile);
        AppStorage.AppendLog("first");
        AppStorage.AppendLog("second");

        Assert.Equal(Path.Combine(AppPaths.Logs, DateTime.Now.ToString("yyyyMMdd") + ".log"), logFile);
        var lines = File.ReadAllLines(logFile);
        // Each AppendLog adds one line with a bracketed timestamp before the text.
        Assert.Equal(2, lines.Length);
        Assert.Matches(@"^\[\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\] first$", lines[0]);
        Assert.EndsWith("] second", lines[1]);
    }
}
