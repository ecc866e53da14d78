// STAND-IN for Windows.Management.Deployment.PackageManager and the Windows.ApplicationModel
// package types, which WinRT does not register under Wine. Only the members the player calls are
// here. An MSIX (a zip with AppxManifest.xml) is installed by extracting it into a per-user folder;
// no signature is checked. Built in only with -p:WindowsStandIns=true.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Windows.ApplicationModel;

namespace Windows.Management.Deployment
{
    [Flags]
    public enum DeploymentOptions : uint
    {
        None = 0,
        ForceApplicationShutdown = 1,
        ForceTargetApplicationShutdown = 64,
    }

    public sealed class DeploymentResult(Exception? extendedErrorCode)
    {
        public Exception? ExtendedErrorCode { get; } = extendedErrorCode;
    }

    /// <summary>
    /// Stands in for the WinRT asynchronous deployment operation and its AsTask bridge.
    /// </summary>
    public sealed class DeploymentOperation(Func<DeploymentResult> run)
    {
        public Task<DeploymentResult> AsTask(CancellationToken cancellationToken) => Task.Run(run, cancellationToken);
    }

    public sealed class PackageManager
    {
        /// <summary>
        /// Installed packages live in one folder each under %LOCALAPPDATA%\MisaVex\Packages.
        /// </summary>
        static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MisaVex", "Packages");

        public DeploymentOperation AddPackageAsync(Uri packageUri, IEnumerable<Uri>? dependencyPackageUris, DeploymentOptions deploymentOptions) => new(() =>
        {
            var temporary = Path.Combine(Root, ".install-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(temporary);
                ZipFile.ExtractToDirectory(packageUri.LocalPath, temporary);
                var id = PackageId.Read(Path.Combine(temporary, "AppxManifest.xml"));
                var folder = Path.Combine(Root, id.FullName);
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                Directory.Move(temporary, folder);
                return new DeploymentResult(null);
            }
            catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException or System.Xml.XmlException)
            {
                if (Directory.Exists(temporary)) Directory.Delete(temporary, true);
                // 0x80073CF3: the package failed update, dependency or conflict validation.
                return new DeploymentResult(new IOException(error.Message, unchecked((int)0x80073CF3)));
            }
        });

        /// <summary>
        /// Every installed package of the current user; the user id is ignored.
        /// </summary>
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId)
        {
            if (!Directory.Exists(Root)) yield break;
            foreach (var folder in Directory.EnumerateDirectories(Root))
            {
                var manifest = Path.Combine(folder, "AppxManifest.xml");
                if (Path.GetFileName(folder).StartsWith('.') || !File.Exists(manifest)) continue;
                yield return new Package(PackageId.Read(manifest), folder);
            }
        }
    }
}

namespace Windows.ApplicationModel
{
    public readonly record struct PackageVersion(ushort Major, ushort Minor, ushort Build, ushort Revision);

    public sealed class PackageStatus(string folder, PackageId id)
    {
        /// <summary>
        /// A package is usable while its folder still holds its manifest and executables.
        /// </summary>
        public bool VerifyIsOK() => File.Exists(Path.Combine(folder, "AppxManifest.xml")) && Directory.EnumerateFiles(folder, "*.exe").Any() && id.Name.Length > 0;
    }

    public sealed class PackageId
    {
        public required string Name { get; init; }
        public required string Publisher { get; init; }
        public required PackageVersion Version { get; init; }
        public required string Architecture { get; init; }

        /// <summary>
        /// The publisher id Windows derives: the first 8 bytes of SHA-256 over the UTF-16LE
        /// publisher, plus one zero bit, as 13 base-32 characters.
        /// </summary>
        public string PublisherId
        {
            get
            {
                const string alphabet = "0123456789abcdefghjkmnpqrstvwxyz";
                var bits = BitConverter.ToUInt64([.. SHA256.HashData(Encoding.Unicode.GetBytes(Publisher)).Take(8).Reverse()]);
                var id = new StringBuilder();
                for (var shift = 59; shift >= -1; shift -= 5)
                    id.Append(alphabet[(int)(shift >= 0 ? bits >> shift & 31 : bits << 1 & 31)]);
                return id.ToString();
            }
        }

        public string FamilyName => Name + "_" + PublisherId;
        public string FullName => $"{Name}_{Version.Major}.{Version.Minor}.{Version.Build}.{Version.Revision}_{Architecture}__{PublisherId}";

        internal static PackageId Read(string manifest)
        {
            var identity = XDocument.Load(manifest).Root?.Elements().FirstOrDefault(element => element.Name.LocalName == "Identity")
                ?? throw new InvalidDataException("The package manifest has no Identity.");
            var version = System.Version.Parse((string?)identity.Attribute("Version") ?? "");
            return new PackageId
            {
                Name = (string?)identity.Attribute("Name") ?? throw new InvalidDataException("The package has no name."),
                Publisher = (string?)identity.Attribute("Publisher") ?? throw new InvalidDataException("The package has no publisher."),
                Version = new((ushort)version.Major, (ushort)version.Minor, (ushort)Math.Max(version.Build, 0), (ushort)Math.Max(version.Revision, 0)),
                Architecture = (string?)identity.Attribute("ProcessorArchitecture") ?? "neutral",
            };
        }
    }

    public sealed class Package(PackageId id, string installedPath)
    {
        public PackageId Id { get; } = id;
        public PackageStatus Status { get; } = new(installedPath, id);
        public string InstalledPath { get; } = installedPath;
    }
}
