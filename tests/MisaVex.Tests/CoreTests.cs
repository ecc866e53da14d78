using System.Reflection.PortableExecutable;
using System.Security.Cryptography;
using MisaVex.ProtectedContent.Core;

namespace MisaVex.Tests;

public class CoreTests
{
    static readonly byte[] Pdf = [.. "%PDF-1.7\n"u8, .. RandomNumberGenerator.GetBytes(150_000)];

    static (MemoryStream Package, byte[] Key, PdfPackageIdentity Identity) Encrypted()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var package = new MemoryStream();
        PdfPackage.Encrypt(new MemoryStream(Pdf), package, key, Guid.NewGuid(), Guid.NewGuid());
        package.Position = 0;
        return (package, key, PdfPackage.ReadIdentity(new MemoryStream(package.ToArray())));
    }

    [Fact]
    public void PackageRoundTripsAndRejectsAnyChangedByte()
    {
        var (package, key, identity) = Encrypted();
        Assert.Equal(PdfPackage.EncryptedLength(Pdf.Length), package.Length);
        Assert.Equal(Pdf, PdfPackage.Decrypt(new MemoryStream(package.ToArray()), key, identity));
        PdfPackage.Validate(new MemoryStream(package.ToArray()), key, identity);
        var changed = package.ToArray();
        changed[70_000] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => PdfPackage.Decrypt(new MemoryStream(changed), key, identity));
        Assert.ThrowsAny<CryptographicException>(() => PdfPackage.Validate(new MemoryStream(changed), key, identity));
        Assert.ThrowsAny<CryptographicException>(() => PdfPackage.Decrypt(new MemoryStream([.. package.ToArray(), 0]), key, identity));
        Assert.Throws<InvalidDataException>(() => PdfPackage.Decrypt(new MemoryStream(package.ToArray()), key, identity, ProtectedPackageKind.Web));
        // Two packages of the same input under the same key never share a nonce prefix.
        Assert.NotEqual(package.ToArray()[52..60], Encrypted().Package.ToArray()[52..60]);
    }

    [Fact]
    public void PackageRefusesPayloadOfAnotherKind()
    {
        Assert.Throws<InvalidDataException>(() => PdfPackage.Encrypt(new MemoryStream("<html>"u8.ToArray()), new MemoryStream(),
            new byte[32], Guid.NewGuid(), Guid.NewGuid()));
    }

    static ContentLicensePayload Payload(PdfPackageIdentity identity, string devicePem, DateTimeOffset issued, TimeSpan lifetime) =>
        new(1, Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), identity.ContentId, identity.ReleaseId, identity.PlaintextBytes,
            issued, issued + lifetime, new PdfRights(true, false, false, false), ContentLicenses.DeviceFingerprint(devicePem),
            new string('a', 64), "a2V5", "viewer@example", null, "self-reported-prototype");

    [Fact]
    public void LicenceVerifiesOnlyForItsDeviceTimeAndPackage()
    {
        var (_, _, identity) = Encrypted();
        using var device = RSA.Create(2048);
        using var other = RSA.Create(2048);
        using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var devicePem = device.ExportSubjectPublicKeyInfoPem();
        var signerPem = signer.ExportSubjectPublicKeyInfoPem();
        var now = DateTimeOffset.UtcNow;
        var license = ContentLicenses.Sign(Payload(identity, devicePem, now, TimeSpan.FromMinutes(1)), signer);
        Assert.Equal(identity.ContentId, ContentLicenses.Verify(license, signerPem, identity, devicePem, now).ContentId);
        Assert.Throws<CryptographicException>(() => ContentLicenses.Verify(license, signerPem, identity, other.ExportSubjectPublicKeyInfoPem(), now));
        Assert.Throws<PdfLicenseTimeException>(() => ContentLicenses.Verify(license, signerPem, identity, devicePem, now.AddMinutes(2)));
        Assert.Throws<CryptographicException>(() => ContentLicenses.Verify(license, signerPem, identity with { PlaintextBytes = 1 }, devicePem, now));
        var longLived = ContentLicenses.Sign(Payload(identity, devicePem, now, TimeSpan.FromMinutes(3)), signer);
        Assert.Throws<CryptographicException>(() => ContentLicenses.Verify(longLived, signerPem, identity, devicePem, now));
        var forged = license with { PayloadBase64 = ContentLicenses.Sign(Payload(identity, devicePem, now, TimeSpan.FromMinutes(1)), signer).PayloadBase64 };
        Assert.Throws<CryptographicException>(() => ContentLicenses.Verify(forged, signerPem, identity, devicePem, now));
    }

    [Fact]
    public void WebsitePolicySurvivesItsToken()
    {
        var policy = new PdfWebsitePolicy(DateTimeOffset.UtcNow.AddHours(1), 30, "Viewer ✓ 42");
        var token = policy.BindToToken(new string('a', 64));
        Assert.True(PdfWebsitePolicy.IsSessionToken(token));
        Assert.Equal(policy, PdfWebsitePolicy.FromAuthenticatedToken(token));
        Assert.Null(PdfWebsitePolicy.FromAuthenticatedToken(new string('b', 64)));
        Assert.False(PdfWebsitePolicy.IsSessionToken(new string('a', 64) + "."));
        Assert.False((policy with { Print = true }).Valid(DateTimeOffset.UtcNow));
    }

    [Fact]
    public void SafeEnvironmentNeedsFreshCompleteEvidence()
    {
        var now = DateTimeOffset.UtcNow;
        var checks = SafeEnvironmentDecisions.Categories.Select(category => new SafeCheck(category, "safe")).ToList();
        var evidence = new SafeEvidence("windows", now, checks);
        Assert.Equal(new SafeDecision("allow", "self-reported-prototype", "report-only"), SafeEnvironmentDecisions.Evaluate(evidence, "report-only", now));
        checks[0] = checks[0] with { State = "risky" };
        Assert.Equal("risk-reported", SafeEnvironmentDecisions.Evaluate(evidence, "report-only", now).Reason);
        Assert.Equal("verified-environment-unavailable", SafeEnvironmentDecisions.Evaluate(evidence, "require-verified", now).Reason);
        Assert.Equal("evidence-invalid", SafeEnvironmentDecisions.Evaluate(evidence with { ObservedAt = now.AddMinutes(-1) }, "report-only", now).Reason);
        Assert.Equal("evidence-invalid", SafeEnvironmentDecisions.Evaluate(evidence with { Checks = checks.Skip(1).ToList() }, "report-only", now).Reason);
    }

    [Fact]
    public void WebBundleBuildsAndReadsBack()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(folder, "css"));
        File.WriteAllText(Path.Combine(folder, "index.html"), "<p>hi</p>");
        File.WriteAllText(Path.Combine(folder, "css", "site.css"), "p{}");
        using var bundle = StaticWebBundle.Build(folder, CancellationToken.None);
        var bytes = ((MemoryStream)bundle).ToArray();
        var manifest = StaticWebBundle.ReadManifest(bytes);
        Assert.Equal(["css/site.css", "index.html"], manifest.Resources.Select(resource => resource.Path));
        bytes[manifest.Resources[1].Offset] ^= 1;
        Assert.Throws<InvalidDataException>(() => StaticWebBundle.ReadManifest(bytes));
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "x");
        Assert.Throws<InvalidDataException>(() => StaticWebBundle.Build(folder, CancellationToken.None));
    }

    [Fact]
    public void DiagnosticReportRules()
    {
        var now = DateTimeOffset.UtcNow;
        var report = new WindowsAppDiagnostic(Guid.NewGuid(), 1, "playready-player", "2026.12.13.1", now, "startup", "starting");
        Assert.True(report.IsValid(now));
        Assert.False((report with { Build = "2026.12.13.01" }).IsValid(now));
        Assert.False((report with { State = "reading" }).IsValid(now));
        Assert.False((report with { ErrorCode = 5 }).IsValid(now));
        Assert.True((report with { Event = "crash", State = "error", Failure = "renderer-crash", ErrorCode = 5 }).IsValid(now));
        Assert.False((report with { ObservedAt = now.AddHours(-73) }).IsValid(now));
    }

    static readonly WindowsPlaybackRules Rules = new("medium", true, true, true, true, false, ["obs64.exe"]);
    static PlaybackSafetyEvidence Evidence(WindowsPlaybackSignals? signals, string debugger = "safe") =>
        new(1, "challenge", DateTimeOffset.UtcNow, "safe", debugger, false, signals, null);
    static readonly WindowsPlaybackSignals Clear = new(1, false, false, false, false, RulesVersion: 2);

    [Fact]
    public void PlaybackDecisionFollowsRulesAndMode()
    {
        Assert.Equal(new("allowed", "clear"), WindowsPlaybackDecision.Evaluate(Evidence(Clear), Rules, "enforce"));
        Assert.Equal(new("blocked", "multiple-displays"), WindowsPlaybackDecision.Evaluate(Evidence(Clear with { Displays = 2 }), Rules, "enforce"));
        Assert.Equal(new("would-block", "blocked-app"), WindowsPlaybackDecision.Evaluate(Evidence(Clear with { BlockedApp = true }), Rules, "observe"));
        Assert.Equal(new("blocked", "debugger-unavailable"), WindowsPlaybackDecision.Evaluate(Evidence(Clear, "unknown"), Rules, "enforce"));
        Assert.Equal(new("allowed", "observation-unavailable"), WindowsPlaybackDecision.Evaluate(Evidence(Clear with { MirroredDisplay = null }), Rules, "enforce"));
        // The graded path: actions per risk and a version 0 player.
        var graded = Rules with { Actions = new() { ["multiple-displays"] = "observe" } };
        Assert.Equal(new("would-block", "multiple-displays"), WindowsPlaybackDecision.Evaluate(Evidence(Clear with { Displays = 3 }), graded, "enforce"));
        Assert.Equal(new("blocked", "update-player"), WindowsPlaybackDecision.Evaluate(Evidence(Clear with { RulesVersion = 0 }), graded, "enforce"));
        Assert.Throws<InvalidDataException>(() => WindowsPlaybackDecision.Evaluate(Evidence(Clear with { Displays = 0 }), graded, "enforce"));
        // A signer rule needs a version 2 player; metadata-only matches only report.
        var executable = Rules with { ExecutableRules = [new("tool.exe", "Tool", new string('a', 64), null), new("cap.exe", "Cap", null, null)] };
        Assert.Equal(new("blocked", "update-player"), WindowsPlaybackDecision.Evaluate(Evidence(Clear with { RulesVersion = 1 }), executable, "enforce"));
        Assert.Equal(new("blocked", "blocked-app-signer"), WindowsPlaybackDecision.Evaluate(Evidence(Clear with { MatchedExecutableIndex = 0 }), executable, "enforce"));
        Assert.Equal(new("would-block", "blocked-app-metadata"), WindowsPlaybackDecision.Evaluate(Evidence(Clear with { MatchedExecutableIndex = 1 }), executable, "enforce"));
    }

    [Fact]
    public void RulesValidationAndViewerCopy()
    {
        Assert.True(Rules.Valid());
        Assert.False((Rules with { BlockedApps = ["OBS.exe"] }).Valid());
        Assert.False((Rules with { Actions = new() { ["debugger"] = "sometimes" } }).Valid());
        Assert.False((Rules with { BlockedApps = [.. Enumerable.Range(0, 25).Select(index => $"app{index}.exe")] }).Valid());
        var viewer = (Rules with { DisabledApps = ["old.exe"] }).ForViewer("enforce");
        Assert.Null(viewer.DisabledApps);
        // The viewer keeps the virtual-machine action the rules give, though its flag is cleared.
        Assert.Equal("off", viewer.Action("virtual-machine", viewer.VirtualMachine, "enforce"));
        var legacy = (Rules with { VirtualMachine = true }).ForViewer("enforce");
        Assert.False(legacy.VirtualMachine);
        Assert.Equal("observe", legacy.Action("virtual-machine", legacy.VirtualMachine, "enforce"));
        Assert.Equal("enforce", legacy.Actions!["remote-desktop"]);
    }

    [Fact]
    public void SecondaryHdmiNeedsADefiniteSecondScreen()
    {
        WindowsDisplayTarget Hdmi(long adapter, uint source, bool? primary) => new(adapter, source, 5, primary);
        WindowsDisplayTarget Internal = new(1, 0, 11, true);
        Assert.Null(WindowsDisplayTopology.HasSecondaryHdmi([]));
        Assert.False(WindowsDisplayTopology.HasSecondaryHdmi([Hdmi(1, 0, null)]));
        Assert.True(WindowsDisplayTopology.HasSecondaryHdmi([Internal, Hdmi(1, 1, false)]));
        Assert.True(WindowsDisplayTopology.HasSecondaryHdmi([Internal, Hdmi(1, 0, true)]));
        Assert.Null(WindowsDisplayTopology.HasSecondaryHdmi([Internal, Hdmi(1, 1, null)]));
        Assert.False(WindowsDisplayTopology.HasSecondaryHdmi([Internal, new(2, 0, 10, false)]));
    }

    [Fact]
    public void GuestFamiliesFromSmbios()
    {
        Assert.Equal("hyper-v", WindowsGuestIdentity.Family(" Microsoft Corporation ", "Virtual Machine", null, null));
        Assert.Equal("vmware", WindowsGuestIdentity.Family("VMware, Inc.", "VMware7,1", null, null));
        Assert.Equal("virtualbox", WindowsGuestIdentity.Family("Oracle", "Other", "Oracle Corporation", "VirtualBox"));
        Assert.Equal("qemu-kvm", WindowsGuestIdentity.Family("QEMU", "Standard PC (Q35 + ICH9, 2009)", null, null));
        Assert.Null(WindowsGuestIdentity.Family("Dell Inc.", "XPS 13", null, null));
        Assert.Null(WindowsGuestIdentity.Family(null, "VMware", null, null));
    }

    [Fact]
    public void ExecutableMetadataFromARealImage()
    {
        using var image = new PEReader(File.OpenRead(typeof(PdfPackage).Assembly.Location));
        var metadata = Assert.Single(WindowsExecutableMetadata.Read(image));
        Assert.Equal("MisaVex.ProtectedContent.Core.dll", metadata.OriginalFilename);
        Assert.Equal("MisaVex.ProtectedContent.Core", metadata.ProductName);
        Assert.NotNull(metadata.FileVersion);
    }
}
