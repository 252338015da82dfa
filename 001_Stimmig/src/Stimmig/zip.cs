using System;
using System.Collections.Generic;
using System.Linq;
using TypedArrays;

namespace Stimmig;

/// <summary>
/// header is the offset where the entry's local record begins. method is the compression method as
/// stored, and 0 means the bytes are kept as they are.
/// </summary>
sealed record zip_entry(string name, int method, int crc, int packed_size, int size, int header);

/// <summary>
/// One file to put in an archive: the name to store it under and its bytes.
/// </summary>
sealed record zip_part(string name, Uint8Array bytes);

/// <summary>
/// Packing and opening zip files by hand. Files are stored rather than squeezed.
/// </summary>
static class zip
{
    /// <summary>
    /// These are the signatures of the local record, the central record and the end record. They
    /// are read and written little-endian like every other field.
    /// </summary>
    const int local_mark = 0x04034b50;
    const int central_mark = 0x02014b50;
    const int end_mark = 0x06054b50;
    /// <summary>
    /// DOS date is (year − 1980) &lt;&lt; 9 | month &lt;&lt; 5 | day, so 0 | 1 &lt;&lt; 5 | 1 = 33.
    /// </summary>
    const int first_day = 33; // 1 January 1980
    /// <summary>
    /// General-purpose flag bit 11 marks the names as UTF-8.
    /// </summary>
    const int utf8 = 0x800;

    /// <summary>
    /// Built once and shared by every crc32 call.
    /// </summary>
    static readonly List<int> table = crc_table();

    /// <summary>
    /// Little-endian. four gives a negative int for any value of 2^31 or more, and the readers
    /// below refuse those.
    /// </summary>
    static int two(Uint8Array bytes, int at) => bytes[at] | (bytes[at + 1] << 8);

    static int four(Uint8Array bytes, int at)
        => bytes[at] | (bytes[at + 1] << 8) | (bytes[at + 2] << 16) | (bytes[at + 3] << 24);

    /// <summary>
    /// The entries a zip holds, or null when the bytes are not a real archive.
    /// The record that ends the file is found by searching back from the end,
    /// since it may be followed by a comment.
    /// </summary>
    public static List<zip_entry>? entries(Uint8Array bytes)
    {
        int total = bytes.length;
        int end = -1;
        // The end record is at least 22 bytes and its comment at most 65535, so only that tail is
        // searched. Input shorter than 22 bytes finds nothing and gives null.
        for (int at = total - 22; at >= 0 && at >= total - 22 - 65535; at--)
            if (four(bytes, at) == end_mark) { end = at; break; }
        if (end < 0) return null;
        // The end record holds the total entries at +10, the directory length at +12 and the
        // directory offset at +16.
        int count = two(bytes, end + 10);
        int length = four(bytes, end + 12);
        int offset = four(bytes, end + 16);
        // The central directory must end before the end record starts.
        if (count == 0xffff || length < 0 || offset < 0 || offset + length > end)
            return null; // zip64 and split archives are not needed here
        var found = new List<zip_entry>();
        int record_at = offset;
        for (int i = 0; i < count; i++)
        {
            // 46 bytes is the fixed part of a central record, and each record must fit before the
            // end record.
            if (record_at + 46 > end || four(bytes, record_at) != central_mark) return null;
            int name_length = two(bytes, record_at + 28);
            int packed = four(bytes, record_at + 20);
            int size = four(bytes, record_at + 24);
            int header = four(bytes, record_at + 42);
            if (packed < 0 || size < 0 || header < 0 || record_at + 46 + name_length > end)
                return null;
            // The name is decoded as UTF-8 whatever the flag bit says.
            string name = new TextDecoder().decode(bytes.subarray(record_at + 46, record_at + 46 + name_length));
            found.Add(new zip_entry(
                name,
                method: two(bytes, record_at + 10),
                crc: four(bytes, record_at + 16),
                packed_size: packed,
                size: size,
                header: header));
            // Step past the name, the extra field (length at +30) and the comment (length at +32).
            record_at += 46 + name_length + two(bytes, record_at + 30) + two(bytes, record_at + 32);
        }
        return found;
    }

    /// <summary>
    /// The bytes one entry holds, null when its record is missing or runs past the end.
    /// </summary>
    public static Uint8Array? packed(Uint8Array bytes, zip_entry entry)
    {
        int at = entry.header;
        // The local record's own name and extra lengths are read, since its extra field need not
        // match the central one.
        if (at + 30 > bytes.length || four(bytes, at) != local_mark) return null;
        int start = at + 30 + two(bytes, at + 26) + two(bytes, at + 28);
        // The bytes come back as stored, so an entry with a nonzero method is still compressed.
        return start + entry.packed_size <= bytes.length
            ? bytes.subarray(start, start + entry.packed_size)
            : null;
    }

