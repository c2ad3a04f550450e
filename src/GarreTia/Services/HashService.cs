/*
 * Hashes a file with SHA-256 by streaming it through an asynchronous, read-shared file stream, and
 * returns lowercase hex that PatchService compares case-insensitively.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace GarreTia.Services;

public static class HashService
{
    public static async Task<string> ComputeSHA256Async(string filePath, CancellationToken ct = default)
    {
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        var hash = await SHA256.HashDataAsync(stream, ct);
        return Convert.ToHexStringLower(hash);
    }
}
