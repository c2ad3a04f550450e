/*
 * Brings a client directory up to date with a remote JSON manifest. RunAsync downloads the
 * manifest, then uses CompareFilesAsync to pick entries whose local file is missing, differs in
 * size or differs in SHA-256. It downloads those one at a time through DownloadFileAsync and
 * raises ProgressChanged through Report at each stage. Each run creates a linked cancellation
 * source in _cts so that Cancel can stop it. Errors and cancellation come back as a failed
 * PatchResult, not as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GarreTia.Shared;

namespace GarreTia.Services;

public record PatchProgress(
    int TotalFiles,
    int CompletedFiles,
    long TotalBytes,
    long DownloadedBytes,
    string CurrentFile,
    string Status
);

public record PatchResult(bool Success, string Message, string? Version)
{
    public static PatchResult Ok(string message, string? version = null) => new(true, message, version);
    public static PatchResult Fail(string message) => new(false, message, null);
}

public class PatchService : IDisposable
{
    private readonly HttpClient _http;
    private readonly string _clientDir;
    private CancellationTokenSource? _cts;

    public event Action<PatchProgress>? ProgressChanged;

    public PatchService(string clientDir)
    {
        _clientDir = clientDir;
        // One client serves both the manifest and the file downloads, so this timeout bounds every
        // request; the manifest gets its shorter limit from its own token.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(PatchConfig.DownloadTimeoutSeconds) };
    }

    /// <summary>
    /// Ana yama islemi: patchlist.json indir, farklari bul, indir, dogrula, uygula.
    /// </summary>
    public async Task<PatchResult> RunAsync(CancellationToken externalCt = default)
    {
        // Replaced on each call, so Cancel reaches the most recent run.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(externalCt);
        var ct = _cts.Token;

        try
        {
            Report(0, 0, 0, 0, "", "Guncelleme listesi indiriliyor...");

            // 1. patchlist.json indir
            var manifest = await DownloadManifestAsync(ct);
            if (manifest == null)
                return PatchResult.Fail("Guncelleme listesi indirilemedi. Sunucu baglantisini kontrol edin.");

            Report(0, 0, 0, 0, "", "Dosyalar kontrol ediliyor...");

            // 2. Karsilastir: hangi dosyalar eksik/bozuk
            var filesToUpdate = await CompareFilesAsync(manifest, ct);
            if (filesToUpdate.Count == 0)
                return PatchResult.Ok("Oyun guncel! Guncelleme gerekmiyor.", manifest.Version);

            // 3. Indir ve uygula
            long totalBytes = filesToUpdate.Sum(f => f.Size);
            long downloadedBytes = 0;
            int completed = 0;

            foreach (var file in filesToUpdate)
            {
                ct.ThrowIfCancellationRequested();
                Report(filesToUpdate.Count, completed, totalBytes, downloadedBytes, file.Path, $"Indiriliyor: {file.Path}");

                // Cancellation during a download is caught inside DownloadFileAsync and shows up
                // here as this failure message, not as the cancelled result.
                var success = await DownloadFileAsync(manifest.BaseUrl, file, ct);
                if (!success)
                    return PatchResult.Fail($"Dosya indirilemedi: {file.Path}");

                downloadedBytes += file.Size;
                completed++;

                Report(filesToUpdate.Count, completed, totalBytes, downloadedBytes, file.Path, $"Tamamlandi: {file.Path}");
            }

            return PatchResult.Ok($"Guncelleme tamamlandi! {completed} dosya guncellendi.", manifest.Version);
        }
        catch (OperationCanceledException)
        {
            return PatchResult.Fail("Guncelleme iptal edildi.");
        }
        catch (Exception ex)
        {
            return PatchResult.Fail($"Beklenmeyen hata: {ex.Message}");
        }
    }

    public void Cancel() => _cts?.Cancel();

    private async Task<PatchManifest?> DownloadManifestAsync(CancellationToken ct)
    {
        try
        {
            // A separate timer token, linked with the run's token, limits only the manifest
            // request to the configured number of seconds.
            using var timeout = new CancellationTokenSource();
            timeout.CancelAfter(TimeSpan.FromSeconds(PatchConfig.ManifestTimeoutSeconds));
            using var combined = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token);
            var json = await _http.GetStringAsync(PatchConfig.PatchListUrl, combined.Token);
            return JsonSerializer.Deserialize<PatchManifest>(json, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });
        }
        catch
        {
            // Any error, including timeout, cancellation or malformed JSON, gives null, as does a
            // JSON document that is just null. RunAsync reports this as a connection failure.
            return null;
        }
    }

    private async Task<List<PatchFileEntry>> CompareFilesAsync(PatchManifest manifest, CancellationToken ct)
    {
        var toUpdate = new List<PatchFileEntry>();
        var total = manifest.Files.Count;
        var checkedCount = 0;

        foreach (var entry in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();

            // Path traversal korumasi
            if (entry.Path.Contains("..") || Path.IsPathRooted(entry.Path))
                continue;

            // Entries rejected for ".." or a rooted path never get here, so they are neither
            // counted nor queued. Manifest paths use forward slashes, which are mapped to the
            // local separator.
            var localPath = Path.Combine(_clientDir, entry.Path.Replace('/', Path.DirectorySeparatorChar));

            checkedCount++;
            // Progress is sent only for every 20th checked file: with 45 valid files the UI sees
            // 20 and 40, with no report at 45.
            if (checkedCount % 20 == 0)
                Report(total, checkedCount, 0, 0, entry.Path, $"Kontrol ediliyor ({checkedCount}/{total})...");

            if (!File.Exists(localPath))
            {
                toUpdate.Add(entry);
                continue;
            }

            var fileInfo = new FileInfo(localPath);
            // Cheap checks come first; the hash is read only for files that exist with the
            // expected size.
            if (fileInfo.Length != entry.Size)
            {
                toUpdate.Add(entry);
                continue;
            }

            // SHA256 kontrol
            var localHash = await HashService.ComputeSHA256Async(localPath, ct);
            if (!string.Equals(localHash, entry.Hash, StringComparison.OrdinalIgnoreCase))
            {
                toUpdate.Add(entry);
            }
        }

        return toUpdate;
    }

    private async Task<bool> DownloadFileAsync(string baseUrl, PatchFileEntry file, CancellationToken ct)
    {
        try
        {
            // The base URL is joined without adding a separator, so any slash between the two
            // parts must come from the manifest. Backslashes in the entry path become URL slashes.
            var url = $"{baseUrl}{file.Path.Replace('\\', '/')}";
            var localPath = Path.Combine(_clientDir, file.Path.Replace('/', Path.DirectorySeparatorChar));
            var dir = Path.GetDirectoryName(localPath);
            if (dir != null && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // Data goes to a side file first, so a download that is interrupted or has the wrong
            // hash never replaces the existing local file.
            var tempPath = localPath + ".downloading";

            // ResponseHeadersRead lets the body stream straight to disk instead of being buffered
            // in memory. Leaving the block closes both streams before hashing reopens the file.
            using (var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();

                await using var contentStream = await response.Content.ReadAsStreamAsync(ct);
                await using var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);

                await contentStream.CopyToAsync(fileStream, ct);
            }

            // SHA256 dogrulama
            var hash = await HashService.ComputeSHA256Async(tempPath, ct);
            if (!string.Equals(hash, file.Hash, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(tempPath);
                return false;
            }

            // The old file is deleted first because File.Move without the overwrite option fails
            // when the target already exists.
            if (File.Exists(localPath))
                File.Delete(localPath);
            File.Move(tempPath, localPath);
            return true;
        }
        catch
        {
            // Any exception, including cancellation or an HTTP error status, becomes false.
            return false;
        }
    }

    private void Report(int totalFiles, int completed, long totalBytes, long downloaded, string currentFile, string status)
    {
        ProgressChanged?.Invoke(new PatchProgress(totalFiles, completed, totalBytes, downloaded, currentFile, status));
    }

    public void Dispose()
    {
        _cts?.Dispose();
        _http.Dispose();
    }
}
