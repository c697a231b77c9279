/*
 * Keeps a most-recent-first list of text memos in a JSON file, capped at 200 entries, with every
 * line break stored as CRLF. Each public operation runs inside a named mutex, loads the whole
 * file, changes the list in memory and writes it back. Because of that lock, processes in the same
 * session don't interleave their reads and writes. Loading accepts the current shape and older
 * ones, and construction rewrites the file in the current shape.
 */
using System.Text;
using System.Text.Json;

namespace RenriRa;

internal sealed class MemoStore
{
    private const int MaxItems = 200;
    private const string MutexName = @"Local\RenriRa_MEMO_STORE";

    public MemoStore()
    {
        EnsureFileExists();
    }

    /// <summary>
    /// Re-reads the file on every access and returns a fresh list. Nothing is cached between calls.
    /// </summary>
    public IReadOnlyList<string> Items => ExecuteLocked(LoadItemsCore);

    public bool Promote(string text)
    {
        return ExecuteLocked(() =>
        {
            var items = LoadItemsCore();
            var normalized = NormalizeText(text);

            // Null or whitespace-only text returns false without writing the file.
            if (string.IsNullOrWhiteSpace(normalized))
                return false;

            // Equal copies are removed before inserting at the front, so a memo appears once;
            // promoting c in [a,b,c] gives [c,a,b]. TrimToMax then drops the oldest entries past
            // 200.
            items.RemoveAll(x => x == normalized);
            items.Insert(0, normalized);
            TrimToMax(items);
            SaveCore(items);
            return true;
        });
    }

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

    public bool UpdateAt(int index, string text)
    {
        return ExecuteLocked(() =>
        {
            var items = LoadItemsCore();
            if (index < 0 || index >= items.Count)
                return false;

            var normalized = NormalizeText(text);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                // Clearing a memo's text deletes the entry instead of storing a blank one.
                items.RemoveAt(index);
                SaveCore(items);
                return true;
            }

            // Walking backwards keeps the unvisited indexes valid after each RemoveAt. Each
            // duplicate removed before the target shifts the target left: in [x,y,x], setting
            // index 2 to y removes index 1, index becomes 1, and the result is [x,y].
            for (var i = items.Count - 1; i >= 0; i--)
            {
                if (i != index && items[i] == normalized)
                {
                    items.RemoveAt(i);
                    if (i < index)
                        --index;
                }
            }

            items[index] = normalized;
            TrimToMax(items);
            SaveCore(items);
            return true;
        });
    }

    /// <summary>
    /// Rewrites the file in the current format, or creates it. An unreadable file throws here and
    /// is left as it is.
    /// </summary>
    private void EnsureFileExists()
    {
        ExecuteLocked(() =>
        {
            SaveCore(LoadItemsCore());
            return 0;
        });
    }

    private static List<string> LoadItemsCore()
    {
        // A missing file is an empty list. A file that exists but can't be read or parsed throws,
        // so no save overwrites the memos it holds.
        try
        {
            if (!File.Exists(AppPaths.MemoFile))
                return new List<string>();

            using var doc = JsonDocument.Parse(File.ReadAllText(AppPaths.MemoFile, Encoding.UTF8));
            var root = doc.RootElement;

            if (root.ValueKind == JsonValueKind.Object)
            {
                if (root.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
                    return Normalize(items.EnumerateArray());

                if (root.TryGetProperty("Items", out var legacyItems) && legacyItems.ValueKind == JsonValueKind.Array)
                    return Normalize(legacyItems.EnumerateArray());

                if (root.TryGetProperty("Text", out var legacyText) && legacyText.ValueKind == JsonValueKind.String)
                {
                    var single = new List<string>();
                    var normalized = NormalizeText(legacyText.GetString());
                    if (!string.IsNullOrWhiteSpace(normalized))
                        single.Add(normalized);
                    return single;
                }
            }
        }
        catch when (!File.Exists(AppPaths.MemoFile))
        {
        }

        // A file that parses but matches none of the shapes above also loads as an empty list.
        return new List<string>();
    }

    private static List<string> Normalize(JsonElement.ArrayEnumerator array)
    {
        var result = new List<string>();

        foreach (var item in array)
        {
            if (item.ValueKind == JsonValueKind.String)
            {
                var text = NormalizeText(item.GetString());
                if (!string.IsNullOrWhiteSpace(text))
                    result.Add(text);
            }
            else if (item.ValueKind == JsonValueKind.Object)
            {
                if (item.TryGetProperty("text", out var textProp) && textProp.ValueKind == JsonValueKind.String)
                {
                    var text = NormalizeText(textProp.GetString());
                    if (!string.IsNullOrWhiteSpace(text))
                        result.Add(text);
                }
                else if (item.TryGetProperty("Text", out var legacyTextProp) && legacyTextProp.ValueKind == JsonValueKind.String)
                {
                    var text = NormalizeText(legacyTextProp.GetString());
                    if (!string.IsNullOrWhiteSpace(text))
                        result.Add(text);
                }
            }

            // Reading stops at 200 accepted entries, so a longer stored list loads as its first
            // 200.
            if (result.Count >= MaxItems)
                break;
        }

        return result;
    }

    private static string NormalizeText(string? text)
    {
        // The order matters: CRLF becomes LF first and lone CR becomes LF, so the final step
        // doesn't double them. For example, a\r\nb\rc\nd becomes a\r\nb\r\nc\r\nd.
        return (text ?? string.Empty)
            .Replace("\r\n", "\n")
            .Replace("\r", "\n")
            .Replace("\n", "\r\n");
    }

    private static void TrimToMax(List<string> items)
    {
        if (items.Count > MaxItems)
            items.RemoveRange(MaxItems, items.Count - MaxItems);
    }

    private static void SaveCore(List<string> items)
    {
        // Creates the folder so the first save succeeds when it doesn't exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.MemoFile)!);

        // Default serializer options keep the property name Items. Saved files are therefore read
        // back through the Items check in LoadItemsCore.
        var data = new MemoListData
        {
            Items = new List<string>(items)
        };

        var json = JsonSerializer.Serialize(data, new JsonSerializerOptions
        {
            WriteIndented = true
        });

        File.WriteAllText(AppPaths.MemoFile, json, Encoding.UTF8);
    }

    /// <summary>
    /// Opens the named mutex on each call and blocks until it is owned. An AbandonedMutexException
    /// still hands ownership to this thread, so it counts as acquired and is released afterwards.
    /// </summary>
    private static T ExecuteLocked<T>(Func<T> action)
    {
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
                lockTaken = true;
            }

            return action();
        }
        finally
        {
            if (lockTaken)
                mutex.ReleaseMutex();
        }
    }

    private sealed class MemoListData
    {
        public List<string> Items { get; set; } = new();
    }
}
