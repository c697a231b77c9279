/*
 * Holds an immutable set of recording and scrolling options; the constructor clamps or normalizes
 * each input once, so readers of the properties never have to range-check them.
 */
namespace RenriRa;

internal sealed class RecordOperationSettings
{
    public RecordOperationSettings(
        int recordStartDelaySeconds,
        bool scrollEnabled,
        int scrollStartDelaySeconds,
        int scrollSpeedPxPerSec,
        RecordScrollMode scrollMode,
        int pageDisplaySeconds,
        string outputDirectory,
        string outputFileName)
    {
        // Negative delays are clamped to zero, so -3 becomes 0 and recording starts immediately
        // rather than being scheduled in the past.
        RecordStartDelaySeconds = Math.Max(0, recordStartDelaySeconds);
        ScrollEnabled = scrollEnabled;
        ScrollStartDelaySeconds = Math.Max(0, scrollStartDelaySeconds);
        // Speed is floored at 1 rather than 0, so a zero or negative input such as 0 becomes 1
        // px/s.
        ScrollSpeedPxPerSec = Math.Max(1, scrollSpeedPxPerSec);
        // Any value other than Page, including undefined enum values cast from an int, falls back
        // to Continuous.
        ScrollMode = scrollMode == RecordScrollMode.Page ? RecordScrollMode.Page : RecordScrollMode.Continuous;
        // Page mode always shows each page for at least one second.
        PageDisplaySeconds = Math.Max(1, pageDisplaySeconds);
        // Both path settings are stored only in the forms returned by the AppPaths normalizers.
        OutputDirectory = AppPaths.NormalizeRecordingDirectory(outputDirectory);
        OutputFileName = AppPaths.NormalizeRecordingFileNameSetting(outputFileName);
    }

    public int RecordStartDelaySeconds { get; }
    public bool ScrollEnabled { get; }
    public int ScrollStartDelaySeconds { get; }
    public int ScrollSpeedPxPerSec { get; }
    public RecordScrollMode ScrollMode { get; }
    public int PageDisplaySeconds { get; }
    public string OutputDirectory { get; }
    public string OutputFileName { get; }
}
