/*
 * Extracts version-resource string fields from a Windows PE image. Read checks for a PE header,
 * then hands off to ReadResources and turns malformed-data exceptions into an empty list.
 * ReadResources walks the resource directory from type to name to language, looking only at the
 * first type-16 entry, and passes each sized data entry to ReadVersion. ReadVersion uses Block and
 * BlockReader to descend from VS_VERSION_INFO through StringFileInfo into each string table. It
 * builds one record per table and keeps at most 64 distinct records.
 */
using System.Buffers.Binary;
using System.Reflection.PortableExecutable;
using System.Text;

namespace MisaVex.ProtectedContent.Core;

public sealed record WindowsExecutableMetadata(
    string? OriginalFilename,
    string? ProductName,
    string? CompanyName,
    string? FileVersion)
{
    /// <summary>
    /// A missing PE header throws. Out-of-range slices raise ArgumentOutOfRangeException, which is
    /// an ArgumentException, and failed checked casts raise OverflowException; both of those, like
    /// bad structure, end in an empty list.
    /// </summary>
    public static IReadOnlyList<WindowsExecutableMetadata> Read(PEReader image)
    {
        var header = image.PEHeaders.PEHeader
            ?? throw new BadImageFormatException("Missing Windows executable header.");

        try
        {
            return ReadResources(image, header);
        }
        catch (Exception error) when (error is BadImageFormatException or ArgumentException or OverflowException)
        {
            return [];
        }
    }

    private static IReadOnlyList<WindowsExecutableMetadata> ReadResources(PEReader image, PEHeader header)
    {
        var resource = header.ResourceTableDirectory;
        // Returns nothing when the directory is empty or larger than 16 MiB (16,777,216 bytes).
        if (resource.Size <= 0 || resource.Size > 16_777_216) return [];

        // Offsets inside the tree are relative to the start of the resource directory, so the tree
        // is sliced from its RVA.
        var block = image.GetSectionData(resource.RelativeVirtualAddress);
        var tree = block.GetContent(0, resource.Size).AsSpan();
        var results = new List<WindowsExecutableMetadata>();
        var types = Entries(tree, 0);
        for (var index = 0; index < types.Length; index += 8)
        {
            // Each entry is 8 bytes: a dword ID, then a dword offset. Type 16 is the version
            // resource.
            if (UInt32(types, index) != 16) continue;
            var names = Entries(tree, DirectoryOffset(UInt32(types, index + 4)));
            // The 256-byte bound limits each level to 32 entries.
            for (var nameOffset = 0; nameOffset < names.Length && nameOffset < 256; nameOffset += 8)
            {
                var languages = Entries(tree, DirectoryOffset(UInt32(names, nameOffset + 4)));
                for (var languageOffset = 0; languageOffset < languages.Length && languageOffset < 256; languageOffset += 8)
                {
                    // A leaf's offset must have its high bit clear. A value above int.MaxValue
                    // throws OverflowException.
                    var payload = checked((int)UInt32(languages, languageOffset + 4));
                    var rva = checked((int)UInt32(tree, payload));
                    var size = checked((int)UInt32(tree, payload + 4));
                    if (size is < 6 or > 65_535) continue;
                    var data = image.GetSectionData(rva).GetContent(0, size).AsSpan();
                    ReadVersion(data, results);
                    if (results.Count >= 64) return results;
                }
            }
            // Only the first type-16 directory is examined.
            break;
        }
        return results;
    }

    /// <summary>
    /// A directory has a 16-byte header whose named and ID counts sit at 12 and 14. For example, 1
    /// named plus 2 ID entries gives a 24-byte slice starting at offset+16.
    /// </summary>
    private static ReadOnlySpan<byte> Entries(ReadOnlySpan<byte> tree, int offset)
    {
        var named = UInt16(tree, offset + 12);
        var idOnly = UInt16(tree, offset + 14);
        return tree.Slice(offset + 16, (named + idOnly) * 8);
    }

    /// <summary>
    /// The high bit marks a subdirectory, so 0x80000018 gives offset 24. A leaf in this position
    /// throws.
    /// </summary>
    private static int DirectoryOffset(uint entry)
        => (entry & 0x8000_0000U) != 0
            ? (int)(entry & 0x7FFF_FFFFU)
            : throw new BadImageFormatException("Invalid version resource directory.");

    private readonly ref struct VersionBlock(string key, ReadOnlySpan<byte> value, ReadOnlySpan<byte> children, int length)
    {
        public string Key => key;
        public ReadOnlySpan<byte> Value { get; } = value;
        private readonly ReadOnlySpan<byte> children = children;
        public BlockReader Children => new(this.children);
        public int Length => length;
    }

    /// <summary>
    /// GetEnumerator returns a copy of the reader, so it can be used directly in foreach.
    /// </summary>
    private ref struct BlockReader(ReadOnlySpan<byte> data)
    {
        private ReadOnlySpan<byte> remaining = data;
        public BlockReader GetEnumerator() => this;
        public VersionBlock Current { get; private set; }

        public bool MoveNext()
        {
            // Fewer than 8 bytes cannot hold a block header, so trailing padding ends the walk.
            if (remaining.Length < 8) return false;
            Current = Block(remaining);
            // Block rejects lengths under 8, so every step moves forward. The length is rounded up
            // to 4 and clamped, so 50 becomes 52.
            remaining = remaining.Slice(Math.Min(AlignFour(Current.Length), remaining.Length));
            return true;
        }
    }

    /// <summary>
    /// A table with none of the four keys still yields an all-null record. Duplicates are detected
    /// by record value equality.
    /// </summary>
    private static void ReadVersion(ReadOnlySpan<byte> data, List<WindowsExecutableMetadata> results)
    {
        var root = Block(data);
        if (root.Key != "VS_VERSION_INFO") return;
        foreach (var file in root.Children)
        {
            if (file.Key != "StringFileInfo") continue;
            foreach (var table in file.Children)
            {
                string? originalFilename = null;
                string? productName = null;
                string? companyName = null;
                string? fileVersion = null;
                foreach (var item in table.Children)
                {
                    switch (item.Key)
                    {
                        case "OriginalFilename":
                            originalFilename = ReadText(item.Value, 64);
                            break;
                        case "ProductName":
                            productName = ReadText(item.Value, 128);
                            break;
                        case "CompanyName":
                            companyName = ReadText(item.Value, 128);
                            break;
                        case "FileVersion":
                            fileVersion = ReadText(item.Value, 64);
                            break;
                    }
                }
                var result = new WindowsExecutableMetadata(originalFilename, productName, companyName, fileVersion);
                if (!results.Contains(result) && results.Count < 64) results.Add(result);
            }
        }
    }

    private static string? ReadText(ReadOnlySpan<byte> data, int maximum)
    {
        // Decodes UTF-16LE, then drops trailing NULs and surrounding whitespace. The result is
        // null if it is empty, longer than maximum, or contains control characters.
        var value = Encoding.Unicode.GetString(data).TrimEnd('\0').Trim();
        return value.Length is > 0 && value.Length <= maximum && !value.Any(char.IsControl) ? value : null;
    }

    /// <summary>
    /// The layout is length, value length and type words, then a NUL-terminated UTF-16 key, padding
    /// to 4, the value, padding, and the children. For VS_VERSION_INFO (30 key bytes), the NUL is
    /// at 36 and the value starts at 40.
    /// </summary>
    private static VersionBlock Block(ReadOnlySpan<byte> data)
    {
        var length = UInt16(data, 0);
        if (length < 8 || length > data.Length) throw new BadImageFormatException("Invalid version resource block.");
        // Type 1 means the value length counts UTF-16 characters, so it is doubled to get bytes.
        var valueLength = UInt16(data, 2) * (UInt16(data, 4) == 1 ? 2 : 1);
        var offset = 6;
        while (offset + 2 <= length && UInt16(data, offset) != 0) offset += 2;
        if (offset + 2 > length) throw new BadImageFormatException("Invalid version resource key.");
        var key = Encoding.Unicode.GetString(data.Slice(6, offset - 6));
        var value = AlignFour(offset + 2);
        var children = AlignFour(value + valueLength);
        if (valueLength > 0 && value + valueLength > length) throw new BadImageFormatException("Invalid version resource value.");
        // When the padding pushes the children start past the block's length, the children span is
        // empty.
        return new(key, valueLength == 0 ? [] : data.Slice(value, valueLength), data.Slice(Math.Min(children, length), length - Math.Min(children, length)), length);
    }

    private static int AlignFour(int offset) => (offset + 3) & ~3;

    private static int UInt16(ReadOnlySpan<byte> data, int offset)
        => BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(offset));

    private static uint UInt32(ReadOnlySpan<byte> data, int offset)
        => BinaryPrimitives.ReadUInt32LittleEndian(data.Slice(offset));
}
