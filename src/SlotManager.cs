namespace RenriRa;

/// <summary>
/// The profile slot of this process, read once from "--sub N" on the command line. Only a number
/// of at least 1 selects a secondary slot; without it, or with any other value, this is the main
/// slot and CurrentSub is 0.
/// </summary>
internal static class SlotManager
{
    public static readonly int CurrentSub = Math.Max(0, Environment.GetCommandLineArgs()
        .SkipWhile(arg => arg != "--sub")
        .Skip(1)
        .Select(arg => int.TryParse(arg, out var sub) ? sub : 0)
        .FirstOrDefault());

    public static bool HasSub => CurrentSub >= 1;
}
