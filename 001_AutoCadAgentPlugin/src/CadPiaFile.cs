/*
 * Reads and rewrites files whose body is a zlib stream that follows a binary prefix. ReadRaw finds
 * the stream after a marker and inflates it. WriteRaw deflates new content, patches the checksum
 * and length fields at the end of the prefix, and rewrites the file with that prefix kept.
 * ReadText and WriteText convert through code page 936, and ReplaceCompressedLineValue edits
 * key=value lines in the inflated text. Writing always rereads the current file, so it must
 * already hold a valid stream.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace AutoCadAgentPlugin;

internal static class CadPiaFile
{
    private static readonly Encoding TextEncoding = Encoding.GetEncoding(936);
    private static readonly byte[] MarkerBytes = Encoding.ASCII.GetBytes("pmzlibcodec");

    public static string ReadText(string path)
    {
        return TextEncoding.GetString(ReadRaw(path));
    }

    public static void WriteText(string path, string text)
    {
        // Line endings become LF before encoding, so the written body never holds CR.
        WriteRaw(path, TextEncoding.GetBytes(NormalizeLineEndings(text)));
    }

    public static bool ReplaceCompressedLineValue(string path, string key, string value)
    {
        var raw = ReadRaw(path);
        var ok = ReplaceLineValue(raw, key, value, out var updated);
        if (ok)
        {
            // The file is rewritten only when at least one line matched.
            WriteRaw(path, updated);
        }

        return ok;
    }

    public static byte[] ReadRaw(string path)
    {
        var bytes = File.ReadAllBytes(path);
        var pos = FindZlibStart(bytes);
        if (pos < 0 || bytes.Length - pos < 6)
        {
            throw new InvalidDataException("不是有效的 PIA 压缩文件");
        }

        // The slice assumes the stream runs to end of file. With 100 bytes and the header at 40,
        // deflate data starts at 42 and is 54 bytes long, and the 4-byte trailer is skipped
        // unchecked.
        using var input = new MemoryStream(bytes, pos + 2, bytes.Length - pos - 6);
        using var deflate = new DeflateStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        deflate.CopyTo(output);
        return output.ToArray();
    }

    public static void WriteRaw(string path, byte[] raw)
    {
        var bytes = File.ReadAllBytes(path);
        var pos = FindZlibStart(bytes);
        if (pos < 0)
        {
            throw new InvalidDataException("不是有效的 PIA 压缩文件");
        }

        // The prefix is taken before File.Create below truncates the file, which is why the file
        // is read first.
        var prefix = bytes.Take(pos).ToArray();
        var adler = Adler32(raw);
        var deflated = DeflateRaw(raw);
        var zlibLength = 2 + deflated.Length + 4;
        UpdatePiaPrefix(prefix, raw.Length, zlibLength, adler, Path.GetExtension(path));

        using var stream = File.Create(path);
        stream.Write(prefix, 0, prefix.Length);
        // 0x78 0xDA is a zlib header for maximum compression. The Adler-32 of the uncompressed
        // bytes follows the deflate data, big-endian as zlib requires.
        stream.WriteByte(0x78);
        stream.WriteByte(0xDA);
        stream.Write(deflated, 0, deflated.Length);
        WriteUInt32BigEndian(stream, adler);
    }

    private static int FindZlibStart(byte[] bytes)
    {
        var keyPos = IndexOf(bytes, MarkerBytes);
        // With the marker found, only the 64 bytes after it are scanned; without it the whole file
        // is. Stopping one short of the end keeps bytes[i + 1] in range.
        var searchStart = keyPos >= 0 ? keyPos + MarkerBytes.Length : 0;
        var searchEnd = keyPos >= 0 ? Math.Min(bytes.Length - 1, searchStart + 64) : bytes.Length - 1;
        for (var i = searchStart; i < searchEnd; i++)
        {
            if (bytes[i] != 0x78)
            {
                continue;
            }

            var flg = bytes[i + 1];
            // A zlib header has CMF*256+FLG divisible by 31 and method 8 (deflate). For 0x78 0xDA,
            // 30938 = 31 × 998.
            if ((((bytes[i] << 8) + flg) % 31) == 0 && (bytes[i] & 0x0F) == 8)
            {
                return i;
            }
        }

        return -1;
    }

    private static int IndexOf(byte[] bytes, byte[] pattern)
    {
        for (var i = 0; i <= bytes.Length - pattern.Length; i++)
        {
            var found = true;
            for (var j = 0; j < pattern.Length; j++)
            {
                if (bytes[i + j] != pattern[j])
                {
                    found = false;
                    break;
                }
            }

            if (found)
            {
                return i;
            }
        }

        return -1;
    }

    private static bool ReplaceLineValue(byte[] raw, string key, string value, out byte[] updated)
    {
        var keyBytes = TextEncoding.GetBytes(key + "=");
        // The value is written after an opening double quote, and it replaces everything that
        // followed the key on the line.
        var valueBytes = TextEncoding.GetBytes("\"" + (value ?? string.Empty));
        using var output = new MemoryStream(raw.Length + Math.Max(0, valueBytes.Length));
        var replaced = false;
        var pos = 0;
        // Every line whose key matches is rewritten, not just the first.
        while (pos < raw.Length)
        {
            var lineStart = pos;
            while (pos < raw.Length && raw[pos] != 0x0A)
            {
                pos++;
            }

            var lineEnd = pos < raw.Length ? pos + 1 : pos;
            var contentEnd = pos;
            // A CR before the LF is kept out of the content but written back with the line ending.
            if (contentEnd > lineStart && raw[contentEnd - 1] == 0x0D)
            {
                contentEnd--;
            }

            var keyStart = lineStart;
            while (keyStart < contentEnd && (raw[keyStart] == 0x20 || raw[keyStart] == 0x09))
            {
                keyStart++;
            }

            var matches = contentEnd - keyStart >= keyBytes.Length;
            for (var i = 0; matches && i < keyBytes.Length; i++)
            {
                var current = raw[keyStart + i];
                var expected = keyBytes[i];
                // Only ASCII A–Z is folded to lower case, so other bytes must match exactly.
                if (current >= 0x41 && current <= 0x5A)
                {
                    current += 0x20;
                }

                if (expected >= 0x41 && expected <= 0x5A)
                {
                    expected += 0x20;
                }

                matches = current == expected;
            }

            if (matches)
            {
                // Example: '  Size=old\r\n' with key 'size' and value 'A4' becomes '
                // Size="A4\r\n', keeping the indent, the key's spelling and the line ending.
                output.Write(raw, lineStart, keyStart + keyBytes.Length - lineStart);
                output.Write(valueBytes, 0, valueBytes.Length);
                output.Write(raw, contentEnd, lineEnd - contentEnd);
                replaced = true;
            }
            else
            {
                output.Write(raw, lineStart, lineEnd - lineStart);
            }

            pos = lineEnd;
        }

        // When nothing matched, the input array is handed back as is.
        updated = replaced ? output.ToArray() : raw;
        return replaced;
    }

    private static byte[] DeflateRaw(byte[] raw)
    {
        using var output = new MemoryStream();
        // Disposing the DeflateStream flushes the final block before ToArray reads the output.
        using (var deflate = new DeflateStream(output, CompressionLevel.Optimal, true))
        {
            deflate.Write(raw, 0, raw.Length);
        }

        return output.ToArray();
    }

    private static string NormalizeLineEndings(string text)
    {
        return (text ?? string.Empty).Replace("\r\n", "\n").Replace("\r", "\n");
    }

    private static void UpdatePiaPrefix(byte[] prefix, int rawLength, int zlibLength, uint adler, string extension)
    {
        if (prefix.Length < 12)
        {
            return;
        }

        // The last 12 prefix bytes hold, little-endian, the Adler-32, the uncompressed length and
        // a length that depends on the extension. Shorter prefixes are left as they were.
        WriteUInt32LittleEndian(prefix, prefix.Length - 12, adler);
        WriteUInt32LittleEndian(prefix, prefix.Length - 8, (uint)rawLength);
        // Example: 1000 uncompressed bytes deflating to 300 give 1018 for .pc3 and 306 (2 + 300 +
        // 4) otherwise.
        var tail = string.Equals(extension, ".pc3", StringComparison.OrdinalIgnoreCase)
            ? rawLength + 18
            : zlibLength;
        WriteUInt32LittleEndian(prefix, prefix.Length - 4, (uint)tail);
    }

    private static uint Adler32(System.Collections.Generic.IEnumerable<byte> data)
    {
        // Adler-32 with modulus 65521. The single byte 1 gives a = 2, b = 2 and so 0x00020002, and
        // empty input gives 1.
        uint a = 1;
        uint b = 0;
        foreach (var value in data)
        {
            a = (a + value) % 65521;
            b = (b + a) % 65521;
        }

        return (b << 16) | a;
    }

    private static void WriteUInt32LittleEndian(byte[] bytes, int offset, uint value)
    {
        bytes[offset] = (byte)(value & 0xFF);
        bytes[offset + 1] = (byte)((value >> 8) & 0xFF);
        bytes[offset + 2] = (byte)((value >> 16) & 0xFF);
        bytes[offset + 3] = (byte)((value >> 24) & 0xFF);
    }

    private static void WriteUInt32BigEndian(Stream stream, uint value)
    {
        stream.WriteByte((byte)((value >> 24) & 0xFF));
        stream.WriteByte((byte)((value >> 16) & 0xFF));
        stream.WriteByte((byte)((value >> 8) & 0xFF));
        stream.WriteByte((byte)(value & 0xFF));
    }
}
