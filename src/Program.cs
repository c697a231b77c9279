namespace RenriRa;

internal static class Program
{
    /// <summary>
    /// Opens the Memo Edit window on the shared memo list. A number on the command line is the
    /// index of the memo to edit; without one a new memo is written. "--sub N" and its value
    /// choose the profile slot (see SlotManager) and are not a memo index.
    /// </summary>
    [STAThread]
    internal static void Main(string[] args)
    {
        AppPaths.EnsureAllDirectories();

        int? memoIndex = null;
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--sub")
                i++;
            else if (int.TryParse(args[i], out var index))
                memoIndex = index;
        }

        var store = new MemoStore();
        using var form = memoIndex is int itemIndex
            ? new MemoEditForm(itemIndex, store.GetAt(itemIndex), false)
            : new MemoEditForm(-1, string.Empty, true);

        // Closing without Save leaves the memo list as it was.
        if (form.ShowDialog() != DialogResult.OK)
            return;

        if (form.IsNewItem)
            store.Promote(form.EditedText);
        else
            store.UpdateAt(form.ItemIndex, form.EditedText);
    }
}
