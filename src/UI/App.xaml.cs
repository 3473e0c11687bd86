using System.IO;
using System.Windows;
using Serilog;
using Thexder.Services;

namespace Thexder.UI;

/// <summary>
/// The start: logging, the command line, the check of the data files in the working directory,
/// then the main window.
/// </summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        LoggerService.Configure();
        GameOptions options;
        try
        {
            options = GameOptions.Parse(e.Args);
        }
        catch (ArgumentException ex)
        {
            MessageBox.Show($"{ex.Message}\n\nUsage: {GameOptions.Usage}", "Command line", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }
        string dataDir = Environment.CurrentDirectory;
        try
        {
            RepairData(dataDir);
            CompactMenus.Register(this);
            MainWindow = new MainWindow(dataDir, options);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException)
        {
            Log.Error(ex, "Could not read the data files in {DataDir}", dataDir);
            MessageBox.Show($"{ex.Message}\n\nData folder: {dataDir}", "Data files", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.CloseAndFlush();
        base.OnExit(e);
    }

    /// <summary>
    /// Damaged or missing data files are copied back out of an ISO image in the data directory, when
    /// there is one.
    /// </summary>
    private static void RepairData(string dataDir)
    {
        var damaged = AssetStore.FindDamaged(dataDir);
        if (damaged.Count == 0 || AssetStore.FindImage(dataDir) is not { } image)
        {
            return;
        }
        foreach (var entry in AssetStore.Restore(image, dataDir, damaged))
        {
            Log.Warning("Could not restore {Path} from {Image}", entry.Path, image);
        }
    }
}
