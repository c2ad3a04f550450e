/*
 * Runs one patch pass when the borderless launcher window loads, runs another on demand, and
 * starts the game once a pass succeeds. RunPatchAsync creates a new PatchService for each run,
 * subscribes OnProgress to its progress event, awaits the result, and then tears the service down.
 * The button handlers share two pieces of state: the _isPatching flag and the nullable service
 * field. They use these to choose between starting a run and cancelling the current one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using GarreTia.Services;

namespace GarreTia;

public partial class MainWindow : Window
{
    private PatchService? _patchService;
    /// <summary>
    /// Stays set for the whole run, so a second call from the load handler or the update button
    /// returns without doing anything.
    /// </summary>
    private bool _isPatching;

    public MainWindow()
    {
        InitializeComponent();
        Loaded += MainWindow_Loaded;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Auto-start patch check
        await RunPatchAsync();
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    private void BtnMinimize_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        _patchService?.Cancel();
        Close();
    }

    private async void BtnUpdate_Click(object sender, RoutedEventArgs e)
    {
        // While a run is active this button cancels it instead; RunPatchAsync changes its caption
        // to match.
        if (_isPatching)
        {
            _patchService?.Cancel();
            return;
        }
        await RunPatchAsync();
    }

    private async Task RunPatchAsync()
    {
        if (_isPatching) return;
        _isPatching = true;

        BtnUpdate.Content = "IPTAL";
        BtnPlay.IsEnabled = false;
        ProgressMain.Value = 0;
        TxtProgress.Text = "";

        // Client directory = same dir as exe
        var clientDir = AppContext.BaseDirectory;

        _patchService = new PatchService(clientDir);
        _patchService.ProgressChanged += OnProgress;

        Log("Guncelleme kontrol ediliyor...");

        var result = await _patchService.RunAsync();

        // The handler is unsubscribed and the service disposed before the flag is cleared, so the
        // next run gets a new service and a new cancellation source.
        _patchService.ProgressChanged -= OnProgress;
        _patchService.Dispose();
        _patchService = null;
        _isPatching = false;

        BtnUpdate.Content = "TEKRAR KONTROL";

        if (result.Success)
        {
            Log(result.Message);
            ProgressMain.Value = 100;
            TxtProgress.Text = "Tamamlandi!";
            BtnPlay.IsEnabled = true;

            if (result.Version != null)
                TxtVersion.Text = $"v{result.Version}";
        }
        else
        {
            Log($"HATA: {result.Message}");
            TxtProgress.Text = "Hata!";
            ProgressMain.Value = 0;
            BtnUpdate.Content = "TEKRAR DENE";
        }
    }

    private void BtnPlay_Click(object sender, RoutedEventArgs e)
    {
        var dir = AppContext.BaseDirectory;
        // The game is looked for beside the launcher, the same directory that the patcher updates.
        var gamePath = Path.Combine(dir, PatchConfig.GameExecutable);

        if (!File.Exists(gamePath))
        {
            Log($"HATA: Oyun dosyasi bulunamadi: {PatchConfig.GameExecutable}");
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = gamePath,
                WorkingDirectory = dir,
                UseShellExecute = false,
            });
            // Runs only after the process has started; if starting fails, the window stays open
            // and shows the error.
            Close(); // Launcher kapan
        }
        catch (Exception ex)
        {
            Log($"HATA: Oyun baslatilamadi: {ex.Message}");
        }
    }

    private void OnProgress(PatchProgress p)
    {
        // Invoke applies the update on the UI thread, so the handler also works if the event is
        // raised on another thread.
        Dispatcher.Invoke(() =>
        {
            // Byte progress is used once a download total is known. The checking phase reports
            // zero bytes and falls to the file-count branch, where 40 of 200 files gives 20%.
            // Reports with no totals change only the status text.
            if (p.TotalBytes > 0)
            {
                var pct = (double)p.DownloadedBytes / p.TotalBytes * 100;
                ProgressMain.Value = pct;
                TxtProgress.Text = $"{p.CompletedFiles}/{p.TotalFiles} dosya — {FormatBytes(p.DownloadedBytes)}/{FormatBytes(p.TotalBytes)}";
            }
            else if (p.TotalFiles > 0)
            {
                var pct = (double)p.CompletedFiles / p.TotalFiles * 100;
                ProgressMain.Value = pct;
                TxtProgress.Text = $"{p.CompletedFiles}/{p.TotalFiles} dosya kontrol ediliyor...";
            }

            TxtLog.Text = p.Status;
        });
    }

    private void Log(string message)
    {
        TxtLog.Text = message;
    }

    /// <summary>
    /// Picks the largest unit the value reaches: 1536 bytes gives 1.5 KB, and anything from 1 GB up
    /// uses two decimals.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        return bytes switch
        {
            < 1024 => $"{bytes} B",
            < 1024 * 1024 => $"{bytes / 1024.0:F1} KB",
            < 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):F1} MB",
            _ => $"{bytes / (1024.0 * 1024 * 1024):F2} GB",
        };
    }
}
