namespace Thexder.Services;

using Serilog;
using Thexder.Utils;

/// <summary>
/// The log file every run leaves behind, which is the first thing to ask for when a report
/// says something went wrong.
/// </summary>
internal static class LoggerService
{
    public static void Configure()
    {
        Directory.CreateDirectory(AppPaths.LogDirectory);
        // The daily roll puts the date after the hyphen, keeps seven files, and caps each at 1 GiB
        // (1024 × 1024 × 1024 bytes).
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(
                Path.Combine(AppPaths.LogDirectory, "thexder-.log"),
                fileSizeLimitBytes: 1024 * 1024 * 1024,
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 7)
            .CreateLogger();
    }
}
