/*
 * Holds patcher settings. The patch-list URL is read from the PATCHLIST_URL environment variable
 * on every access and falls back to a built-in address.
 */
using System;

namespace GarreTia.Services;

public static class PatchConfig
{
    public static string PatchListUrl => Environment.GetEnvironmentVariable("PATCHLIST_URL") ?? "https://patch.gameserver.example/patchlist.json";
    public const string GameExecutable = "metin2client.bin";
    public const int MaxParallelDownloads = 4;
    public const int DownloadTimeoutSeconds = 300;
    public const int ManifestTimeoutSeconds = 30;
}
