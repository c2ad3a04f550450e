using System.Collections.Generic;

namespace GarreTia.Shared;

/// <summary>
/// patchlist.json: bir dosyanin adresi BaseUrl + Path.
/// </summary>
public record PatchManifest(string Version, string BaseUrl, List<PatchFileEntry> Files);

/// <summary>
/// Path: istemci klasorune gore, '/' ile ayrilmis. Hash: SHA-256, hex.
/// </summary>
public record PatchFileEntry(string Path, long Size, string Hash);
