/*
 * Gives this installation a persistent per-user report identifier and a non-exportable ECDSA P-256
 * signing key held by the Windows platform crypto provider, and signs protocol messages with that
 * key. Each public signing method validates its inputs and puts a fixed purpose line in front of
 * the message before Sign. LicenseProof first checks that a token's device_id is derived from this
 * key's public half.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace MisaVex.UniversalPlayer.Windows;

public static class WindowsInstallation
{
	const string KeyName = "MISAVEX Universal Player installation v1";
	static readonly Lazy<Guid> ReportInstallation = new(ReadReportInstallation);
	internal static Guid ReportId => ReportInstallation.Value;

	static Guid ReadReportInstallation()
	{
		try
		{
			using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Calvefen\MISAVEX Player");
			// An empty or unparsable stored value is replaced by a new GUID, written back in
			// compact 32-digit form.
			if (Guid.TryParse(key?.GetValue("ReportInstallationId") as string, out var id) && id != Guid.Empty) return id;
			id = Guid.NewGuid();
			key?.SetValue("ReportInstallationId", id.ToString("N"), Microsoft.Win32.RegistryValueKind.String);
			return id;
		}
		catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
		{
			// Without registry access the identifier is random and lasts only for this process,
			// because the Lazy caches it.
			return Guid.NewGuid();
		}
	}

	static CngKey Open()
	{
		var provider = CngProvider.MicrosoftPlatformCryptoProvider;
		if (CngKey.Exists(KeyName, provider)) return CngKey.Open(KeyName, provider);
		var parameters = new CngKeyCreationParameters
		{
			Provider = provider,
			KeyUsage = CngKeyUsages.Signing,
			ExportPolicy = CngExportPolicies.None
		};
		try { return CngKey.Create(CngAlgorithm.ECDsaP256, KeyName, parameters); }
		catch (CryptographicException) when (CngKey.Exists(KeyName, provider)) { return CngKey.Open(KeyName, provider); }
	}

	public static string PublicKey()
	{
		using var key = Open();
		using var ecdsa = new ECDsaCng(key);
		return Convert.ToBase64String(ecdsa.ExportSubjectPublicKeyInfo());
	}

	static string Sign(string message)
	{
		using var key = Open();
		using var ecdsa = new ECDsaCng(key);
		// Signs the UTF-8 bytes with SHA-256 and returns the DER-encoded signature as Base64.
		return Convert.ToBase64String(ecdsa.SignData(Encoding.UTF8.GetBytes(message), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
	}

	public static string SignLaunch(string code)
	{
		// Only 64 lowercase hex characters pass, so uppercase letters are rejected. The signed
		// text is the purpose line, a newline, then the code.
		if (code.Length != 64 || !code.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
			throw new ArgumentException("Invalid launch code.");
		return Sign("MISAVEX-NATIVE-LAUNCH/1\n" + code);
	}

	public static string SignPhpBrowserChallenge(string challenge)
	{
		if (challenge.Length != 64 || !challenge.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
			throw new ArgumentException("Invalid browser challenge.");
		return Sign("MISAVEX-PHP-LOCAL/1\n" + challenge);
	}

	public static string SignPhpWatchChallenge(string challenge, string launchCode)
	{
		if (challenge.Length != 64 || !challenge.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
			throw new ArgumentException("Invalid browser challenge.");
		if (launchCode.Length != 64 || !launchCode.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
			throw new ArgumentException("Invalid launch code.");
		// The distinct purpose lines keep a signature over one kind of message from verifying as
		// another kind.
		return Sign("MISAVEX-PHP-WATCH/1\n" + challenge + "\n" + launchCode);
	}

	internal static string? LicenseProof(string token, byte[] challenge)
	{
		var parts = token.Split('.');
		if (parts.Length != 3) return null;
		using var payload = JsonDocument.Parse(System.Buffers.Text.Base64Url.DecodeFromChars(parts[1].AsSpan()));
		// A token whose device_id is missing or lacks the native. prefix yields null rather than
		// an error.
		if (!payload.RootElement.TryGetProperty("device_id", out var device) || device.GetString()?.StartsWith("native.", StringComparison.Ordinal) != true) return null;
		// The expected id is native. followed by the lowercase hex SHA-256 of the DER public key
		// info, so a token issued to another key throws.
		if (device.GetString() != "native." + Convert.ToHexStringLower(SHA256.HashData(Convert.FromBase64String(PublicKey()))))
			throw new CryptographicException("This session belongs to another installation.");
		// The signed text is the purpose line, the jti, playready, and the lowercase hex SHA-256
		// of the challenge, one per line; a missing jti throws.
		return Sign("MISAVEX-NATIVE-LICENSE/1\n" + payload.RootElement.GetProperty("jti").GetString() + "\nplayready\n" + Convert.ToHexStringLower(SHA256.HashData(challenge)));
	}
}
