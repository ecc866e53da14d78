// Encrypts a PDF into a protected package, signs a licence for a device key, verifies it and
// decrypts the package back.
using System.Security.Cryptography;
using MisaVex.ProtectedContent.Core;

// One process acts as packager, licence signer and device, so the content key made here travels
// from PdfPackage.Encrypt through the licence to PdfPackage.Decrypt; a wrong argument count exits
// with 2.
if (args.Length != 1) { Console.Error.WriteLine("usage: ProtectedPdfRoundTrip <file.pdf>"); return 2; }
var pdf = File.ReadAllBytes(args[0]);
var key = RandomNumberGenerator.GetBytes(32);
var package = new MemoryStream();
PdfPackage.Encrypt(new MemoryStream(pdf), package, key, Guid.NewGuid(), Guid.NewGuid());
package.Position = 0;
var identity = PdfPackage.ReadIdentity(package);
Console.WriteLine($"package: content {identity.ContentId}, release {identity.ReleaseId}, {identity.PlaintextBytes} bytes in, {package.Length} bytes encrypted");

using var device = RSA.Create(2048);
var devicePem = device.ExportSubjectPublicKeyInfoPem();
using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var now = DateTimeOffset.UtcNow;
// The licence is tied to the package by its identity fields, the SHA-256 of the whole encrypted
// package and the device's public-key fingerprint, and it carries the content key only as
// RSA-OAEP-SHA256 ciphertext for that device.
var license = ContentLicenses.Sign(new ContentLicensePayload(1, Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(),
    identity.ContentId, identity.ReleaseId, identity.PlaintextBytes, now, now.AddMinutes(1), new PdfRights(true, false, false, false),
    ContentLicenses.DeviceFingerprint(devicePem), Convert.ToHexStringLower(SHA256.HashData(package.ToArray())),
    Convert.ToBase64String(device.Encrypt(key, RSAEncryptionPadding.OaepSHA256)), "example@misavex", null, "self-reported-prototype"), signer);
// The same instant used as IssuedAt is passed here, so it falls inside the payload's one-minute
// validity.
var payload = ContentLicenses.Verify(license, signer.ExportSubjectPublicKeyInfoPem(), identity, devicePem, now);
Console.WriteLine($"licence {payload.LicenseId} verified for device {payload.DeviceFingerprint[..16]}…, expires {payload.ExpiresAt:O}");

package.Position = 0;
// The key comes from the verified payload, opened with the device's private key, rather than from
// key itself.
var plain = PdfPackage.Decrypt(package, device.Decrypt(Convert.FromBase64String(payload.EncryptedKeyBase64), RSAEncryptionPadding.OaepSHA256), identity);
Console.WriteLine($"decrypted {plain.Length} bytes; matches input: {plain.AsSpan().SequenceEqual(pdf)}");
// Exit code 0 means the decrypted bytes equal the input; 1 means they differ.
return plain.AsSpan().SequenceEqual(pdf) ? 0 : 1;
