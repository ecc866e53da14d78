using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace MisaVex.UniversalPlayer.Windows;

/// <summary>
/// Authenticode verification through wintrust's WinVerifyTrust.
/// </summary>
static class WindowsAuthenticode
{
	static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

	/// <summary>
	/// The lowercase hex SHA-256 of the signing certificate when Windows verifies the file's
	/// signature (read through the open handle), else null.
	/// </summary>
	internal static unsafe string? VerifiedSigner(string path, SafeFileHandle file)
	{
		var added = false;
		file.DangerousAddRef(ref added);
		var pathText = Marshal.StringToHGlobalUni(path);
		try
		{
			var info = new FileInfo { Size = sizeof(FileInfo), Path = pathText, Handle = file.DangerousGetHandle() };
			var data = new TrustData { Size = sizeof(TrustData), UiChoice = 2, UnionChoice = 1, File = (nint)(&info), StateAction = 1 };
			var action = GenericVerifyV2;
			var status = WinVerifyTrust(-1, ref action, ref data);
			try
			{
				if (status != 0) return null;
				var provider = WTHelperProvDataFromStateData(data.State);
				var signer = provider == 0 ? 0 : WTHelperGetProvSignerFromChain(provider, 0, false, 0);
				// CRYPT_PROVIDER_SGNR holds the certificate chain count at 12 and the chain at 16;
				// each CRYPT_PROVIDER_CERT holds its CERT_CONTEXT at 8, whose encoded bytes are at 8
				// and their length at 16.
				if (signer == 0 || Marshal.ReadInt32(signer, 12) < 1) return null;
				var context = Marshal.ReadIntPtr(Marshal.ReadIntPtr(signer, 16), 8);
				if (context == 0) return null;
				var encoded = new ReadOnlySpan<byte>((void*)Marshal.ReadIntPtr(context, 8), Marshal.ReadInt32(context, 16));
				return Convert.ToHexStringLower(SHA256.HashData(encoded));
			}
			finally
			{
				data.StateAction = 2;
				WinVerifyTrust(-1, ref action, ref data);
			}
		}
		finally
		{
			Marshal.FreeHGlobal(pathText);
			if (added) file.DangerousRelease();
		}
	}

	[StructLayout(LayoutKind.Sequential)]
	struct FileInfo
	{
		public int Size;
		public nint Path;
		public nint Handle;
		public nint KnownSubject;
	}

	[StructLayout(LayoutKind.Sequential)]
	struct TrustData
	{
		public int Size;
		public nint PolicyCallbackData;
		public nint SipClientData;
		public int UiChoice;
		public int RevocationChecks;
		public int UnionChoice;
		public nint File;
		public int StateAction;
		public nint State;
		public nint UrlReference;
		public int ProviderFlags;
		public int UiContext;
		public nint SignatureSettings;
	}

	[DllImport("wintrust.dll")]
	static extern int WinVerifyTrust(nint window, ref Guid action, ref TrustData data);

	[DllImport("wintrust.dll")]
	static extern nint WTHelperProvDataFromStateData(nint state);

	[DllImport("wintrust.dll")]
	static extern nint WTHelperGetProvSignerFromChain(nint provider, int signer, bool counterSigner, int counterSignerIndex);
}