    /// <summary>
    /// An archive holding the given files side by side, none of them squeezed.
    /// </summary>
    public static Uint8Array stored(List<zip_part> files)
    {
        var names = files.Select(@file => new TextEncoder().encode(@file.name)).ToList();
        // 22 bytes go to the end record, then each file takes a 30-byte local and a 46-byte
        // central record, each with the name. A 5-byte name and 100 bytes of data take 76 + 10 +
        // 100 = 186.
        int size = 22;
        for (int i = 0; i < files.Count; i++) size += 76 + 2 * names[i].length + files[i].bytes.length;
        var made = new Uint8Array(size);
        void put_two(int place, int value) { made[place] = value & 0xff; made[place + 1] = (value >> 8) & 0xff; }
        // >>> stops a negative value, as many checksums are, from carrying its sign into the high
        // half.
        void put_four(int place, int value) { put_two(place, value & 0xffff); put_two(place + 2, (value >>> 16) & 0xffff); }
        var offsets = new List<int>();
        var checks = new List<int>();
        int at = 0;
        for (int i = 0; i < files.Count; i++)
        {
            var bytes = files[i].bytes;
            var name = names[i];
            offsets.Add(at);
            // The checksum is kept so the central record can repeat it.
            checks.Add(crc32(bytes));
            put_four(at, local_mark);   // local record: signature, version, flags, method, time, date
            // Version needed is 20. Method (+8), time (+10) and extra length (+28) stay zero,
            // meaning stored, midnight and no extra field.
            put_two(at + 4, 20);
            put_two(at + 6, utf8);
            put_two(at + 12, first_day);
            put_four(at + 14, checks[i]);
            // Packed and full sizes are equal because nothing is squeezed.
            put_four(at + 18, bytes.length);
            put_four(at + 22, bytes.length);
            put_two(at + 26, name.length);
            made.set(name, at + 30);
            made.set(bytes, at + 30 + name.length);
            at += 30 + name.length + bytes.length;
        }
        int start = at;
        for (int i = 0; i < files.Count; i++)
        {
            var name = names[i];
            put_four(at, central_mark); // central record: the same, plus where each one sits
            put_two(at + 4, 20);
            // Version made by and version needed are both 20. Method, comment length and
            // attributes stay zero.
            put_two(at + 6, 20);
            put_two(at + 8, utf8);
            put_two(at + 14, first_day);
            put_four(at + 16, checks[i]);
            put_four(at + 20, files[i].bytes.length);
            put_four(at + 24, files[i].bytes.length);
            put_two(at + 28, name.length);
            // Where this file's local record starts, so a reader can find its bytes.
            put_four(at + 42, offsets[i]);
            made.set(name, at + 46);
            at += 46 + name.length;
        }
        put_four(at, end_mark);
        // Entries on this disk and entries in all, both 16-bit fields.
        put_two(at + 8, files.Count);
        put_two(at + 10, files.Count);
        // The directory's length and its offset from the start of the archive.
        put_four(at + 12, at - start);
        put_four(at + 16, start);
        return made;
    }

    /// <summary>
    /// Reflected CRC-32 table over 0xEDB88320. The unsigned shifts keep the sign bit from spreading
    /// into the high bits.
    /// </summary>
    static List<int> crc_table()
    {
        var made = new List<int>();
        for (int n = 0; n < 256; n++)
        {
            int crc = n;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? unchecked((int)0xedb88320) ^ ((int)((uint)crc >> 1)) : (int)((uint)crc >> 1);
            made.Add(crc);
        }
        return made;
    }

    /// <summary>
    /// The zip's own checksum, taken over all of a file's packed bytes.
    /// </summary>
    public static int crc32(Uint8Array bytes)
    {
        // Starts with all bits set and ends inverted, so empty input gives ~(-1) = 0.
        int value = -1;
        for (int i = 0; i < bytes.length; i++)
            value = table[(value ^ bytes[i]) & 0xff] ^ ((int)((uint)value >> 8));
        return ~value;
    }

    /// <summary>
    /// The bytes a base64 text holds; null when it is not that at all.
    /// Padding and line breaks are accepted.
    /// </summary>
    public static Uint8Array? from_base64(string text)
    {
        // One slot per character is enough, since each character yields at most one digit.
        var digits = new Uint8Array(text.Length);
        int held = 0;
        for (int i = 0; i < text.Length; i++)
        {
            int letter = text[i];
            // A–Z give 0–25, a–z give 26–51 and 0–9 give 52–61.
            int digit = letter switch
                {
                    >= 65 and <= 90 => letter - 65,
                    >= 97 and <= 122 => letter - 97 + 26,
                    >= 48 and <= 57 => letter - 48 + 52,
                    (int)'+' => 62,
                    (int)'/' => 63,
                    _ => -1,
                };
            // Everything from the first '=' onward is ignored.
            if (letter == '=') break;
            // Any other character, line breaks included, is skipped rather than refused.
            if (digit >= 0) digits[held++] = digit;
        }
        // A lone last digit holds only 6 bits, less than a byte, so the text cannot be base64.
        if (held % 4 == 1) return null;
        // Four digits make three bytes, and a tail of 2 or 3 digits makes 1 or 2. Ten digits give
        // 2 × 3 + 1 = 7 bytes.
        var made = new Uint8Array(held / 4 * 3 + (held % 4 == 0 ? 0 : held % 4 - 1));
        int written = 0;
        for (int i = 0; i < held; i += 4)
        {
            // Only the last group can be short, and after the check above it has at least two
            // digits.
            int left = held - i;
            int group = (digits[i] << 18) | (digits[i + 1] << 12)
                | (left > 2 ? digits[i + 2] << 6 : 0)
                | (left > 3 ? digits[i + 3] : 0);
            made[written++] = (group >> 16) & 0xff;
            if (left > 2) made[written++] = (group >> 8) & 0xff;
            if (left > 3) made[written++] = group & 0xff;
        }
        return made;
    }
}
