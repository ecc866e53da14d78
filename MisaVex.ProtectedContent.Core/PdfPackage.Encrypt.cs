/*
 * Encrypts a package payload into a fixed header followed by AES-GCM chunks, each written as
 * ciphertext and then its 16-byte tag. The header records the kind's magic, both ids, the
 * plaintext length, the chunk size and eight random bytes. Every chunk's nonce and associated data
 * are built from this header and the chunk's index.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
namespace MisaVex.ProtectedContent.Core;
public static partial class PdfPackage
{
    /// <summary>
    /// Writes the header Identity reads, then each 64 KiB chunk's ciphertext and tag under the
    /// nonce and AAD that Decrypt and Validate check. The nonce prefix is random per package.
    /// </summary>
    public static void Encrypt(Stream input,Stream output,byte[] key,Guid contentId,Guid releaseId,CancellationToken ct,ProtectedPackageKind kind)
    {
        if(key.Length!=32)throw new CryptographicException("Invalid document key.");
        if(contentId==Guid.Empty||releaseId==Guid.Empty)throw new InvalidDataException("Package identity is missing.");
        long length=input.CanSeek?input.Length-input.Position:-1;
        // Non-seekable input is first buffered fully in memory, because the header must carry the
        // exact length before any chunk is written.
        if(length<0){var copy=new MemoryStream();input.CopyTo(copy);copy.Position=0;input=copy;length=copy.Length;}
        if(length is < 5 or > MaximumBytes)throw new InvalidDataException("Unsupported or invalid protected package.");
        // Header layout: magic at 0, content id at 8, release id at 24, then the length at 40, the
        // chunk size at 48 and the random bytes at 52.
        var header=new byte[HeaderBytes];Magic(kind).CopyTo(header);contentId.TryWriteBytes(header.AsSpan(8,16));releaseId.TryWriteBytes(header.AsSpan(24,16));
        BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(40),length);BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(48),ChunkBytes);RandomNumberGenerator.Fill(header.AsSpan(52,8));
        output.Write(header);
        var plain=new byte[ChunkBytes];var cipher=new byte[ChunkBytes];var tag=new byte[16];
        using var gcm=new AesGcm(key,16);
        try
        {
            long remaining=length;uint index=0;
            while(remaining>0)
            {
                ct.ThrowIfCancellationRequested();
                int count=(int)Math.Min(remaining,ChunkBytes);input.ReadExactly(plain.AsSpan(0,count));
                // Only the first chunk is checked for the kind's 5-byte payload magic, which is
                // why lengths under 5 are rejected above.
                if(index==0&&!plain.AsSpan(0,5).SequenceEqual(PayloadMagic(kind)))throw new InvalidDataException("Invalid package payload.");
                // The last-chunk flag is set only when remaining equals count. For example, 150
                // KiB splits into 64, 64 and 22 KiB, and the flag is true on the third chunk.
                gcm.Encrypt(Nonce(header,index),plain.AsSpan(0,count),cipher.AsSpan(0,count),tag,Aad(header,index,count,remaining==count));
                output.Write(cipher,0,count);output.Write(tag);remaining-=count;index++;
            }
        }
        finally{CryptographicOperations.ZeroMemory(plain);}
    }
}
