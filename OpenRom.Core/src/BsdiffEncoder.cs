/*
 * Produces a bsdiff patch that turns oldData into newData. Encode sorts every suffix of the old
 * bytes once with BuildSuffixArray, then walks the new bytes, using Search to find the longest old
 * match at each position and weighing it against how well the current alignment still fits.
 * Whenever it settles on a new alignment it writes one control triple, byte-wise differences and
 * literal bytes into three separate memory streams. Those streams are then compressed with
 * BZip2Compress and placed behind a header whose integers are written by WriteOffT.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using ICSharpCode.SharpZipLib.BZip2;

namespace OpenRom.Core;

/// <summary>
/// Encodes the difference between an original and modified file into the standard Bsdiff format.
/// Uses a suffix array search combined with BZip2 compression.
/// </summary>
public sealed class BsdiffEncoder
{
    public byte[] Encode(byte[] oldData, byte[] newData)
    {
        var oldSize = oldData.Length;
        var newSize = newData.Length;

        var suffixes = BuildSuffixArray(oldData);

        using var controlStream = new MemoryStream();
        using var diffStream = new MemoryStream();
        using var extraStream = new MemoryStream();

        // lastScan and lastPos mark where the next diff region starts in the new and old data, and
        // lastOffset is the old-minus-new shift of the alignment currently in use.
        int lastScan = 0, lastPos = 0, lastOffset = 0;
        int scan = 0, matchLen = 0, matchPos = 0;
        int lenb, lene;

        while (scan < newSize)
        {
            int oldScore = 0;
            // Jumps scan past the match found in the previous round, and scsc restarts counting
            // from that point.
            int scsc = scan += matchLen;

            for (; scan < newSize; scan++)
            {
                (matchLen, matchPos) = Search(suffixes, oldData, newData, scan, 0, oldSize);

                // oldScore counts how many bytes in the span covered by the new match would also
                // match under the previous alignment (lastOffset).
                for (; scsc < scan + matchLen; scsc++)
                {
                    if (scsc + lastOffset < oldSize && oldData[scsc + lastOffset] == newData[scsc])
                        oldScore++;
                }

                // Stop when the match is no better than the old alignment (and not empty), or when
                // it beats it by more than 8 bytes, which makes a switch worth a new control
                // entry.
                if ((matchLen == oldScore && matchLen != 0) || (matchLen > oldScore + 8))
                    break;

                // The window start moves forward one byte, so the byte leaving it is taken back
                // out of oldScore.
                if (scan + lastOffset < oldSize && oldData[scan + lastOffset] == newData[scan])
                    oldScore--;
            }

            // An exact tie with the old alignment continues the outer loop without emitting
            // anything, and the match is skipped over on the next pass.
            if (matchLen != oldScore || scan == newSize)
            {
                // Calculate forward extension
                int s = 0;
                int Sf = 0;
                int lenf = 0;
                // Grows the forward extension from lastScan/lastPos and keeps the length where
                // 2*matches - length peaks. For example, with match, match, miss, match the scores
                // are 1, 2, 1, 2, so lenf stays 2.
                for (int i = 0; (lastScan + i < scan) && (lastPos + i < oldSize);)
                {
                    if (oldData[lastPos + i] == newData[lastScan + i]) s++;
                    i++;
                    if (s * 2 - i > Sf * 2 - lenf)
                    {
                        Sf = s;
                        lenf = i;
                    }
                }

                lenb = 0;
                if (scan < newSize)
                {
                    s = 0;
                    int Sb = 0;
                    // Same scoring run backwards from the new match. It may not pass lastScan or
                    // the start of oldData.
                    for (int i = 1; (scan >= lastScan + i) && (matchPos >= i); i++)
                    {
                        if (oldData[matchPos - i] == newData[scan - i]) s++;
                        if (s * 2 - i > Sb * 2 - lenb)
                        {
                            Sb = s;
                            lenb = i;
                        }
                    }
                }

                // Resolve overlap between forward and backward extension
                if (lastScan + lenf > scan - lenb)
                {
                    // When the two extensions claim some of the same new bytes, this loop picks
                    // the split point that keeps the bytes matching the forward alignment and
                    // gives up those matching the backward one.
                    int overlap = (lastScan + lenf) - (scan - lenb);
                    s = 0;
                    int Ss = 0, lens = 0;
                    for (int i = 0; i < overlap; i++)
                    {
                        if (newData[lastScan + lenf - overlap + i] == oldData[lastPos + lenf - overlap + i]) s++;
                        if (newData[scan - lenb + i] == oldData[matchPos - lenb + i]) s--;
                        if (s > Ss)
                        {
                            Ss = s;
                            lens = i + 1;
                        }
                    }
                    // The forward part keeps lens of the overlap, and the backward part gives up
                    // the same amount, so the two no longer overlap.
                    lenf += lens - overlap;
                    lenb -= lens;
                }

                // Write diff data (newData - oldData)
                for (int i = 0; i < lenf; i++)
                {
                    // The subtraction wraps modulo 256, so applying the patch by adding back the
                    // old byte restores the exact new byte.
                    diffStream.WriteByte((byte)(newData[lastScan + i] - oldData[lastPos + i]));
                }

                // Write extra data (newData extra)
                lene = scan - lenb - (lastScan + lenf);
                // New bytes between the two extensions have no useful match and are stored
                // verbatim. lene is their count.
                extraStream.Write(newData, lastScan + lenf, lene);

                // Write control triplet: x=lenf (diff), y=lene (extra), z=adjustment to oldData offset
                WriteOffT(controlStream, lenf);
                WriteOffT(controlStream, lene);
                // Third value: how far to move in oldData from the end of this diff region to
                // where the backward extension begins.
                WriteOffT(controlStream, (matchPos - lenb) - (lastPos + lenf));

                // The backward extension of this match becomes the start of the next diff region.
                lastScan = scan - lenb;
                lastPos = matchPos - lenb;
                lastOffset = matchPos - scan;
            }
        }

        var ctrlCompressed = BZip2Compress(controlStream);
        var diffCompressed = BZip2Compress(diffStream);
        var extraCompressed = BZip2Compress(extraStream);

        using var ms = new MemoryStream();
        // The header holds the magic, the compressed control and diff lengths, and the new size.
        // The extra block's length follows from what remains.
        ms.Write("BSDIFF40"u8);
        WriteOffT(ms, ctrlCompressed.Length);
        WriteOffT(ms, diffCompressed.Length);
        WriteOffT(ms, newSize);
        ms.Write(ctrlCompressed);
        ms.Write(diffCompressed);
        ms.Write(extraCompressed);

        return ms.ToArray();
    }

    private static byte[] BZip2Compress(MemoryStream source)
    {
        using var buffer = new MemoryStream();

        // Disposing the BZip2 stream finishes the compressed data. IsStreamOwner = false leaves
        // buffer open so it can still be read afterwards.
        using (var bz2 = new BZip2OutputStream(buffer) { IsStreamOwner = false })
        {
            // The source was just written to, so its position sits at the end and must be rewound
            // before copying.
            source.Position = 0;
            source.CopyTo(bz2);
        }

        return buffer.ToArray();
    }

    private static void WriteOffT(Stream target, long val)
    {
        Span<byte> b = stackalloc byte[8];
        // Sign-magnitude encoding: the absolute value in little-endian, with the top bit of byte 7
        // marking negatives, so -5 becomes 05 00 00 00 00 00 00 80.
        BinaryPrimitives.WriteInt64LittleEndian(b, Math.Abs(val));

        // Set sign bit (0x80) in high byte if val is negative
        b[7] &= 0x7F;
        if (val < 0)
            b[7] |= 0x80;

        target.Write(b);
    }

    // --- Suffix Array Construction (Manber-Myers prefix doubling) ---
    internal static int[] BuildSuffixArray(ReadOnlySpan<byte> data)
    {
        int n = data.Length;
        var suffixes = new int[n];
        if (n == 0) return suffixes;

        var rank = new int[n];
        var tmpRank = new int[n];

        for (int i = 0; i < n; i++)
        {
            suffixes[i] = i;
            rank[i] = data[i]; // Base rank is byte value (0..255)
        }

        int step = 1;
        while (true)
        {
            // Compare function using (rank[i], rank[i+step])
            int Compare(int a, int b)
            {
                if (rank[a] != rank[b]) return rank[a].CompareTo(rank[b]);

                // A suffix shorter than step has no second half and ranks -1, so it sorts before
                // any longer suffix with the same prefix.
                int ra = a + step < n ? rank[a + step] : -1;
                int rb = b + step < n ? rank[b + step] : -1;
                return ra.CompareTo(rb);
            }

            Array.Sort(suffixes, Compare);

            // Re-rank suffixes
            tmpRank[suffixes[0]] = 0;
            for (int i = 1; i < n; i++)
            {
                // Neighbours that compare equal on both rank halves share a rank. Otherwise the
                // rank goes up by one, so ranks stay dense from 0.
                tmpRank[suffixes[i]] = tmpRank[suffixes[i - 1]] + (Compare(suffixes[i - 1], suffixes[i]) < 0 ? 1 : 0);
            }

            // Swap ranks
            (rank, tmpRank) = (tmpRank, rank);

            // If all ranks are unique, we are done
            if (rank[suffixes[n - 1]] == n - 1 || step >= n) break;

            // Each round doubles the prefix length the ranks cover: 1, 2, 4, 8 bytes and so on.
            step <<= 1;
        }

        return suffixes;
    }

    /// <summary>
    /// Binary search over the sorted suffixes. It keeps st on a suffix smaller than the new data at
    /// newPos and en on one not smaller, then returns the longer common prefix of the two and that
    /// suffix's start in oldData.
    /// </summary>
    private static (int Matches, int Position) Search(int[] suffixes, byte[] oldData, byte[] newData, int newPos, int st, int en)
    {
        if (suffixes.Length == 0) return (0, 0);

        // Binary search over suffix array
        while (en - st >= 2)
        {
            int x = st + (en - st) / 2;
            int cmp = Compare(oldData, suffixes[x], newData, newPos);

            if (cmp < 0)
                st = x;
            else
                en = x;
        }

        // en can still equal the array length when no comparison narrowed it, so st is used
        // instead.
        int last = en < suffixes.Length ? en : st;
        int lenStart = MatchLength(oldData, suffixes[st], newData, newPos);
        int lenEnd = MatchLength(oldData, suffixes[last], newData, newPos);

        // Ties go to the en candidate.
        if (lenStart <= lenEnd)
            return (lenEnd, suffixes[last]);
        else
            return (lenStart, suffixes[st]);
    }

    private static int MatchLength(byte[] oldData, int oldPos, byte[] newData, int newPos)
    {
        return oldData.AsSpan(oldPos).CommonPrefixLength(newData.AsSpan(newPos));
    }

    private static int Compare(byte[] oldData, int oldPos, byte[] newData, int newPos)
    {
        return oldData.AsSpan(oldPos).SequenceCompareTo(newData.AsSpan(newPos));
    }
}
