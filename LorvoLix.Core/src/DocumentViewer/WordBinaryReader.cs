/*
 * Pulls the main story text out of a .doc file and returns it as a FlowText. Read checks the
 * signature and lets CompoundFile parse the whole container up front. It then fetches the
 * WordDocument stream and the table stream that a flag bit selects, and checks the FIB fields.
 * MainText joins the pieces, and Flow turns Word's control characters into blocks and line breaks.
 * Recognized problems become DocumentImportException; malformed structures surface as
 * InvalidDataException or as the ArgumentOutOfRangeException that span slicing and
 * BinaryPrimitives throw.
 */
using System.Buffers.Binary;
using System.Text;
using LorvoLix.Core.Documents;

namespace LorvoLix.Core.DocumentViewer;

// Reads the text of a legacy binary Word (.doc) file without Word and without
// running a single macro. A .doc is a compound file whose directory tree names
// two streams we care about: "WordDocument" (the main story) and "0Table"/"1Table"
// (the piece table that says which UTF-16 or CP1252 bytes in WordDocument
// constitute that story). Walk the FAT chain for each stream, find the CLX at the
// offset and length the FIB gives, take the Pcd entries in order, and you have the
// visible text; field codes are stripped on the way.
public static class WordBinaryReader
{
    static readonly byte[] Signature = { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };

    public static FlowText Read(byte[] file, string name)
    {
        if (!file.AsSpan().StartsWith(Signature))
            throw DocumentImportException.Unreadable(name);

        // The constructor parses the header, DIFAT, FAT, directory and mini stream at once, so a
        // damaged container throws here, before any stream is looked up.
        var cfb = new CompoundFile(file);
        var word = cfb.Stream("WordDocument") ?? throw DocumentImportException.Unreadable(name);
        // The FIB fields read below end at 0x01A6 + 4 = 426 bytes, so a shorter stream is rejected
        // instead of being read out of range.
        if (word.Length < 426 || BinaryPrimitives.ReadUInt16LittleEndian(word) != 0xA5EC)
            throw DocumentImportException.Unreadable(name);

        var flags = BinaryPrimitives.ReadUInt16LittleEndian(word.AsSpan(0x000A));
        // Bit 0x0100 of the flags word makes the file count as Locked, and this is reported before
        // any text is read.
        if ((flags & 0x0100) != 0)
            throw DocumentImportException.Locked(name);

        // Bit 0x0200 picks which table stream holds the CLX; if the chosen one is absent, the
        // document is Unreadable.
        var stream = (flags & 0x0200) != 0 ? "1Table" : "0Table";
        var table = cfb.Stream(stream) ?? throw DocumentImportException.Unreadable(name);
        // MainText cuts every piece at ccpText, so characters stored after that count are left
        // out.
        var ccpText = BinaryPrimitives.ReadInt32LittleEndian(word.AsSpan(0x004C));
        var fcClx = BinaryPrimitives.ReadInt32LittleEndian(word.AsSpan(0x01A2));
        var cbClx = BinaryPrimitives.ReadInt32LittleEndian(word.AsSpan(0x01A6));
        // This keeps the AsSpan below in range; a CLX of zero bytes also counts as unreadable.
        if (fcClx < 0 || cbClx <= 0 || fcClx + cbClx > table.Length)
            throw DocumentImportException.Unreadable(name);

        var clx = table.AsSpan(fcClx, cbClx);
        return Flow(MainText(word, clx, ccpText));
    }

