/*
 * Precomputes lookup tables for a Galois-field ECC and a 32-bit EDC checksum, then uses them to
 * compute an EDC over a byte span and paired parity bytes over an address-plus-data buffer. The
 * constructor fills all three tables, so both methods rely on it having run; instances hold no
 * other state.
 */
namespace OpenRom.Core;

public sealed class EccEdc
{
    private readonly byte[] _eccFLut = new byte[256];
    private readonly byte[] _eccBLut = new byte[256];
    private readonly uint[] _edcLut = new uint[256];

    public EccEdc()
    {
        for (int i = 0; i < 256; i++)
        {
            uint edc = (uint)i;
            // Doubles i in GF(2^8): shift left and, when the top bit was set, reduce by 0x11D,
            // keeping the low byte.
            int feedback = (i << 1 ^ ((i & 0x80) != 0 ? 0x11D : 0)) & 0xFF;
            _eccFLut[i] = (byte)feedback;
            // i XOR double(i) is 3·i in this field, so this table maps such a product back to i,
            // undoing a multiply by three.
            _eccBLut[i ^ feedback] = (byte)i;

            // Bitwise reflected CRC step with polynomial 0xD8018001, run eight times to build the
            // per-byte table entry.
            for (int j = 0; j < 8; j++)
                edc = (edc >> 1) ^ ((edc & 1u) != 0 ? 0xD8018001u : 0);

            _edcLut[i] = edc;
        }
    }

    public uint GenerateEdc(ReadOnlySpan<byte> data)
    {
        uint edc = 0;
        foreach (var b in data)
            edc = (edc >> 8) ^ _edcLut[(int)(edc ^ b) & 0xFF];
        return edc;
    }

    public void GenerateEccPq(
        ReadOnlySpan<byte> address, ReadOnlySpan<byte> data,
        Span<byte> ecc, int majorCount, int minorCount, int majorMult, int minorInc)
    {
        int size = majorCount * minorCount;

        for (int major = 0; major < majorCount; major++)
        {
            int index = (major >> 1) * majorMult + (major & 1);
            byte ecc0 = 0, ecc1 = 0;

            for (int minor = 0; minor < minorCount; minor++)
            {
                // The first four indices read the address bytes and later ones read data shifted
                // by four, so the two spans act as one buffer; index wraps modulo
                // majorCount*minorCount.
                byte temp = index < 4 ? address[index] : data[index - 4];
                index += minorInc;
                if (index >= size) index -= size;

                ecc1 ^= temp;
                ecc0 = _eccFLut[(ecc0 ^ temp) & 0xFF];
            }

            // Folds both running sums into the first parity byte; the second is stored majorCount
            // bytes later, so ecc needs at least 2*majorCount bytes.
            ecc0 = _eccBLut[_eccFLut[ecc0] ^ ecc1];
            ecc[major] = ecc0;
            ecc[major + majorCount] = (byte)(ecc0 ^ ecc1);
        }
    }
}
