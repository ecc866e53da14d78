/*
 * Stores a PDF or web payload as an AES-256-GCM package: a 64-byte header followed by 64 KiB
 * chunks, each followed by a 16-byte tag. The header holds an 8-byte magic, the content and
 * release GUIDs, the plaintext length, the chunk size, an 8-byte nonce prefix and four zero bytes.
 * Each chunk's nonce and associated data are derived from the header, chunk index, length and
 * final flag. Decrypt returns the whole plaintext, while Validate authenticates the package chunk
 * by chunk with one reusable buffer.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
namespace MisaVex.ProtectedContent.Core;
public sealed record PdfPackageIdentity(Guid ContentId,Guid ReleaseId,long PlaintextBytes);
public static partial class PdfPackage
{
    /// <summary>
    /// MaximumEncryptedBytes allows for tags: 128 MiB / 64 KiB = 2048 chunks, times 16 bytes = 32
    /// KiB, plus the header.
    /// </summary>
    public const int ChunkBytes=65536,MaximumBytes=128*1024*1024,MaximumEncryptedBytes=MaximumBytes+32*1024+HeaderBytes;const int HeaderBytes=64;
    /// <summary>
    /// For example, 100000 bytes needs 2 chunks, giving 64 + 100000 + 32 = 100096. The checked
    /// context throws on overflow.
    /// </summary>
    public static long EncryptedLength(long bytes)=>checked(HeaderBytes+bytes+((bytes+ChunkBytes-1)/ChunkBytes)*16);
    static ReadOnlySpan<byte> Magic(ProtectedPackageKind kind)=>kind switch{ProtectedPackageKind.Pdf=>"DRMXPDF1"u8,ProtectedPackageKind.Web=>"DRMXWEB1"u8,_=>throw new ArgumentOutOfRangeException(nameof(kind))};
    static ReadOnlySpan<byte> PayloadMagic(ProtectedPackageKind kind)=>kind==ProtectedPackageKind.Pdf?"%PDF-"u8:"DRXW1"u8;
    /// <summary>
    /// Reads only the header and leaves the stream positioned at the first chunk.
    /// </summary>
    public static PdfPackageIdentity ReadIdentity(Stream input,ProtectedPackageKind kind=ProtectedPackageKind.Pdf){var header=new byte[HeaderBytes];input.ReadExactly(header);return Identity(header,kind);}
    static PdfPackageIdentity Identity(ReadOnlySpan<byte> header,ProtectedPackageKind kind)
    {
        var plaintext=BinaryPrimitives.ReadInt64LittleEndian(header[40..]);
        // A size of at least 5 bytes guarantees room for the payload magic checked after
        // decryption. The chunk-size field and the reserved last four bytes must hold exactly the
        // expected values.
        if(!header[..8].SequenceEqual(Magic(kind))||plaintext is < 5 or > MaximumBytes||BinaryPrimitives.ReadInt32LittleEndian(header[48..])!=ChunkBytes||BinaryPrimitives.ReadInt32LittleEndian(header[60..])!=0)throw new InvalidDataException("Unsupported or invalid protected package.");
        var id=new PdfPackageIdentity(new(header.Slice(8,16)),new(header.Slice(24,16)),plaintext);
        if(id.ContentId==Guid.Empty||id.ReleaseId==Guid.Empty)throw new InvalidDataException("Package identity is missing.");return id;
    }
    public static void Encrypt(Stream pdf,Stream output,byte[] key,Guid contentId,Guid releaseId)=>Encrypt(pdf,output,key,contentId,releaseId,CancellationToken.None,ProtectedPackageKind.Pdf);
    public static byte[] Decrypt(Stream input,byte[] key,PdfPackageIdentity expected,ProtectedPackageKind kind=ProtectedPackageKind.Pdf)
    {
        if(key.Length!=32)throw new CryptographicException("Invalid document key.");var header=new byte[HeaderBytes];input.ReadExactly(header);var id=Identity(header,kind);
        // Record equality compares content, release and plaintext size together.
        if(id!=expected)throw new CryptographicException("Package identity mismatch.");
        // The checked cast is safe because MaximumBytes fits in an int. The whole plaintext is
        // held in memory.
        var output=new byte[checked((int)id.PlaintextBytes)];var cipher=new byte[ChunkBytes];var tag=new byte[16];
        using var gcm=new AesGcm(key,16);
        try
        {
            for(int offset=0;offset<output.Length;)
            {
                int count=Math.Min(ChunkBytes,output.Length-offset);input.ReadExactly(cipher.AsSpan(0,count));input.ReadExactly(tag);
                // The chunk index is offset / ChunkBytes, and the final flag is set when the chunk
                // ends the output. For 70000 bytes, chunk 0 has 65536 bytes and is not final, and
                // chunk 1 has 4464 bytes and is final. A reordered or truncated package therefore
                // fails authentication.
                gcm.Decrypt(Nonce(header,(uint)(offset/ChunkBytes)),cipher.AsSpan(0,count),tag,output.AsSpan(offset,count),Aad(header,(uint)(offset/ChunkBytes),count,offset+count==output.Length));
                offset+=count;
            }
            // Leftover bytes or a wrong payload magic are rejected. The catch below zeroes the
            // plaintext on any failure before rethrowing.
            if(input.ReadByte()!=-1||!output.AsSpan(0,5).SequenceEqual(PayloadMagic(kind)))throw new CryptographicException("Invalid package payload.");
            return output;
        }
        catch{CryptographicOperations.ZeroMemory(output);throw;}
        finally{CryptographicOperations.ZeroMemory(cipher);}
    }
    /// <summary>
    /// Performs the same authentication as Decrypt without returning plaintext. Each chunk is wiped
    /// from the buffer after it is checked.
    /// </summary>
    public static void Validate(Stream input,byte[] key,PdfPackageIdentity expected,ProtectedPackageKind kind=ProtectedPackageKind.Pdf)
    {
        if(key.Length!=32)throw new CryptographicException("Invalid document key.");var header=new byte[HeaderBytes];input.ReadExactly(header);
        if(Identity(header,kind)!=expected)throw new CryptographicException("Package identity mismatch.");
        var output=new byte[ChunkBytes];var cipher=new byte[ChunkBytes];var tag=new byte[16];
        using var gcm=new AesGcm(key,16);
        try
        {
            long remaining=expected.PlaintextBytes;uint index=0;
            while(remaining>0)
            {
                int count=(int)Math.Min(remaining,ChunkBytes);input.ReadExactly(cipher.AsSpan(0,count));input.ReadExactly(tag);
                gcm.Decrypt(Nonce(header,index),cipher.AsSpan(0,count),tag,output.AsSpan(0,count),Aad(header,index,count,remaining==count));
                // Only the first chunk holds the payload magic.
                if(index==0&&!output.AsSpan(0,5).SequenceEqual(PayloadMagic(kind)))throw new CryptographicException("Invalid protected payload.");
                CryptographicOperations.ZeroMemory(output);remaining-=count;index++;
            }
            if(input.ReadByte()!=-1)throw new CryptographicException("Trailing package data.");
        }
        finally{CryptographicOperations.ZeroMemory(output);CryptographicOperations.ZeroMemory(cipher);}
    }
    /// <summary>
    /// Nonce is the 8-byte header prefix from offset 52, then the chunk index as 4 big-endian
    /// bytes, making 12 bytes.
    /// </summary>
    static byte[] Nonce(byte[] header,uint index){var nonce=new byte[12];header.AsSpan(52,8).CopyTo(nonce);BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(8),index);return nonce;}
    /// <summary>
    /// Associated data is 73 bytes: the full header, the index and byte count as little-endian
    /// 32-bit values at offsets 64 and 68, then a final-chunk byte.
    /// </summary>
    static byte[] Aad(byte[] header,uint index,int count,bool final){var aad=new byte[HeaderBytes+9];header.CopyTo(aad,0);BinaryPrimitives.WriteUInt32LittleEndian(aad.AsSpan(HeaderBytes),index);BinaryPrimitives.WriteInt32LittleEndian(aad.AsSpan(68),count);aad[^1]=(byte)(final?1:0);return aad;}
}
public sealed record PdfKeyContext(Guid OrganizationId,Guid ProjectId,Guid EnvironmentId,Guid ContentId,Guid ReleaseId)
{
    /// <summary>
    /// Joins a version label and the five GUIDs in D format with slashes. IsValid requires every
    /// GUID to be non-empty.
    /// </summary>
    public string Binding=>$"MISAVEX-PDF-KEY-V1/{OrganizationId:D}/{ProjectId:D}/{EnvironmentId:D}/{ContentId:D}/{ReleaseId:D}";
    public bool IsValid=>OrganizationId!=Guid.Empty&&ProjectId!=Guid.Empty&&EnvironmentId!=Guid.Empty&&ContentId!=Guid.Empty&&ReleaseId!=Guid.Empty;
}
public sealed record PdfProvisionRequest(PdfKeyContext Context,string DevicePublicKeyPem);
