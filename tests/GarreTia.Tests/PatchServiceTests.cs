/*
 * Tests a patch service end to end against an HTTP server running inside the test process. The
 * constructor reserves a free loopback port, starts an HttpListener on it and points PATCHLIST_URL
 * at its patchlist.json. Each test calls Publish, which lists a file in the manifest and stores
 * the bytes to serve. It then runs a PatchService over a temporary client folder and checks the
 * result message, the files on disk and any leftover .downloading files. Dispose stops the server,
 * clears the variable and deletes the temporary tree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using GarreTia.Services;
using Xunit;

namespace GarreTia.Tests;

// One class: PATCHLIST_URL is process-wide, and xunit runs the tests of a class one at a time.
public class PatchServiceTests : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _baseUrl;
    private readonly string _root = Directory.CreateTempSubdirectory("garretia-").FullName;
    private readonly string _clientDir;
    private readonly List<object> _files = new();
    private readonly Dictionary<string, byte[]> _served = new();

    public PatchServiceTests()
    {
        _clientDir = Directory.CreateDirectory(Path.Combine(_root, "client")).FullName;
        // Binding port 0 lets the OS choose a port that is free at that moment. The probe is
        // stopped at once so the HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _baseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(_baseUrl);
        _listener.Start();
        // The request loop is not awaited; it keeps serving until the listener is stopped or
        // closed.
        _ = ServeAsync();
        // The variable is set only once the server is listening, so every run in this instance
        // reads a live URL.
        Environment.SetEnvironmentVariable("PATCHLIST_URL", _baseUrl + "patchlist.json");
    }

    // The patch server: patchlist.json as the launcher reads it, and the files' bytes.
    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once the listener is stopped or closed, and that ends the
            // loop.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            var path = ctx.Request.Url!.AbsolutePath.TrimStart('/');
            // The manifest is built from _files on each request, so anything published before a
            // run appears in it. The camelCase keys come from the anonymous type's member names.
            var body = path == "patchlist.json"
                ? JsonSerializer.SerializeToUtf8Bytes(new { version = "1.0.3", baseUrl = _baseUrl, files = _files })
                : _served.GetValueOrDefault(path);
            // A path that is not in _served gets a 404 with an empty body.
            ctx.Response.StatusCode = body == null ? 404 : 200;
            if (body != null)
                await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        }
    }

    /// <summary>
    /// Lists the size and lower-case SHA-256 hex of listed, but serves served. Passing a separate
    /// listed makes the served bytes fail the hash check. Publishing the same path twice adds a
    /// second manifest entry but replaces the served bytes.
    /// </summary>
    private void Publish(string path, byte[] served, byte[]? listed = null)
    {
        listed ??= served;
        _files.Add(new { path, size = listed.LongLength, hash = Convert.ToHexStringLower(SHA256.HashData(listed)) });
        _served[path] = served;
    }

    /// <summary>
    /// Maps a '/'-separated manifest path into the client folder, so pack/root.eix lands at
    /// client/pack/root.eix under the temporary root.
    /// </summary>
    private string Local(string path) => Path.Combine(_clientDir, path.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// Searches the whole temporary root, so a temp file left outside the client folder also
    /// counts.
    /// </summary>
    private string[] TempFiles() => Directory.GetFiles(_root, "*.downloading", SearchOption.AllDirectories);

    private async Task<PatchResult> RunAsync(List<PatchProgress>? progress = null)
    {
        // Each run gets a fresh service, which is disposed when the run returns.
        using var service = new PatchService(_clientDir);
        if (progress != null)
            service.ProgressChanged += progress.Add;
        return await service.RunAsync();
    }

    [Fact]
    public async Task Update_DownloadsMissingFilesIntoClientFolder()
    {
        var game = RandomNumberGenerator.GetBytes(3000);
        var pack = RandomNumberGenerator.GetBytes(700);
        Publish("metin2client.bin", game);
        Publish("pack/root.eix", pack);
        var progress = new List<PatchProgress>();

        var result = await RunAsync(progress);

        Assert.True(result.Success, result.Message);
        Assert.Contains("2 dosya guncellendi", result.Message);
        Assert.Equal("1.0.3", result.Version);
        Assert.Equal(game, File.ReadAllBytes(Local("metin2client.bin")));
        Assert.Equal(pack, File.ReadAllBytes(Local("pack/root.eix")));
        Assert.Empty(TempFiles());
        var last = progress[^1];
        // The last report covers 2 files and 3000 + 700 = 3700 bytes, all of them completed.
        Assert.Equal((2, 2, 3700L, 3700L), (last.TotalFiles, last.CompletedFiles, last.TotalBytes, last.DownloadedBytes));
    }

    [Fact]
    public async Task SecondRun_IsUpToDate_ThenFilesOfOtherBytesOrSizeAreFetchedAgain()
    {
        var a = RandomNumberGenerator.GetBytes(3000);
        var b = RandomNumberGenerator.GetBytes(500);
        Publish("a.bin", a);
        Publish("data/b.bin", b);
        await RunAsync();

        var second = await RunAsync();
        Assert.Contains("Oyun guncel!", second.Message);

        // a.bin keeps its 3000-byte size with new content, while b.bin shrinks to 10 bytes. Both
        // files must be fetched again.
        File.WriteAllBytes(Local("a.bin"), RandomNumberGenerator.GetBytes(3000));
        File.WriteAllBytes(Local("data/b.bin"), new byte[10]);
        var third = await RunAsync();

        Assert.Contains("2 dosya guncellendi", third.Message);
        Assert.Equal(a, File.ReadAllBytes(Local("a.bin")));
        Assert.Equal(b, File.ReadAllBytes(Local("data/b.bin")));
    }

    [Fact]
    public async Task UnreachableManifest_Fails()
    {
        // With the listener stopped, the manifest request cannot connect.
        _listener.Stop();

        var result = await RunAsync();

        Assert.StartsWith("Guncelleme listesi indirilemedi", result.Message);
    }

    [Fact]
    public async Task ServedBytesNotMatchingTheHash_FailAndKeepTheLocalFile()
    {
        var old = RandomNumberGenerator.GetBytes(100);
        File.WriteAllBytes(Local("a.bin"), old);
        // The served bytes differ from the ones hashed in the manifest, so verification must fail.
        Publish("a.bin", RandomNumberGenerator.GetBytes(200), listed: RandomNumberGenerator.GetBytes(200));

        var result = await RunAsync();

        Assert.Equal("Dosya indirilemedi: a.bin", result.Message);
        Assert.Equal(old, File.ReadAllBytes(Local("a.bin")));
        Assert.Empty(TempFiles());
    }

    [Fact]
    public async Task PathWithDotDot_IsSkipped()
    {
        var bytes = RandomNumberGenerator.GetBytes(64);
        Publish("../escape.bin", bytes);
        _served["escape.bin"] = bytes; // where its request would land, were it fetched
        Publish("ok.bin", bytes);

        var result = await RunAsync();

        Assert.Contains("1 dosya guncellendi", result.Message);
        // '../escape.bin' would resolve one level above the client folder, which is directly
        // inside the temporary root.
        Assert.False(File.Exists(Path.Combine(_root, "escape.bin")));
    }

    [Fact]
    public async Task Cancel_WhileFilesAreChecked_StopsTheRun()
    {
        Publish("a.bin", RandomNumberGenerator.GetBytes(10));
        using var service = new PatchService(_clientDir);
        service.ProgressChanged += p =>
        {
            // Cancels on the checking-stage report, so the run must end with a.bin never written.
            if (p.Status == "Dosyalar kontrol ediliyor...")
                service.Cancel();
        };

        var result = await service.RunAsync();

        Assert.Equal("Guncelleme iptal edildi.", result.Message);
        Assert.False(File.Exists(Local("a.bin")));
    }

    public void Dispose()
    {
        _listener.Close();
        Environment.SetEnvironmentVariable("PATCHLIST_URL", null);
        // Deletes the temporary root recursively, client folder included.
        Directory.Delete(_root, true);
    }
}