    static string MainText(byte[] word, ReadOnlySpan<byte> clx, int ccpText)
    {
        // A block of Prc records may precede the Pcd run(s); the Pcd begins at
        // the first byte that isn't 0x01.
        int i = 0;
        while (i < clx.Length && clx[i] == 0x01)
        {
            // Each Prc is a 0x01 byte, an Int16 size and that many bytes, 3 + size in all; a
            // negative size is clamped to zero so the loop still advances and cannot stall.
            var size = BinaryPrimitives.ReadInt16LittleEndian(clx[(i + 1)..]);
            i += 3 + Math.Max(0, (int)size);
        }
        if (i >= clx.Length || clx[i] != 0x02)
            throw new InvalidDataException("no piece table");

        var lcb = BinaryPrimitives.ReadInt32LittleEndian(clx[(i + 1)..]);
        // lcb is capped at what remains of the CLX after the 0x02 byte and the Int32 length, so an
        // oversized value cannot slice past the end.
        var pieceTable = clx.Slice(i + 5, Math.Min(lcb, clx.Length - i - 5));
        // n pieces need n + 1 CPs of 4 bytes and n Pcds of 8 bytes, 12n + 4 in all; for example,
        // 28 bytes give (28 - 4) / 12 = 2 pieces.
        var n = (pieceTable.Length - 4) / 12;
        var builder = new StringBuilder();
        var windows1252 = Windows1252();

        for (int p = 0; p < n; p++)
        {
            var cpStart = BinaryPrimitives.ReadInt32LittleEndian(pieceTable[(p * 4)..]);
            var cpEnd = Math.Min(
                BinaryPrimitives.ReadInt32LittleEndian(pieceTable[((p + 1) * 4)..]),
                ccpText);
            // A piece that starts at or beyond ccpText, or that is empty or reversed, ends up with
            // cpEnd <= cpStart and is skipped.
            if (cpEnd <= cpStart)
                continue;

            // The Pcds follow the n + 1 CPs, so piece p's Pcd starts at (n + 1) * 4 + p * 8, and
            // its bytes 2 to 5 hold the encoded offset.
            var pcd = pieceTable.Slice((n + 1) * 4 + (p * 8), 8);
            var encodedOffset = BinaryPrimitives.ReadUInt32LittleEndian(pcd[2..]);
            var compressed = (encodedOffset & 0x40000000) != 0;
            var characters = cpEnd - cpStart;
            if (compressed)
            {
                // For 8-bit pieces the offset is stored doubled: 0x40000800 masks to 2048 and
                // halves to byte 1024, with one byte per character.
                var offset = (int)((encodedOffset & 0x3FFFFFFF) / 2);
                // A piece whose bytes would run past the WordDocument stream is dropped, and the
                // document is not failed.
                if (offset >= 0 && offset + characters <= word.Length)
                    builder.Append(windows1252.GetString(word, offset, characters));
            }
            else
            {
                var offset = (int)encodedOffset;
                // UTF-16 pieces take two bytes per character, so 10 characters read 20 bytes from
                // the offset.
                if (offset >= 0 && offset + characters * 2 <= word.Length)
                    builder.Append(Encoding.Unicode.GetString(word, offset, characters * 2));
            }
        }
        return builder.ToString();
    }

    static FlowText Flow(string text)
    {
        var flow = new FlowTextBuilder();
        // There is one entry per open field: false while in its hidden instruction part, true once
        // its separator begins the shown result. The stack lets nested fields close in order.
        var fieldState = new Stack<bool>();
        var line = new StringBuilder();
        // The pending line is flushed before every block end or line break and once at the end, so
        // text always lands in the block it belongs to.
        void Flush() { flow.Append(line.ToString()); line.Clear(); }

        foreach (var character in text)
        {
            if (character == '\x0013') { fieldState.Push(false); continue; }
            // For example, "\x13 HYPERLINK x \x14click\x15" yields only "click". A separator or
            // end mark with no open field falls through, matches no case, and is dropped by the
            // final filter.
            if (character == '\x0014' && fieldState.Count > 0) { fieldState.Pop(); fieldState.Push(true); continue; }
            if (character == '\x0015' && fieldState.Count > 0) { fieldState.Pop(); continue; }
            if (fieldState.Count > 0 && !fieldState.Peek()) continue;

            switch (character)
            {
                case '\x0001': case '\x0002': case '\x0003': case '\x0004':
                case '\x0005': case '\x0008': case '\x001F':
                    continue;
                case '\x0007': case '\x000C': case '\r': case '\x000E':
                    Flush();
                    flow.EndBlock();
                    continue;
                case '\x000B':
                    Flush();
                    flow.LineBreak();
                    continue;
                case '\t': line.Append(' '); continue;
                case '\x001E': line.Append('-'); continue;  // non-breaking hyphen
                case '\x0006': case '\n': continue;
            }
            // Any other character below a space is dropped, so unlisted control codes never reach
            // the text.
            if (character >= ' ' || character == '\x00A0') line.Append(character);
        }
        Flush();
        return flow.Build();
    }

