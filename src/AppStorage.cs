/*
 * Works out where the app keeps its data and saves its settings, memo, copy list, input-pad
 * visibility and floating-window geometry as indented JSON. AppPaths picks one profile root when
 * the type first loads, from SlotManager, and places most files under it; the memo, the copy list
 * and the memo-window geometry stay in folders shared by every profile. AppStorage loads each
 * record through LoadOrCreate and saves it through SaveJson, and both paths pass the record
 * through the same sanitizer, so stored values stay within fixed ranges. CopyListStore wraps the
 * copy list in a session-wide named mutex so that each reload, change and save runs as one step
 * across processes. AppendLog appends timestamped lines to one file per day.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace RenriRa;

/// <summary>
/// Static field initializers run in the order they are written, so every path below is derived from
/// fields declared above it.
/// </summary>
internal static class AppPaths
{
    /// <summary>
    /// Parent folder of every profile and of the shared Data and Config folders.
    /// </summary>
    private static readonly string BaseRoot =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Window Rec");

    /// <summary>
    /// BaseRoot must stay declared above this field, or it would still be null here. With
    /// SlotManager.HasSub and CurrentSub 2 the root becomes BaseRoot\Profiles\sub2; without a sub
    /// slot it is BaseRoot itself, so Data and SharedData name the same folder.
    /// </summary>
    private static readonly string ProfileRoot =
        SlotManager.HasSub
            ? Path.Combine(BaseRoot, "Profiles", $"sub{SlotManager.CurrentSub}")
            : BaseRoot;

    // メモ / コピー履歴などは全ウインドウ共有
    private static readonly string SharedData = Path.Combine(BaseRoot, "Data");
    private static readonly string SharedConfig = Path.Combine(BaseRoot, "Config");

    public static readonly string Root = ProfileRoot;
    public static readonly string UserData = Path.Combine(ProfileRoot, "UserData");
    public static readonly string Data = Path.Combine(ProfileRoot, "Data");
    public static readonly string Config = Path.Combine(ProfileRoot, "Config");
    public static readonly string Logs = Path.Combine(ProfileRoot, "Logs");
    /// <summary>
    /// Built from the user profile folder plus "Downloads"; it is the fallback folder for
    /// recordings and the only folder cut outputs go to.
    /// </summary>
    public static readonly string Downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");

    /// <summary>
    /// Per-profile, unlike the two memo window files below, which sit in the shared Config folder.
    /// </summary>
    public static readonly string ConfigFile = Path.Combine(Config, "config.json");
    public static readonly string MemoEditWindowFile = Path.Combine(SharedConfig, "memoedit_window.json");
    public static readonly string MemoWindowFile = Path.Combine(SharedConfig, "memo_window.json");
    public static readonly string InputPadVisibilityFile = Path.Combine(Config, "inputpad_visibility.json");
    public static readonly string MemoFile = Path.Combine(SharedData, "memo.json");
    public static readonly string CopyListFile = Path.Combine(SharedData, "copylist.json");
    /// <summary>
    /// The text yyyyMMdd_HHmmss in this name is a literal token that CreateRecordingPath swaps for
    /// the current time; the rest is kept as written.
    /// </summary>
    public static readonly string DefaultRecordingFileNamePattern = "WindowRec_yyyyMMdd_HHmmss.mp4";

    /// <summary>
    /// One file per local calendar day, named by that day's yyyyMMdd digits.
    /// </summary>
    public static string LogFileForDate(DateTime date)
        => Path.Combine(Logs, date.ToString("yyyyMMdd") + ".log");

    public static string NormalizeRecordingDirectory(string? directory)
    {
        var value = (directory ?? string.Empty).Trim();
        // Null, empty and whitespace-only settings map to Downloads; any other text, a relative
        // path included, is returned trimmed and unchecked.
        return string.IsNullOrWhiteSpace(value) ? Downloads : value;
    }

    /// <summary>
    /// Empty input gives the default pattern, and a name with no extension gets ".mp4", so "clip"
    /// becomes "clip.mp4" while "clip.webm" is kept.
    /// </summary>
    public static string NormalizeRecordingFileNameSetting(string? fileName)
    {
        var value = (fileName ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(value))
            value = DefaultRecordingFileNamePattern;

        if (string.IsNullOrWhiteSpace(Path.GetExtension(value)))
            value += ".mp4";

        return value;
    }

    /// <summary>
    /// Ignores the user's configured folder and name pattern.
    /// </summary>
    public static string CreateRecordingPath()
        => CreateRecordingPath(Downloads, DefaultRecordingFileNamePattern);

    public static string CreateRecordingPath(string? directory, string? fileNameSetting)
    {
        var normalizedDirectory = NormalizeRecordingDirectory(directory);
        var normalizedFileName = NormalizeRecordingFileNameSetting(fileNameSetting);
        // Every occurrence of the exact token is replaced by the current local time; a pattern
        // without the token gives the same name each time, and nothing here checks whether that
        // file already exists.
        var resolvedFileName = normalizedFileName.Replace(
            "yyyyMMdd_HHmmss",
            DateTime.Now.ToString("yyyyMMdd_HHmmss"));

        // Creating the folder is a side effect of building the path and can throw for an invalid
        // directory.
        Directory.CreateDirectory(normalizedDirectory);
        return Path.Combine(normalizedDirectory, resolvedFileName);
    }

    /// <summary>
    /// Output always goes to Downloads, whatever folder the source is in. For
    /// "WindowRec_&lt;date&gt;_&lt;time&gt;_cut03.mp4" the regex yields stem "WindowRec" and the
    /// existing timestamp, drops the old cut number, and the first free name from
    /// "WindowRec_&lt;date&gt;_&lt;time&gt;_cut01.mp4" upward is returned.
    /// </summary>
    public static string CreateMoveCutOutputPath(string? sourcePath)
    {
        Directory.CreateDirectory(Downloads);

        var extension = Path.GetExtension(sourcePath);
        if (string.IsNullOrWhiteSpace(extension))
            extension = ".mp4";

        var sourceFileName = Path.GetFileNameWithoutExtension(sourcePath);

        var match = TimestampRegex.Match(sourceFileName);
        var stemPart = sourceFileName;

        // Used when the source name has no timestamp, so "clip.mp4" becomes "clip_" plus the
        // current time.
        var timestampPart = DateTime.Now.ToString("yyyyMMdd_HHmmss");

        if (match.Success)
        {
            var parsedStem = match.Groups["stem"].Value;
            var parsedTs = match.Groups["ts"].Value;

            if (!string.IsNullOrWhiteSpace(parsedStem))
                stemPart = parsedStem;

            if (!string.IsNullOrWhiteSpace(parsedTs))
                timestampPart = parsedTs;
        }

        var baseName = stemPart + "_" + timestampPart;

        for (var i = 1; i <= 9999; i++)
        {
            // The format "00" pads to two digits for 1 to 99 and prints more digits from 100
            // upward.
            var cutPath = Path.Combine(Downloads, $"{baseName}_cut{i:00}{extension}");
            if (!File.Exists(cutPath))
                return cutPath;
        }

        // Reached only when all 9999 numbered names exist; this millisecond-stamped name is not
        // checked for existence.
        return Path.Combine(Downloads, $"{baseName}_cut_{DateTime.Now:HHmmssfff}{extension}");
    }

    /// <summary>
    /// Without a sub slot several of these paths coincide; CreateDirectory on an existing folder
    /// does nothing.
    /// </summary>
    public static void EnsureAllDirectories()
    {
        Directory.CreateDirectory(BaseRoot);
        Directory.CreateDirectory(SharedData);
        Directory.CreateDirectory(SharedConfig);

        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(UserData);
        Directory.CreateDirectory(Data);
        Directory.CreateDirectory(Config);
        Directory.CreateDirectory(Logs);
        Directory.CreateDirectory(Downloads);
    }

    /// <summary>
    /// The lazy stem grows only until the optional timestamp and cut suffixes can match at the end,
    /// so "clip_cut02" gives stem "clip" and no timestamp. Because it is used only inside a method,
    /// being declared last does not matter.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex TimestampRegex =
        new(@"^(?<stem>.*?)(?:_(?<ts>\d{8}_\d{6}))?(?:_cut(?<seq>\d+))?$",
            System.Text.RegularExpressions.RegexOptions.Compiled);
}

internal static class AppStorage
{
    /// <summary>
    /// Matching of property names is case-sensitive by default, so renaming a property makes stored
    /// values load as that property's default.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public static AppConfig LoadConfig()
    {
        return LoadOrCreate(
            AppPaths.ConfigFile,
            () => AppConfig.CreateDefault(),
            value => SanitizeConfig(value));
    }

    /// <summary>
    /// SanitizeConfig corrects the passed instance in place, so the caller's object carries the
    /// corrected values after saving.
    /// </summary>
    public static void SaveConfig(AppConfig config)
    {
        SaveJson(AppPaths.ConfigFile, SanitizeConfig(config));
    }

    public static MemoData LoadMemo()
    {
        // An unreadable memo file yields an empty memo and is left on disk unchanged.
        return LoadOrCreate(
            AppPaths.MemoFile,
            () => new MemoData { Text = string.Empty, UpdatedAt = DateTimeOffset.Now },
            value => value ?? new MemoData { Text = string.Empty, UpdatedAt = DateTimeOffset.Now });
    }

    public static void SaveMemo(MemoData memo)
    {
        // UpdatedAt is also stamped on the caller's instance.
        memo ??= new MemoData();
        memo.UpdatedAt = DateTimeOffset.Now;
        SaveJson(AppPaths.MemoFile, memo);
    }

    public static CopyListData LoadCopyList()
    {
        return LoadOrCreate(
            AppPaths.CopyListFile,
            () => new CopyListData { Items = new List<string>(), UpdatedAt = DateTimeOffset.Now },
            value => value ?? new CopyListData { Items = new List<string>(), UpdatedAt = DateTimeOffset.Now },
            throwWhenUnreadable: true);
    }

    public static void SaveCopyList(CopyListData copyList)
    {
        copyList ??= new CopyListData();
        // Guards a JSON file whose Items is null.
        copyList.Items ??= new List<string>();
        copyList.UpdatedAt = DateTimeOffset.Now;
        SaveJson(AppPaths.CopyListFile, copyList);
    }

    public static FloatingWindowState LoadMemoEditWindowState()
    {
        // The two window kinds differ only in file and default factory; both files are shared by
        // all profiles.
        return LoadWindowState(AppPaths.MemoEditWindowFile, FloatingWindowState.CreateMemoEditDefault);
    }

    public static void SaveMemoEditWindowState(FloatingWindowState state)
    {
        SaveWindowState(AppPaths.MemoEditWindowFile, state, FloatingWindowState.CreateMemoEditDefault);
    }

    public static FloatingWindowState LoadMemoWindowState()
    {
        return LoadWindowState(AppPaths.MemoWindowFile, FloatingWindowState.CreateMemoDefault);
    }

    public static void SaveMemoWindowState(FloatingWindowState state)
    {
        SaveWindowState(AppPaths.MemoWindowFile, state, FloatingWindowState.CreateMemoDefault);
    }

    public static InputPadVisibilityData LoadInputPadVisibility()
    {
        return LoadOrCreate(
            AppPaths.InputPadVisibilityFile,
            () => InputPadVisibilityData.CreateDefault(),
            value => SanitizeInputPadVisibility(value));
    }

    public static void SaveInputPadVisibility(InputPadVisibilityData? state)
    {
        SaveJson(AppPaths.InputPadVisibilityFile, SanitizeInputPadVisibility(state));
    }

    /// <summary>
    /// Serializes log writes among threads of this process only.
    /// </summary>
    private static readonly object LogSync = new();

    public static void AppendLog(string message)
    {
        var logFile = AppPaths.LogFileForDate(DateTime.Now);
        var lineValue = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}";

        lock (LogSync)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(logFile)!);

            // While this stream is open other handles may only read, so a second writer opening
            // the same file at that moment gets an IOException, which AppendLog does not catch.
            using var stream = new FileStream(
                logFile,
                FileMode.Append,
                FileAccess.Write,
                FileShare.Read);

            // StreamWriter writes the UTF-8 byte order mark only at position 0, so a BOM appears
            // once at the start of each new day's file.
            using var writer = new StreamWriter(stream, new UTF8Encoding(true));
            writer.Write(lineValue);
        }
    }

    private static FloatingWindowState LoadWindowState(string path, Func<FloatingWindowState> createDefault)
    {
        return LoadOrCreate(
            path,
            createDefault,
            value => SanitizeWindowState(value, createDefault));
    }

    private static void SaveWindowState(string path, FloatingWindowState state, Func<FloatingWindowState> createDefault)
    {
        SaveJson(path, SanitizeWindowState(state, createDefault));
    }

    /// <summary>
    /// Every load rewrites the file, even when it read fine, so the stored JSON always matches the
    /// sanitized values. Any failure, including unreadable JSON, returns sanitized defaults; a file
    /// that exists but can't be read is left as it is, so its contents aren't lost, and a missing
    /// one is written with the defaults. With throwWhenUnreadable, such a file throws instead, so a
    /// caller that saves what it loaded can't write the defaults over it. An exception from
    /// SaveJson inside the catch propagates to the caller.
    /// </summary>
    private static T LoadOrCreate<T>(string path, Func<T> createDefault, Func<T, T> sanitize, bool throwWhenUnreadable = false)
    {
        try
        {
            if (!File.Exists(path))
            {
                var created = sanitize(createDefault());
                SaveJson(path, created);
                return created;
            }

            var json = File.ReadAllText(path, Encoding.UTF8);
            // Deserialize returns null for a file containing the JSON literal null; the ! only
            // silences the warning, so every sanitizer must handle null.
            var loaded = JsonSerializer.Deserialize<T>(json, JsonOptions);
            var sanitized = sanitize(loaded!);
            // If this write fails after a good read, the catch below returns defaults rather than
            // the loaded values, unless throwWhenUnreadable lets the exception through.
            SaveJson(path, sanitized);
            return sanitized;
        }
        catch when (!throwWhenUnreadable || !File.Exists(path))
        {
            var fallback = sanitize(createDefault());
            if (!File.Exists(path))
                SaveJson(path, fallback);
            return fallback;
        }
    }

    private static void SaveJson<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var json = JsonSerializer.Serialize(value, JsonOptions);
        // Overwrites the whole file; a null value is written as the text null.
        File.WriteAllText(path, json, Encoding.UTF8);
    }

    /// <summary>
    /// Replaces only a null record; no other field is checked.
    /// </summary>
    private static InputPadVisibilityData SanitizeInputPadVisibility(InputPadVisibilityData? state)
    {
        state ??= InputPadVisibilityData.CreateDefault();
        return state;
    }

    /// <summary>
    /// Mutates and returns the passed state, comparing it against a separate default instance. With
    /// the memo default a width of 100 becomes 404; an X or Y at or below -32000, the position
    /// Windows reports for a minimized window, resets both coordinates to 120.
    /// </summary>
    private static FloatingWindowState SanitizeWindowState(FloatingWindowState? state, Func<FloatingWindowState> createDefault)
    {
        state ??= createDefault();
        var fallback = createDefault();

        if (state.Width < 220)
            state.Width = fallback.Width;

        if (state.Height < 140)
            state.Height = fallback.Height;

        if (state.X <= -32000 || state.Y <= -32000)
        {
            state.X = fallback.X;
            state.Y = fallback.Y;
        }

        return state;
    }

    private static AppConfig SanitizeConfig(AppConfig? config)
    {
        config ??= AppConfig.CreateDefault();

        // A width of 399 becomes 1280 and 400 is kept. X and Y are never checked.
        if (config.Width < 400)
            config.Width = 1280;

        if (config.Height < 300)
            config.Height = 900;

        // Also catches integers outside the enum, since JSON numbers deserialize into an enum
        // without validation.
        if (config.WindowState != FormWindowState.Normal && config.WindowState != FormWindowState.Maximized)
            config.WindowState = FormWindowState.Normal;

        if (string.IsNullOrWhiteSpace(config.LastMainUrl))
            config.LastMainUrl = "https://www.google.com/";

        if (config.RecordScrollSpeed < 1)
            config.RecordScrollSpeed = 120;

        if (config.RecordStartDelaySeconds < 0)
            config.RecordStartDelaySeconds = 0;

        if (config.RecordScrollDelaySeconds < 0)
            config.RecordScrollDelaySeconds = 0;

        // The same applies to scroll-mode numbers outside the two members.
        if (config.RecordScrollMode != RecordScrollMode.Continuous && config.RecordScrollMode != RecordScrollMode.Page)
            config.RecordScrollMode = RecordScrollMode.Continuous;

        if (config.RecordPageDisplaySeconds < 1)
            config.RecordPageDisplaySeconds = 2;

        config.RecordOutputDirectory = AppPaths.NormalizeRecordingDirectory(config.RecordOutputDirectory);
        config.RecordOutputFileName = AppPaths.NormalizeRecordingFileNameSetting(config.RecordOutputFileName);

        return config;
    }
}

/// <summary>
/// Properties missing from stored JSON keep these initial values, which match the sanitizer's
/// fallbacks. WindowState starts at Normal, the enum's zero value.
/// </summary>
internal sealed class AppConfig
{
    public static AppConfig CreateDefault()
    {
        return new AppConfig();
    }

    public int X { get; set; } = 100;
    public int Y { get; set; } = 100;
    public int Width { get; set; } = 1280;
    public int Height { get; set; } = 900;
    public FormWindowState WindowState { get; set; }
    public string LastMainUrl { get; set; } = "https://www.google.com/";

    // 録画関連
    public int RecordScrollSpeed { get; set; } = 120;
    public int RecordStartDelaySeconds { get; set; } = 0;
    public int RecordScrollDelaySeconds { get; set; } = 0;
    public bool RecordTopMost { get; set; } = true;
    public bool RecordOpenMaximized { get; set; } = true;
    public bool RecordScrollEnabled { get; set; } = true;
    public RecordScrollMode RecordScrollMode { get; set; }
    public int RecordPageDisplaySeconds { get; set; } = 2;
    /// <summary>
    /// Reading AppPaths here runs its static initialization, including the profile choice.
    /// </summary>
    public string RecordOutputDirectory { get; set; } = AppPaths.Downloads;
    public string RecordOutputFileName { get; set; } = AppPaths.DefaultRecordingFileNamePattern;
}

/// <summary>
/// Stored as a number by default, so reordering members changes how existing config files are read.
/// </summary>
internal enum RecordScrollMode
{
    Continuous,
    Page
}

internal sealed class MemoData
{
    public string Text { get; set; } = string.Empty;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;
}

internal sealed class CopyListData
{
    public List<string> Items { get; set; } = new();
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.Now;
}

internal sealed class InputPadVisibilityData
{
    public static InputPadVisibilityData CreateDefault() => new() { Visible = true };

    public bool Visible { get; set; } = true;
}

/// <summary>
/// These initial values match the memo-edit default, so a memo-window file missing a property gets
/// memo-edit values for it, not the memo default.
/// </summary>
internal sealed class FloatingWindowState
{
    public static FloatingWindowState CreateMemoEditDefault() => new()
    {
        X = 120,
        Y = 120,
        Width = 560,
        Height = 360
    };

    public static FloatingWindowState CreateMemoDefault() => new()
    {
        X = 120,
        Y = 120,
        Width = 404,
        Height = 280
    };

    public int X { get; set; } = 120;
    public int Y { get; set; } = 120;
    public int Width { get; set; } = 560;
    public int Height { get; set; } = 360;
}

/// <summary>
/// Holds no cache: each member reloads the list from disk inside the mutex, so changes made by
/// other processes are seen at once. Index 0 is the newest entry.
/// </summary>
internal sealed class CopyListStore
{
    /// <summary>
    /// Enforced on every load by Normalize and after each Promote by TrimToMax.
    /// </summary>
    private const int MaxItems = 200;
    /// <summary>
    /// The Local\ prefix puts the mutex in the session namespace, so every process in the same
    /// session that uses this name waits on the same lock.
    /// </summary>
    private const string MutexName = @"Local\RenriRa_COPYLIST_STORE";

    public CopyListStore()
    {
        // Loads and rewrites the file, so a copy list that can't be parsed throws from the
        // constructor.
        EnsureFileExists();
    }

    public IReadOnlyList<string> Items
        => ExecuteLocked(LoadItemsCore);

    /// <summary>
    /// With [a, b, c], Promote("c") gives [c, a, b]. Text is compared after line-ending
    /// normalization, exactly and case-sensitively, without trimming, so "a " and "a" stay
    /// separate. Whitespace-only text returns false and nothing is saved.
    /// </summary>
    public bool Promote(string? text)
    {
        return ExecuteLocked(() =>
        {
            var items = LoadItemsCore();
            var normalized = NormalizeText(text);

            if (string.IsNullOrWhiteSpace(normalized))
                return false;

            items.RemoveAll(x => x == normalized);
            items.Insert(0, normalized);
            TrimToMax(items);
            SaveCore(items);
            return true;
        });
    }

    /// <summary>
    /// The index is resolved against the list as reloaded inside the lock, not against any list the
    /// caller holds; out of range returns false without saving.
    /// </summary>
    public bool DeleteAt(int index)
    {
        return ExecuteLocked(() =>
        {
            var items = LoadItemsCore();
            if (index < 0 || index >= items.Count)
                return false;

            items.RemoveAt(index);
            SaveCore(items);
            return true;
        });
    }

    /// <summary>
    /// Out-of-range indexes return an empty string rather than throwing.
    /// </summary>
    public string GetAt(int index)
    {
        return ExecuteLocked(() =>
        {
            var items = LoadItemsCore();
            if (index < 0 || index >= items.Count)
                return string.Empty;

            return items[index];
        });
    }

    private void EnsureFileExists()
    {
        ExecuteLocked(() =>
        {
            // Loading creates the file if it is missing; saving then writes back the normalized
            // list, with blank entries dropped and the count capped.
            var items = LoadItemsCore();
            SaveCore(items);
            return 0;
        });
    }

    private static List<string> LoadItemsCore()
    {
        var data = AppStorage.LoadCopyList();
        return Normalize(data.Items);
    }

    /// <summary>
    /// Drops null and whitespace-only entries and keeps the first 200 in order; duplicates are not
    /// removed here.
    /// </summary>
    private static List<string> Normalize(IEnumerable<string?>? source)
    {
        if (source == null)
            return new List<string>();

        var list = new List<string>();

        foreach (var raw in source)
        {
            var value = NormalizeText(raw);
            if (!string.IsNullOrWhiteSpace(value))
            {
                list.Add(value);
                if (list.Count >= MaxItems)
                    break;
            }
        }

        return list;
    }

    private static string NormalizeText(string? text)
    {
        // CRLF must be replaced before lone CR, or each CRLF would become two newlines;
        // "a\r\nb\rc" becomes "a\nb\nc".
        return (text ?? string.Empty)
            .Replace("\r\n", "\n")
            .Replace("\r", "\n");
    }

    /// <summary>
    /// Cuts from the end, so the oldest entries go first.
    /// </summary>
    private static void TrimToMax(List<string> items)
    {
        if (items.Count > MaxItems)
            items.RemoveRange(MaxItems, items.Count - MaxItems);
    }

    private static void SaveCore(List<string> items)
    {
        AppStorage.SaveCopyList(new CopyListData
        {
            Items = items.ToList()
        });
    }

    private static T ExecuteLocked<T>(Func<T> action)
    {
        // A fresh handle per call, disposed once the lock is released; WaitOne below has no
        // timeout and waits as long as the mutex is held.
        using var mutex = new Mutex(false, MutexName);
        var lockTaken = false;

        try
        {
            try
            {
                lockTaken = mutex.WaitOne();
            }
            catch (AbandonedMutexException)
            {
                // The exception means the previous owner ended without releasing; ownership still
                // passes to this thread, so the work goes ahead.
                lockTaken = true;
            }

            return action();
        }
        finally
        {
            // Releases only when ownership was gained, because releasing a mutex this thread does
            // not own throws.
            if (lockTaken)
                mutex.ReleaseMutex();
        }
    }
}
