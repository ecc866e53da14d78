/*
 * Finds which enabled rule, if any, matches an executable running in the caller's Windows session.
 * Match holds one lock around Scan. Scan resolves each process's image path through the native
 * query and caches PE metadata per path, adding hash and signer results later only when a rule
 * needs them. It then tests the rules in array order: a hash rule or a signer rule returns at
 * once, while a metadata-only rule is remembered as a fallback and the scan goes on. The result is
 * a rule index, -1 when every process was examined without a match, or null when some process
 * could not be examined.
 */
using MisaVex.ProtectedContent.Core;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection.PortableExecutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace MisaVex.UniversalPlayer.Windows;

static class WindowsExecutableProbe
{
	[DllImport("kernel32.dll", SetLastError = true)]
	static extern SafeProcessHandle OpenProcess(uint access, bool inheritHandle, int processId);

	[DllImport("kernel32.dll", EntryPoint = "QueryFullProcessImageNameW", SetLastError = true)]
	static extern unsafe bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, char* path, ref int size);

	internal static int? Match(WindowsExecutableRule[] rules)
	{
		lock (Lock)
		{
			// The cache is bounded by dropping it whole once it holds more than 2048 paths;
			// entries are rebuilt on demand.
			if (Cache.Count > 2048) Cache.Clear();
			return Scan(rules);
		}
	}

	static int? Scan(WindowsExecutableRule[] rules)
	{
		int? matched = null;
		var incomplete = false;
		using var own = Process.GetCurrentProcess();
		var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		Process[] processes;
		try { processes = Process.GetProcesses(); }
		catch (Win32Exception) { return null; }
		try
		{
			foreach (var process in processes)
				try
				{
					// Only processes in the same session as this one are considered.
					if (process.SessionId != own.SessionId) continue;
					var path = ImagePath(process.Id);
					if (path is null) { incomplete = true; continue; }
					// Processes that share one image file are evaluated once per scan.
					if (!paths.Add(path)) continue;
					var file = new FileInfo(path);
					var stamp = new Stamp(file.Length, file.LastWriteTimeUtc, file.CreationTimeUtc);
					// Metadata is reread when the size or either timestamp changes, or when the
					// entry is older than two minutes; the new Sample starts with no hash and no
					// signer.
					if (!Cache.TryGetValue(path, out var sample) || sample.Stamp != stamp || DateTimeOffset.UtcNow - sample.ReadAt > TimeSpan.FromMinutes(2))
					{
						using var stream = Open(path);
						using var pe = new PEReader(stream);
						Cache[path] = sample = new(stamp, WindowsExecutableMetadata.Read(pe), DateTimeOffset.UtcNow);
					}
					for (var i = 0; i < rules.Length; i++)
					{
						var rule = rules[i];
						if (!rule.Enabled) continue;
						if (rule.Sha256 is { } sha256)
						{
							// The size check avoids hashing files that cannot match. A hash rule
							// never falls through to the metadata test below, whatever the hash
							// comparison gives.
							if (rule.FileSize != stamp.Bytes) continue;
							if (sample.Hash is null)
							{
								using var hashStream = Open(path);
								sample.Hash = Convert.ToHexString(SHA256.HashData(hashStream));
							}
							if (!string.Equals(sha256, sample.Hash, StringComparison.OrdinalIgnoreCase)) continue;
							return i;
						}
						if (!sample.Metadata.Any(v => v.OriginalFilename is { } filename && v.ProductName is { } product && rule.MatchesMetadata(filename, product))) continue;
						// ??= keeps the lowest-index metadata-only match as the fallback, while
						// later rules can still return a stronger match.
						if (rule.SignerSha256 is null) matched ??= i;
						else
						{
							if (!sample.SignatureChecked)
							{
								using var signatureStream = Open(path);
								using var signaturePe = new PEReader(signatureStream, PEStreamOptions.LeaveOpen);
								// Metadata is reread from the handle that is later passed to
								// signature verification. If it differs from the cached metadata,
								// the rule is skipped and the signature stays unchecked, so it is
								// tried again on a later call.
								if (!WindowsExecutableMetadata.Read(signaturePe).SequenceEqual(sample.Metadata)) continue;
								sample.Signer = WindowsAuthenticode.VerifiedSigner(path, signatureStream.SafeFileHandle);
								sample.SignatureChecked = true;
							}
							if (string.Equals(rule.SignerSha256, sample.Signer, StringComparison.OrdinalIgnoreCase)) return i;
						}
					}
				}
				catch (Exception ex) when (ex is Win32Exception or UnauthorizedAccessException or IOException or BadImageFormatException or ArgumentException or OverflowException or CryptographicException) { incomplete = true; }
				catch (InvalidOperationException) { }
		}
		finally
		{
			foreach (var process in processes) process.Dispose();
		}
		// Example: with no match and every process read, the result is -1; with one unreadable
		// process and no fallback, it is null.
		return matched ?? (incomplete ? null : -1);
	}

	/// <summary>
	/// Shared across calls and guarded by Lock, together with the settable Sample properties.
	/// </summary>
	static readonly Dictionary<string, Sample> Cache = new(StringComparer.OrdinalIgnoreCase);
	static readonly object Lock = new();
	sealed record Stamp(long Bytes, DateTime Written, DateTime Created);
	sealed record Sample(Stamp Stamp, IReadOnlyList<WindowsExecutableMetadata> Metadata, DateTimeOffset ReadAt)
	{
		public bool SignatureChecked { get; set; }
		public string? Signer { get; set; }
		public string? Hash { get; set; }
	}

	static FileStream Open(string path) => new(path, FileMode.Open, FileAccess.Read, FileShare.Read);

	static string? ImagePath(int id)
	{
		using var process = OpenProcess(0x1000, false, id);
		if (process.IsInvalid) return null;
		Span<char> buffer = stackalloc char[1024];
		var length = buffer.Length;
		// On success, length holds the number of characters written.
		if (Query(process, buffer, ref length)) return new(buffer[..length]);
		// Any failure other than error 122 returns null, which Scan counts as incomplete. On 122
		// the query is retried with a heap buffer of 32768 characters.
		if (Marshal.GetLastPInvokeError() != 122) return null;
		var large = new char[32768];
		length = large.Length;
		return Query(process, large, ref length) ? new(large, 0, length) : null;
	}

	static unsafe bool Query(SafeProcessHandle process, Span<char> buffer, ref int length)
	{
		fixed (char* value = &buffer.GetPinnableReference()) return QueryFullProcessImageName(process, 0, value, ref length);
	}
}
