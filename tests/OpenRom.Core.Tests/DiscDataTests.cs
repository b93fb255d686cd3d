/*
 * Tests the CD sector error codes and the lossy audio preparation, using data built in memory or
 * in a per-test temporary folder. The first test checks the EDC against a fixed check value, then
 * confirms that every ECC P column plus its two parity bytes is a valid codeword. The second
 * writes a BIN holding data, loud audio and silence, with a CUE over it. It runs
 * LossyAudio.Prepare into a work folder and checks that only the loud audio samples changed.
 */
using System.Buffers.Binary;

namespace OpenRom.Core.Tests;

/// <summary>CD sector EDC/ECC and the lossy audio preparation.</summary>
public sealed class DiscDataTests : IDisposable
{
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void EdcMatchesTheCdRomCheckValueAndEccPFormsReedSolomonCodewords()
    {
        var codec = new EccEdc();
        Assert.Equal(0x6EC2EDC4u, codec.GenerateEdc(Discs.Text("123456789")));

        var sector = new byte[2352];
        new Random(3).NextBytes(sector);
        var parity = new byte[172];
        // The sector's bytes 12–15 and everything from byte 16 feed 86 columns of 24 bytes, giving
        // 172 parity bytes; the loop reads column major's two checks from parity[major] and
        // parity[major + 86].
        codec.GenerateEccPq(sector.AsSpan(12, 4), sector.AsSpan(16), parity, 86, 24, 2, 86);

        for (int major = 0; major < 86; major++)
        {
            // The 24 bytes of this column, then its two parity bytes: all XOR to zero, and the
            // codeword evaluated at alpha (x2 in GF(2^8) modulo 0x11D) is zero.
            int index = (major >> 1) * 2 + (major & 1);
            var codeword = new List<byte>();
            for (int minor = 0; minor < 24; minor++, index = (index + 86) % 2064)
                codeword.Add(sector[12 + index]);
            codeword.Add(parity[major]);
            codeword.Add(parity[major + 86]);
            int sum = 0, horner = 0;
            foreach (var b in codeword)
            {
                sum ^= b;
                // Each step multiplies the running value by alpha (shift left, reduce by 0x11D on
                // overflow) and then adds the next byte, so the final value is the codeword
                // polynomial at alpha.
                horner = (((horner << 1) ^ ((horner & 0x80) != 0 ? 0x11D : 0)) & 0xFF) ^ b;
            }
            Assert.Equal((0, 0), (sum, horner));
        }
    }

    [Fact]
    public void LossyAudioRoundsLoudAudioAndKeepsDataAndSilence()
    {
        // Ten raw MODE1 sectors, then 20 loud audio sectors and 5 silent ones, so track 2's INDEX
        // 01 at 00:00:10 (frame 10) falls exactly where the audio begins.
        var data = Discs.Raw(new byte[10 * 2048]);
        var loud = Discs.Audio(20);
        var silence = new byte[5 * 2352];
        _dir.Write("src/disc.bin", [.. data, .. loud, .. silence]);
        var cue = _dir.Write("src/disc.cue",
            "FILE \"disc.bin\" BINARY\n  TRACK 01 MODE1/2352\n    INDEX 01 00:00:00\n  TRACK 02 AUDIO\n    INDEX 01 00:00:10\n");
        var work = _dir.PathOf("work");
        var progress = new List<double>();

        var prepared = LossyAudio.Prepare(cue, work, _ => { }, progress.Add);

        Assert.NotNull(prepared);
        Assert.Equal(Path.Combine(work, "disc.cue"), prepared.CuePath);
        Assert.Contains("FILE \"disc.bin\" BINARY", File.ReadAllText(prepared.CuePath));
        var written = File.ReadAllBytes(Path.Combine(work, "disc.bin"));
        Assert.Equal(data, written[..data.Length]);
        Assert.Equal(silence, written[^silence.Length..]);
        var audio = written.AsSpan(data.Length, loud.Length);
        for (int i = 0; i < audio.Length; i += 2)
        {
            int original = BinaryPrimitives.ReadInt16LittleEndian(loud.AsSpan(i));
            int reduced = BinaryPrimitives.ReadInt16LittleEndian(audio[i..]);
            // A multiple of 64 within 32 of the original means the low six bits were rounded to
            // the nearest step rather than just cleared.
            Assert.True(reduced % 64 == 0 && Math.Abs(reduced - original) <= 32, $"sample {i / 2}: {original} -> {reduced}");
        }
        // Six bits come off each of the 20 loud sectors and none off the 5 silent ones, averaged
        // over 25 audio sectors: 120 / 25 = 4.8.
        Assert.Equal(6 * 20 / 25.0, prepared.AverageBitsRemoved, 6);
        // CD audio runs at 176400 bytes per second (44100 Hz, two channels, two bytes), so 25
        // sectors of 2352 bytes last about 0.333 seconds.
        Assert.Equal(25 * 2352 / 176400.0, prepared.AudioSeconds, 6);
        Assert.Equal((0, 100), (progress[0], progress[^1]));

        var dataOnly = _dir.Write("src/data.cue", "FILE \"disc.bin\" BINARY\n  TRACK 01 MODE1/2352\n    INDEX 01 00:00:00\n");
        // A CUE with no audio track yields null, and the work folder is never created.
        Assert.Null(LossyAudio.Prepare(dataOnly, _dir.PathOf("work2"), null, null));
        Assert.False(Directory.Exists(_dir.PathOf("work2")));
    }
}