    static Encoding Windows1252()
    {
        try
        {
            // The code-pages provider is registered on each call; if code page 1252 is still
            // unavailable, Latin-1 is used, which differs from Windows-1252 only in 0x80 to 0x9F.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(1252);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException) { return Encoding.Latin1; }
    }

    /// <summary>
    /// Keeps the FAT, the mini FAT, the mini stream and a flat list of directory entries, so Stream
    /// can find any stream by name and walk its chain.
    /// </summary>
    sealed class CompoundFile
    {
        readonly byte[] _file;
        readonly int _sectorSize;
        readonly int _miniSectorSize;
        readonly uint _miniCutoff;
        readonly uint[] _fat;
        readonly uint[] _miniFat;
        readonly byte[] _miniStream;
        readonly List<(string Name, int Kind, uint Start, long Size)> _entries = [];

        public CompoundFile(byte[] file)
        {
            _file = file;
            // The header stores sizes as powers of two: a shift of 9 gives 512-byte sectors and 12
            // gives 4096.
            _sectorSize = 1 << BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(30));
            _miniSectorSize = 1 << BinaryPrimitives.ReadUInt16LittleEndian(file.AsSpan(32));
            _miniCutoff = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(56));
            if (_sectorSize is not (512 or 4096))
                throw new InvalidDataException("sector size");
            // sectorCount caps the DIFAT walk and the FAT sector count, so looping links cannot
            // run forever.
            var sectorCount = file.Length / _sectorSize;

            // The header holds the first 109 DIFAT entries; further ones sit in a
            // chain of DIFAT sectors whose last entry points to the next sector.
            var difat = new List<uint>();
            for (int i = 0; i < 109; i++)
                difat.Add(BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(76 + i * 4)));
            var next = BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(68));
            // Each DIFAT sector yields sectorSize / 4 - 1 entries, 127 for 512-byte sectors; its
            // last four bytes link to the next one.
            for (int steps = 0; next < 0xFFFFFFFD && steps < sectorCount; steps++)
            {
                var sector = Sector(next);
                for (int i = 0; i < _sectorSize / 4 - 1; i++)
                    difat.Add(BinaryPrimitives.ReadUInt32LittleEndian(sector[(i * 4)..]));
                next = BinaryPrimitives.ReadUInt32LittleEndian(sector[(_sectorSize - 4)..]);
            }

            var fat = new List<uint>();
            // Values from 0xFFFFFFFD up are markers, not sector numbers, and are skipped; each FAT
            // sector adds sectorSize / 4 links.
            foreach (var fatSector in difat.Where(s => s < 0xFFFFFFFD).Take(sectorCount))
            {
                var sector = Sector(fatSector);
                for (int i = 0; i < _sectorSize / 4; i++)
                    fat.Add(BinaryPrimitives.ReadUInt32LittleEndian(sector[(i * 4)..]));
            }
            _fat = [.. fat];

            // A size of long.MaxValue reads the directory until its chain ends; every 128 bytes
            // form one entry.
            var directory = Chain(BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(48)), long.MaxValue);
            for (int offset = 0; offset + 128 <= directory.Length; offset += 128)
            {
                var entry = directory.AsSpan(offset, 128);
                var nameLength = BinaryPrimitives.ReadUInt16LittleEndian(entry[64..]);
                // The stored length counts bytes including a two-byte terminator, so
                // "WordDocument" stores 26 and 24 bytes are decoded.
                var name = nameLength < 2 ? string.Empty : Encoding.Unicode.GetString(entry[..Math.Min(64, nameLength - 2)]);
                _entries.Add((name, entry[66],
                    BinaryPrimitives.ReadUInt32LittleEndian(entry[116..]),
                    (long)BinaryPrimitives.ReadUInt64LittleEndian(entry[120..])));
            }

            var miniFat = Chain(BinaryPrimitives.ReadUInt32LittleEndian(file.AsSpan(60)), long.MaxValue);
            _miniFat = new uint[miniFat.Length / 4];
            for (int i = 0; i < _miniFat.Length; i++)
                _miniFat[i] = BinaryPrimitives.ReadUInt32LittleEndian(miniFat.AsSpan(i * 4));

            // With no kind-5 entry, FirstOrDefault yields a default tuple of kind 0, so the mini
            // stream stays empty and every mini read returns no bytes.
            _miniStream = _entries.FirstOrDefault(e => e.Kind == 5) is { Kind: 5 } root
                ? Chain(root.Start, root.Size)
                : [];
        }

        public byte[]? Stream(string name)
        {
            var entry = _entries.FirstOrDefault(e => e.Kind == 2 && e.Name == name);
            // The first kind-2 entry with a matching name wins; the default tuple means no match.
            if (entry.Kind != 2) return null;
            return entry.Size >= _miniCutoff ? Chain(entry.Start, entry.Size) : MiniChain(entry.Start, entry.Size);
        }

        ReadOnlySpan<byte> Sector(uint index)
        {
            // Index 0 starts right after the header's sector slot: with 512-byte sectors it lies
            // at byte 512, and index 3 at 2048.
            var offset = (index + 1L) * _sectorSize;
            if (offset + _sectorSize > _file.Length)
                throw new InvalidDataException("sector out of range");
            return _file.AsSpan((int)offset, _sectorSize);
        }

        byte[] Chain(uint start, long size)
        {
            var bytes = new List<byte>();
            // FATSECT/ENDOFCHAIN/FREESECT (0xFFFFFFFD..0xFFFFFFFF) end a chain:
            // a valid index is below 0xFFFFFFFD.
            var index = start;
            var maxSteps = _file.Length / _sectorSize;
            // The walk stops at an end marker, after maxSteps, or once size bytes are gathered; a
            // 1000-byte stream on 512-byte sectors reads 1024 bytes, trimmed to 1000.
            for (int steps = 0; index < 0xFFFFFFFD && index < _fat.Length + 1 && steps < maxSteps && bytes.Count < size; steps++)
            {
                bytes.AddRange(Sector(index).ToArray());
                if (index >= _fat.Length) break;
                index = _fat[index];
            }
            return size < bytes.Count ? [.. bytes.GetRange(0, (int)size)] : [.. bytes];
        }

        byte[] MiniChain(uint start, long size)
        {
            var bytes = new List<byte>();
            var index = start;
            var maxSteps = _miniStream.Length / _miniSectorSize;
            for (int steps = 0; index < 0xFFFFFFFD && steps < maxSteps && bytes.Count < size; steps++)
            {
                var offset = (long)index * _miniSectorSize;
                // A link pointing past the mini stream ends the walk with the bytes gathered so
                // far.
                if (offset + _miniSectorSize > _miniStream.Length) break;
                bytes.AddRange(_miniStream.AsSpan((int)offset, _miniSectorSize).ToArray());
                if (index >= _miniFat.Length) break;
                index = _miniFat[index];
            }
            return size < bytes.Count ? [.. bytes.GetRange(0, (int)size)] : [.. bytes];
        }
    }

    const uint EndOfChain = 0xFFFFFFFE;
}
