/*
 * Packages a folder of static web files into one in-memory bundle, reads such a bundle back with
 * full checking, and rates self-reported environment evidence against a policy mode. The bundle
 * layout is a 5-byte "DRXW1" tag, a 4-byte little-endian manifest offset, the resource bytes back
 * to back in ordinal path order, and a trailing JSON manifest. Build and ReadManifest share
 * ValidPath, MediaType and the size constants, so a bundle Build writes meets every ReadManifest
 * rule. The bundle buffer is zeroed when the returned stream is disposed.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;

namespace MisaVex.ProtectedContent.Core;

public sealed record SafeDecision(string Action, string Assurance, string Reason);

public static class SafeEnvironmentDecisions {
  public static readonly IReadOnlySet<string> Categories = new HashSet<string>(
      ["debugger", "remote-desktop", "capture-exclusion", "application-integrity", "screen-recording"],
      StringComparer.Ordinal);
  public static readonly IReadOnlySet<string> States = new HashSet<string>(
      ["safe", "risky", "unknown", "unsupported", "policy-failed"],
      StringComparer.Ordinal);

  /// <summary>
  /// Any evidence fault gives deny/evidence-invalid. The evidence must come from "windows", be
  /// observed no more than 30 seconds before or 5 seconds after now, and hold exactly one
  /// known-state check for each of the five categories. Valid evidence is still denied under
  /// require-verified, and is allowed only under report-only.
  /// </summary>
  public static SafeDecision Evaluate(SafeEvidence evidence, string mode, DateTimeOffset now) {
    if (mode is not ("report-only" or "require-verified") ||
        evidence.Platform != "windows" ||
        evidence.ObservedAt < now.AddSeconds(-30) || evidence.ObservedAt > now.AddSeconds(5) ||
        evidence.Checks is null || evidence.Checks.Any(c => c is null) ||
        evidence.Checks.Count != Categories.Count ||
        evidence.Checks.Select(c => c.Category).Distinct().Count() != Categories.Count ||
        evidence.Checks.Any(c => !Categories.Contains(c.Category) || !States.Contains(c.State))) {
      return new("deny", "unknown", "evidence-invalid");
    }
    if (mode == "require-verified") return new("deny", "unknown", "verified-environment-unavailable");
    // A single risky check changes only the reason to risk-reported and never turns the answer
    // into a deny.
    return new(
        "allow",
        "self-reported-prototype",
        evidence.Checks.Any(c => c.State == "risky") ? "risk-reported" : "report-only");
  }
}

public sealed record WebBundleResource(
    string Path, string MediaType, int Offset, int Bytes, string Sha256);
public sealed record WebBundleManifest(
    int Version, string EntryPoint, WebBundleResource[] Resources);

public static class StaticWebBundle {
  private const int HeaderBytes = 9; // Magic plus manifest offset.
  private const int MaxResources = 2048;
  private const int MaxManifestBytes = 1_048_576;
  private const string EntryPoint = "index.html";
  // Only extensions with an HTML5 media type are publishable resources.
  private static string? MediaType(string path) => Path.GetExtension(path).ToLowerInvariant() switch {
    ".html" or ".htm" => "text/html",
    ".mjs" or ".js" => "text/javascript",
    ".css" => "text/css",
    ".png" => "image/png",
    ".jpg" or ".jpeg" => "image/jpeg",
    ".webp" => "image/webp",
    ".gif" => "image/gif",
    ".avif" => "image/avif",
    ".svg" => "image/svg+xml",
    ".ico" => "image/x-icon",
    ".woff2" => "font/woff2",
    _ => null,
  };

  /// <summary>
  /// A reparse point is rejected, so directory links and file links cannot pull content from
  /// outside the chosen folder.
  /// </summary>
  private static void RejectLink(FileSystemInfo entry) {
    if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
      throw new InvalidDataException("Linked web bundle paths are unsupported: " + entry.Name);
  }

  // Build an in-memory bundle of NFC-normalized, case-insensitively unique
  // resources in ordinal path order, each with a SHA-256 hash, followed by the manifest.
  public static Stream Build(string folder, CancellationToken ct) {
    var root = new DirectoryInfo(Path.GetFullPath(folder));
    if (!root.Exists) throw new DirectoryNotFoundException("Choose a static web source folder.");
    // `FileSystemInfo.Attributes` does not reveal whether a path descends
    // through a directory link, so inspect every source ancestor.
    for (DirectoryInfo? directory = root; directory is not null; directory = directory.Parent)
      RejectLink(directory);
    var files = new List<(FileInfo File, string Path, string MediaType, long Bytes)>();
    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    // The count starts at the 9 header bytes, so the 127 MiB cap (133,169,152 bytes) covers the
    // header plus all file data.
    long resourceBytes = HeaderBytes;
    var folders = new Stack<DirectoryInfo>();
    folders.Push(root);
    int entries = 0;
    while (folders.TryPop(out var directory)) {
      foreach (var entry in directory.EnumerateFileSystemInfos()) {
        ct.ThrowIfCancellationRequested();
        // Directories count here as well as files, so a deep tree of empty folders still hits the
        // 4096 limit.
        if (++entries > 4096)
          throw new InvalidDataException("Too many web bundle entries.");
        RejectLink(entry);
        var relative = Path.GetRelativePath(root.FullName, entry.FullName).Replace(Path.DirectorySeparatorChar, '/');
        // The seen set ignores case, so "A.png" beside "a.png", or a folder and a file that differ
        // only in case, fail as duplicates.
        if (!ValidPath(relative) || !seen.Add(relative))
          throw new InvalidDataException("Invalid or duplicate web bundle path: " + relative);
        if (entry is DirectoryInfo child) { folders.Push(child); continue; }
        var file = (FileInfo)entry;
        var media = MediaType(relative) ?? throw new InvalidDataException("Unsupported web bundle resource: " + relative);
        long bytes = file.Length;
        resourceBytes += bytes;
        // The count is checked before the add, so at most 2048 files are kept.
        if (files.Count == MaxResources || resourceBytes > 127 << 20)
          throw new InvalidDataException("Web bundle exceeds the resource or size limit.");
        files.Add((file, relative, media, bytes));
      }
    }
    if (!files.Any(file => file.Path == EntryPoint))
      throw new InvalidDataException("The web folder must have a root index.html.");
    // The capacity already holds the header, every file and the largest allowed manifest. The
    // checked cast throws if the total cannot fit in an int.
    var stream = new ClearMemoryStream(checked((int)resourceBytes + MaxManifestBytes));
    try {
      stream.Write(Encoding.ASCII.GetBytes("DRXW1"));
      // These four zero bytes hold the manifest offset until it is patched in after the manifest
      // is written.
      stream.Write(stackalloc byte[4]);
      var records = new List<WebBundleResource>(files.Count);
      foreach (var (file, relative, media, expectedBytes) in files.OrderBy(file => file.Path, StringComparer.Ordinal)) {
        ct.ThrowIfCancellationRequested();
        // Each file is checked again for a link right before it is opened, because it could have
        // been swapped after enumeration.
        RejectLink(new FileInfo(file.FullName));
        using var input = file.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
        int start = checked((int)stream.Position);
        long length = input.Length;
        // Changes during packaging would read outside or leave an untracked
        // part of the preallocated bundle, so every writer precondition must hold.
        if (length != expectedBytes)
          throw new InvalidDataException("A web resource changed during packaging.");
        int count = checked((int)length);
        // Growing the length first lets the file be read straight into the stream's own buffer,
        // with no temporary copy to clear afterwards.
        stream.SetLength(start + count);
        var buffer = stream.GetBuffer().AsSpan(start, count);
        input.ReadExactly(buffer);
        // A byte beyond the expected length means the file grew after its size was read.
        if (input.ReadByte() != -1)
          throw new InvalidDataException("A web resource changed during packaging.");
        stream.Position = start + count;
        // For example, a lone 100-byte index.html gets offset 9, and the manifest then starts at
        // 109.
        records.Add(new(relative, media, start, count,
            Convert.ToHexStringLower(SHA256.HashData(buffer))));
      }
      int manifestOffset = checked((int)stream.Position);
      var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(
          new WebBundleManifest(1, EntryPoint, records.ToArray()), ContentLicenses.Json);
      if (manifestBytes.Length > MaxManifestBytes)
        throw new InvalidDataException("Web bundle manifest exceeds the size limit.");
      stream.Write(manifestBytes);
      // The patch writes to bytes 5 to 8 of the buffer, so the stream position stays at the end of
      // the manifest until it is reset.
      BinaryPrimitives.WriteInt32LittleEndian(stream.GetBuffer().AsSpan(5, 4), manifestOffset);
      stream.Position = 0;
      return stream;
    } catch {
      stream.Dispose();
      throw;
    }
  }

  public static WebBundleManifest ReadManifest(ReadOnlySpan<byte> contents) {
    if (contents.Length < HeaderBytes || contents.Length > PdfPackage.MaximumBytes ||
        !contents[..5].SequenceEqual("DRXW1"u8))
      throw new InvalidDataException("Invalid web bundle.");
    int manifestStart = BinaryPrimitives.ReadInt32LittleEndian(contents.Slice(5, 4));
    // Since the manifest must be the tail of the bundle, the bytes from manifestStart to the end
    // can be at most 1 MiB.
    if (manifestStart < HeaderBytes || manifestStart >= contents.Length ||
        contents.Length - manifestStart > MaxManifestBytes)
      throw new InvalidDataException("Invalid web bundle manifest location.");
    var manifest = JsonSerializer.Deserialize<WebBundleManifest>(contents[manifestStart..], ContentLicenses.Json);
    if (manifest is not { Version: 1, EntryPoint: EntryPoint, Resources.Length: > 0 and <= MaxResources })
      throw new InvalidDataException("Invalid web bundle manifest.");
    // Resources must sit back to back from byte 9 in manifest order. The cursor tracks where the
    // next one has to begin.
    int cursor = HeaderBytes;
    var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var resource in manifest.Resources) {
      // The Bytes bound stops a resource from running into the manifest. Every hash is computed
      // again from the bundle bytes, not taken on trust.
      if (resource is null || !ValidPath(resource.Path) || !paths.Add(resource.Path) ||
          resource.MediaType is null || resource.MediaType != MediaType(resource.Path) ||
          resource.Offset != cursor || resource.Bytes < 0 || resource.Bytes > manifestStart - cursor ||
          resource.Sha256 != Convert.ToHexStringLower(SHA256.HashData(
              contents.Slice(cursor, resource.Bytes))))
        throw new InvalidDataException("Invalid web bundle resource.");
      cursor += resource.Bytes;
    }
    // Ending exactly at manifestStart rules out any unlisted bytes between the last resource and
    // the manifest.
    if (cursor != manifestStart || !manifest.Resources.Any(resource => resource.Path == EntryPoint))
      throw new InvalidDataException("Incomplete web bundle.");
    return manifest;
  }

  private static bool ValidPath(string? path) {
    // Do not allow encodings that can alias on APFS, NTFS, or FAT32 volumes.
    if (path is null || path.Length is 0 or > 240 || !path.IsNormalized(NormalizationForm.FormC)) return false;
    // The list pattern needs at least one character, so an empty segment such as in "a//b" fails.
    // "img/logo.png" passes, while ".git" and "name." fail. IsLetterOrDigit also accepts non-ASCII
    // letters.
    return path.Split('/').All(part => part is ['.', ..] is false &&
        part is [.., not (' ' or '.')] &&
        part.All(c => char.IsLetterOrDigit(c) || c is ' ' or '-' or '.' or '_'));
  }

  private sealed class ClearMemoryStream : MemoryStream {
    public ClearMemoryStream(int capacity) : base(capacity) {}
    protected override void Dispose(bool disposing) {
      // The clear runs only on an explicit Dispose, which is also how the failure path in Build
      // discards a partial bundle.
      if (disposing) CryptographicOperations.ZeroMemory(GetBuffer());
      base.Dispose(disposing);
    }
  }
}
