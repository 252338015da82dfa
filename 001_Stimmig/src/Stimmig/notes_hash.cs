/*
 * Computes a SHA-256 digest of a text and returns it as 64 lower-case hex digits. The text is
 * turned into UTF-8 bytes by bytes_of, padded, and given its bit length, then cut into 64-byte
 * chunks. Each chunk is expanded into 64 words and mixed into an eight-word state that starts from
 * the start table, using the round table one word per step. Both tables are stored as flat hex and
 * read into words on every call. Bytes and words are held in ints, so the code relies on int
 * addition wrapping past 32 bits and uses >>> where zero fill is needed.
 */
using System.Collections.Generic;
using System.Linq;

namespace Stimmig
{
    /**
     * SHA-256, programmed here by hand, giving the digest as lower-case hex.
     */
    static class notes_hash
    {
        const string start = "6a09e667bb67ae853c6ef372a54ff53a510e527f9b05688c1f83d9ab5be0cd19";

        const string rounds =
            "428a2f9871374491b5c0fbcfe9b5dba53956c25b59f111f1923f82a4ab1c5ed5d" +
            "807aa9812835b01243185be550c7dc372be5d7480deb1fe9bdc06a7c19bf174" +
            "e49b69c1efbe47860fc19dc6240ca1cc2de92c6f4a7484aa5cb0a9dc76f988da" +
            "983e5152a831c66db00327c8bf597fc7c6e00bf3d5a7914706ca63511429296" +
            "727b70a852e1b21384d2c6dfc53380d13650a7354766a0abb81c2c92e92722c8" +
            "5a2bfe8a1a81a664bc24b8b70c76c51a3d192e819d6990624f40e3585106aa07" +
            "019a4c1161e376c082748774c34b0bcb5391c0cb34ed8aa4a5b9cca4f682e6ff3" +
            "748f82ee78a5636f84c878148cc7020890befffaa4506cebbef9a3f7c67178f2";

        // Hex digits written out flat, read here eight digits at a time into one 32-bit word each.
        static List<int> words(string digits)
        {
            List<int> words = new List<int> { };
            // Reads eight hex digits per word, most significant first, expecting 0-9 and
            // lower-case a-f; for example, 0000001f gives 31, and words above 7fffffff become
            // negative ints with the same bits.
            for (int start = 0; start < digits.Length; start += 8)
            {
                int word = 0;
                for (int index = start; index < start + 8; index++)
                {
                    int digit = digits[index];
                    word = ((word << 4) | (digit <= '9' ? digit - '0' : digit - 'a' + 10));
                }
                words.Add(word);
            }
            return words;
        }

        // What a text is turned into before anything is summed over it: its characters as code points, spelled out in UTF-8.
        // An unpaired surrogate becomes U+FFFD.
        public static List<int> bytes_of(string text)
        {
            List<int> bytes = new List<int> { };
            for (int index = 0; index < text.Length; index++)
            {
                int found = text[index];
                // A high surrogate followed by a low one is joined into one code point; for
                // example, D83D DE00 gives 0x10000 + 0x3D * 0x400 + 0x200 = 0x1F600, which then
                // takes four bytes.
                if (found >= 0xd800 && found < 0xdc00 && index + 1 < text.Length && text[index + 1] >= 0xdc00 && text[index + 1] <= 0xdfff)
                {
                    index++;
                    found = 0x10000 + (found - 0xd800) * 0x400 + (text[index] - 0xdc00);
                }
                else if (found >= 0xd800 && found <= 0xdfff)
                {
                    found = 0xfffd;
                }
                // Uses one to four bytes by range; for example, é (0xE9) is below 0x800 and
                // becomes 0xC3 0xA9.
                if (found < 0x80) bytes.Add(found);
                else if (found < 0x800) { bytes.Add(0xc0 | found >> 6); bytes.Add(0x80 | found & 0x3f); }
                else if (found < 0x10000) { bytes.Add(0xe0 | found >> 12); bytes.Add(0x80 | (found >> 6 & 0x3f)); bytes.Add(0x80 | found & 0x3f); }
                else { bytes.Add(0xf0 | found >> 18); bytes.Add(0x80 | (found >> 12 & 0x3f)); bytes.Add(0x80 | (found >> 6 & 0x3f)); bytes.Add(0x80 | found & 0x3f); }
            }
            return bytes;
        }

        // A right rotation of a 32-bit word.
        static int turned(int word, int by) { return (word >>> by) | (word << (32 - by)); }

        // The whole of SHA-256: the chaining starts from eight fixed numbers, each sixty-four-byte chunk is run between them,
        // and the eight numbers that come out are the answer.
        public static string of(string text)
        {
            List<int> bytes = bytes_of(text);
            int length = bytes.Count;
            bytes.Add(0x80);
            while (bytes.Count % 64 != 56) bytes.Add(0);
            // The length was counted before padding, and its bit count is written as a 64-bit
            // big-endian number: length >>> 29 gives the upper 32 bits and length << 3 the lower
            // 32, so a 3-byte text ends in seven zero bytes and 0x18.
            for (int shift = 24; shift >= 0; shift -= 8) bytes.Add(((length >>> 29) >> shift) & 0xff);
            for (int shift = 24; shift >= 0; shift -= 8) bytes.Add(((length << 3) >> shift) & 0xff);
            List<int> round = words(rounds);
            List<int> state = words(start);
            int[] sent = new int[64];
            for (int base_ = 0; base_ < bytes.Count; base_ += 64)
            {
                for (int word = 0; word < 16; word++)
                    sent[word] = (bytes[base_ + word * 4] << 24) | (bytes[base_ + word * 4 + 1] << 16) | (bytes[base_ + word * 4 + 2] << 8) | bytes[base_ + word * 4 + 3];
                for (int word = 16; word < 64; word++)
                {
                    int first = sent[word - 15], second = sent[word - 2];
                    sent[word] = sent[word - 16] + (turned(first, 7) ^ turned(first, 18) ^ (first >>> 3)) + sent[word - 7] + (turned(second, 17) ^ turned(second, 19) ^ (second >>> 10));
                }
                int one = state[0], two = state[1], three = state[2], four = state[3], five = state[4], six = state[5], seven = state[6], eight = state[7];
                for (int step = 0; step < 64; step++)
                {
                    // picked and chosen are the two temporaries of one round; the eight working
                    // words then shift down one place, with picked added into the fifth and picked
                    // plus chosen becoming the first.
                    int picked = eight + (turned(five, 6) ^ turned(five, 11) ^ turned(five, 25)) + ((five & six) ^ (~five & seven)) + round[step] + sent[step];
                    int chosen = (turned(one, 2) ^ turned(one, 13) ^ turned(one, 22)) + ((one & two) ^ (one & three) ^ (two & three));
                    eight = seven; seven = six; six = five; five = four + picked;
                    four = three; three = two; two = one; one = picked + chosen;
                }
                // Each chunk's result is added into the state rather than replacing it, which
                // chains one chunk to the next.
                state[0] += one; state[1] += two; state[2] += three; state[3] += four; state[4] += five; state[5] += six; state[6] += seven; state[7] += eight;
            }
            string hex = "";
            // Each state word gives eight hex digits, highest nibble first, so the digest is
            // always 64 characters long.
            foreach (int word in state) for (int shift = 28; shift >= 0; shift -= 4) hex += "0123456789abcdef"[(word >>> shift) & 15];
            return hex;
        }
    }
}
