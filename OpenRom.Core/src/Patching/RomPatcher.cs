/*
 * Applies binary ROM patches of many formats, always writing the result to a separate output path.
 * Apply checks the paths, validates an optional SHA-256 manifest, then picks a format routine from
 * the patch file's extension. Each routine either copies the ROM to the output and overwrites
 * records in place, or builds the whole output in memory and writes it once. Low-level decoding
 * errors become one PatchException. Every routine returns a PatchReport listing checks that passed
 * or were skipped. xdelta and Saturn patches run external tools located through AppConfig.
 */
using System.Buffers.Binary;
using System.Text;
using OpenRom.Core.Internal;

namespace OpenRom.Core.Patching;

/// Applying IPS / UPS / BPS / PPF / xdelta / EBP / APS / DPS ROM patches.
public static partial class RomPatcher {
	/// Patch file extensions accepted by the Patch tab.
	public static readonly IReadOnlySet<string> SupportedExtensions = new HashSet<string>
		{"ips", "ips32", "ups", "bps", "ppf", "aps", "ebp", "dps", "xdelta", "xdelta3", "xd", "vcdiff", "ssp", "dcp"};

	/// <summary>
	/// Gives the extension without its dot, lowercased, so "Game.IPS" maps to "ips". A path without
	/// an extension gives an empty string, which matches no format.
	/// </summary>
	private static string ExtensionOf(string path) => Path.GetExtension(path).TrimStart('.').ToLowerInvariant();

	public static bool IsSspPatch(string path) => ExtensionOf(path) == "ssp";

	public static bool IsSupportedPatch(string path) => SupportedExtensions.Contains(ExtensionOf(path));

	/// <summary>
	/// Several xdelta extensions share one display name, and any unlisted extension gives null.
	/// </summary>
	public static string? FormatName(string path) => ExtensionOf(path) switch {
		"ips" => "IPS",
		"ips32" => "IPS32",
		"ups" => "UPS",
		"bps" => "BPS",
		"ppf" => "PPF",
		"aps" => "APS",
		"ebp" => "EBP",
		"dps" => "DPS",
		"xdelta" or "vcdiff" or "xdelta3" or "xd" => "xdelta",
		"ssp" => "SSP (Saturn)",
		"dcp" => "DCP (Dreamcast)",
		_ => null
	};

	/// Applies a patch to a ROM and writes the result to a separate output file. The ROM itself
	/// is never opened for writing.
	public static PatchReport Apply(string patchPath, string romPath, string outputPath, bool ignoreChecksum = false) {
		if (!File.Exists(patchPath))
			throw new PatchException($"Patch file not found: {patchPath}");
		if (!File.Exists(romPath))
			throw new PatchException($"ROM file not found: {romPath}");
		// Canonical, case-insensitive comparison also catches the same file written differently,
		// for example with relative segments or a trailing separator. Without it, the output copy
		// could overwrite the ROM or the patch.
		if (PathUtil.PathsEqual(romPath, outputPath) || PathUtil.PathsEqual(patchPath, outputPath))
			throw new PatchException("The output file must be different from the ROM and the patch.");
		var manifest = PatchManifest.ReadForPatch(patchPath);
		// The manifest is checked before any output file is created, so a wrong base ROM leaves
		// nothing behind.
		if (manifest != null && !ignoreChecksum)
			manifest.ValidateBase(romPath);
		PatchReport report;
		try {
			// Extensions that have no case here, including ssp and dcp, reach the unknown-format
			// throw.
			report = ExtensionOf(patchPath) switch {
				"ips" or "ips32" => ApplyIps(patchPath, romPath, outputPath, true),
				"ebp" => ApplyEbp(patchPath, romPath, outputPath),
				"ups" => ApplyUps(patchPath, romPath, outputPath, ignoreChecksum),
				"bps" => ApplyBps(patchPath, romPath, outputPath, ignoreChecksum),
				"ppf" => ApplyPpf(patchPath, romPath, outputPath, ignoreChecksum),
				"aps" => ApplyAps(patchPath, romPath, outputPath, ignoreChecksum),
				"dps" => ApplyDps(patchPath, romPath, outputPath, ignoreChecksum),
				"xdelta" or "vcdiff" or "xdelta3" or "xd" => ApplyXdelta(patchPath, romPath, outputPath, ignoreChecksum),
				var unknown => throw new PatchException($"Unknown patch format: .{unknown}")
			};
		} catch (Exception e) when(e is IndexOutOfRangeException or ArgumentException or EndOfStreamException or OverflowException) {
			throw new PatchException("Patch file is corrupted or does not match this ROM.");
		}
		if (manifest != null && !ignoreChecksum)
			report = report with { Checks = [new PatchCheck("Base ROM (SHA-256 manifest)", CheckOutcome.Passed), ..report.Checks] };
		return report;
	}

	/// <summary>
	/// Called only once a check has succeeded or been bypassed, because every failure throws first.
	/// </summary>
	private static CheckOutcome Outcome(bool ignoreChecksum) => ignoreChecksum ? CheckOutcome.Skipped : CheckOutcome.Passed;

	#region Byte helpers

	/// Reads up to `count` bytes, stopping at end of file.
	private static byte[] ReadUpTo(Stream stream, int count) {
		var buffer = new byte[count];
		// With the minimum equal to count, this reads until count bytes arrive or the stream ends.
		// A short read trims the buffer, so callers must check the length rather than assume count
		// bytes.
		var read = stream.ReadAtLeast(buffer, count, throwOnEndOfStream: false);
		return read == count ? buffer : buffer[..read];
	}

	private static uint ReadUInt32LE(Stream stream) {
		Span<byte> b = stackalloc byte[4];
		// ReadExactly throws EndOfStreamException on short input, which Apply reports as a
		// corrupted patch. The value is little-endian whatever the host.
		stream.ReadExactly(b);
		return BinaryPrimitives.ReadUInt32LittleEndian(b);
	}

	private static void CopyBytes(Stream from, Stream to, long size) {
		// The buffer holds between 1 byte and 1 MiB. If the source runs out early the loop stops
		// quietly, and the destination keeps whatever it already held past that point.
		var buffer = new byte[(int)Math.Clamp(size, 1, 1 << 20)];
		while (size > 0) {
			var read = from.Read(buffer, 0, (int)Math.Min(buffer.Length, size));
			if (read == 0)
				break;
			to.Write(buffer, 0, read);
			size -= read;
		}
	}

	private static void FillBytes(Stream to, long size, byte value) {
		// For example, size 100000 gives a 65536-byte buffer, written once in full and then for
		// the remaining 34464 bytes.
		var buffer = new byte[(int)Math.Clamp(size, 1, 1 << 16)];
		Array.Fill(buffer, value);
		while (size > 0) {
			var count = (int)Math.Min(buffer.Length, size);
			to.Write(buffer, 0, count);
			size -= count;
		}
	}

	/// Copies the ROM to the output path and opens the copy for writing.
	private static FileStream CopyRomToOutput(string romPath, string outputPath) {
		File.Copy(romPath, outputPath, overwrite: true);
		// Clearing the attributes removes a read-only flag carried over from the ROM, so the copy
		// can be opened for writing.
		File.SetAttributes(outputPath, FileAttributes.Normal);
		// Record writes go straight into this copy, so any bytes no record touches keep the ROM's
		// values.
		return new FileStream(outputPath, FileMode.Open, FileAccess.ReadWrite);
	}

	#endregion

	#region IPS / EBP

	private static PatchReport ApplyIps(string patchPath, string romPath, string outputPath, bool allowTruncate) {
		// Eight bytes is the least possible: five for the header and three for the end marker.
		if (new FileInfo(patchPath).Length < 8)
			throw new PatchException("Patch file is too small or corrupted.");

		using var patch = File.OpenRead(patchPath);
		var header = ReadUpTo(patch, 5);
		// A header cut short by ReadUpTo matches neither magic and is rejected.
		var isIps32 = header.AsSpan().SequenceEqual("IPS32"u8);
		if (!isIps32 && !header.AsSpan().SequenceEqual("PATCH"u8))
			throw new PatchException("Not a valid IPS patch.");

		// Reads a big-endian offset of 3 or 4 bytes, so 01 02 03 gives 0x010203. It returns -1
		// when the patch ends partway through a word, and the loop treats that as the end of the
		// patch.
		long ReadOffset() {
			long offset = 0;
			for (var i = 0; i < (isIps32 ? 4 : 3); ++i) {
				var b = patch.ReadByte();
				if (b == -1)
					return -1;
				offset = (offset << 8) + b;
			}
			return offset;
		}

		// Offset words are 3 bytes for IPS (so a patch must not reach offset 0x454F46, which is
		// the "EOF" marker) and 4 bytes for IPS32. An offset word equal to that marker ends the
		// patch, followed by an optional truncation offset.
		var marker = isIps32 ? 0x45454F46L : 0x454F46L;
		using var output = CopyRomToOutput(romPath, outputPath);
		// Tracks the highest end offset written by any record. Truncation is refused below this
		// point, so it never cuts off patched data.
		long resultSize = 0;
		while (true) {
			var offset = ReadOffset();
			if (offset == -1)
				break;
			if (offset == marker) {
				var truncate = allowTruncate ? ReadOffset() : -1;
				// Truncation can only shrink the file. For example, with a 0x100000-byte ROM,
				// records ending at 0x80000 and a truncation offset of 0x90000, the output becomes
				// 0x90000 bytes.
				if (truncate != -1 && truncate >= resultSize && truncate < output.Length)
					output.SetLength(truncate);
				break;
			}
			var size = patch.ReadByte();
			var size2 = patch.ReadByte();
			if (size == -1 || size2 == -1)
				break;
			// Record sizes are 16-bit big-endian. A zero size marks a run-length record.
			var recordSize = (size << 8) + size2;
			// Records may start past the ROM's end, and writing there lengthens the output.
			output.Position = offset;
			if (recordSize == 0) { // RLE
				// A run-length record stores a 16-bit count and one byte to repeat. For example,
				// 00 10 FF writes sixteen 0xFF bytes.
				size = patch.ReadByte();
				size2 = patch.ReadByte();
				var repeated = patch.ReadByte();
				if (size == -1 || size2 == -1 || repeated == -1)
					break;
				recordSize = (size << 8) + size2;
				FillBytes(output, recordSize, (byte)repeated);
			} else {
				// If the patch ends before recordSize bytes are copied, CopyBytes stops without an
				// error.
				CopyBytes(patch, output, recordSize);
			}
			resultSize = Math.Max(resultSize, offset + recordSize);
		}
		return new PatchReport(isIps32 ? "IPS32" : "IPS");
	}

	/// EBP is IPS with a JSON metadata block appended after the EOF marker, so no truncation
	/// offset is read. The records themselves are applied exactly like IPS.
	private static PatchReport ApplyEbp(string patchPath, string romPath, string outputPath) {
		// The header is checked here because ApplyIps on its own would also accept an IPS32
		// header.
		using (var s = File.OpenRead(patchPath)) {
			if (s.Length < 8)
				throw new PatchException("Patch file is too small or corrupted.");
			if (!ReadUpTo(s, 5).AsSpan().SequenceEqual("PATCH"u8))
				throw new PatchException("Not a valid EBP patch.");
		}
		// Passing false stops the metadata after the marker from being read as a truncation
		// offset. The IPS report is replaced by one named EBP.
		ApplyIps(patchPath, romPath, outputPath, false);
		return new PatchReport("EBP");
	}

	#endregion

	#region UPS / BPS

	/// Variable-length number, used by UPS and BPS: 7-bit groups, low bits first, with 0x80
	/// marking the last byte.
	private static int DecodeNumber(byte[] data, ref int pos) {
		// Adding shift after each continuation byte means each value has exactly one encoding. For
		// example, 05 81 decodes as 5, plus 128, plus 1×128, which is 261, while 0x85 alone is 5.
		// The checked cast throws OverflowException for values above int.MaxValue.
		long value = 0;
		long shift = 1;
		while (true) {
			var x = data[pos++];
			value += (x & 0x7F) * shift;
			if ((x & 0x80) != 0)
				break;
			shift <<= 7;
			value += shift;
		}
		return checked((int)value);
	}

	private static PatchReport ApplyUps(string patchPath, string romPath, string outputPath, bool ignoreChecksum) {
		var patch = File.ReadAllBytes(patchPath);
		// Eighteen bytes is the minimum: the 4-byte magic, two one-byte sizes and the 12-byte CRC
		// trailer.
		if (patch.Length < 18)
			throw new PatchException("Patch file is too small or corrupted.");
		if (!patch.AsSpan(0, 4).SequenceEqual("UPS1"u8))
			throw new PatchException("Not a valid UPS patch.");

		var end = patch.Length;
		// The last 12 bytes hold the source CRC, the target CRC and the patch CRC, in that order.
		var expectedSource = BinaryPrimitives.ReadUInt32LittleEndian(patch.AsSpan(end - 12));
		var expectedTarget = BinaryPrimitives.ReadUInt32LittleEndian(patch.AsSpan(end - 8));
		var expectedPatch = BinaryPrimitives.ReadUInt32LittleEndian(patch.AsSpan(end - 4));

		// The patch CRC covers every byte except its own final four.
		if (!ignoreChecksum && Checksums.Crc32(patch.AsSpan(0, end - 4)) != expectedPatch)
			throw new PatchException("Patch file is corrupted (CRC mismatch).");

		var pos = 4;
		var a = DecodeNumber(patch, ref pos); // size of file A (source)
		var b = DecodeNumber(patch, ref pos); // size of file B (target)

		var rom = File.ReadAllBytes(romPath);
		var crc = Checksums.Crc32(rom);
		// If the ROM matches the target instead, the sizes and CRCs are swapped. Because the
		// records are XOR data, the same patch then turns a patched ROM back into the original.
		// With ignoreChecksum, a ROM matching neither is patched anyway.
		if (rom.Length != a || crc != expectedSource) {
			if (rom.Length == b && crc == expectedTarget) {
				(a, b) = (b, a);
				(expectedSource, expectedTarget) = (expectedTarget, expectedSource);
			} else if (!ignoreChecksum) {
				throw new PatchException("ROM is not compatible with this patch.");
			}
		}

		var output = new byte[b];
		var outPos = 0;
		var romCursor = 0;

		// Copies up to count bytes from the ROM at romCursor to outPos. Past the ROM's end nothing
		// is copied and the output keeps its zeros. The caller moves outPos, not this function.
		void CopyFromRom(int count) {
			var read = Math.Clamp(rom.Length - romCursor, 0, count);
			if (read > 0) {
				rom.AsSpan(romCursor, read).CopyTo(output.AsSpan(outPos));
				romCursor += read;
			}
		}

		// Holds the absolute output position; each record adds its skip length to it.
		var relative = 0;
		// Records run until the 12-byte CRC trailer.
		while (pos < end - 12) {
			relative += DecodeNumber(patch, ref pos);
			if (relative > b)
				break;
			if (relative > outPos) { // Unchanged bytes come straight from the ROM
				CopyFromRom(relative - outPos);
				outPos = relative;
			}
			// XOR bytes run until a zero terminator, and relative advances for the terminator as
			// well. For example, skip 3 with bytes 0F 00 and ROM byte F0 at position 3 writes FF
			// at position 3, and the next skip counts from 5.
			for (var i = relative; ; i++) {
				var x = patch[pos++];
				++relative;
				if (x == 0)
					break;
				// Bytes beyond the target size are still consumed but dropped.
				if (i >= b)
					continue;
				byte srcByte = 0, patchByte = x;
				// Beyond the source size the XOR source is zero, so the patch byte is written
				// unchanged. romCursor only advances inside the source.
				if (i < a) {
					srcByte = romCursor < rom.Length ? rom[romCursor] : (byte)0;
					romCursor++;
				}
				output[outPos++] = (byte)(patchByte ^ srcByte);
			}
		}
		// Anything after the last record is taken straight from the ROM.
		if (b > outPos)
			CopyFromRom(b - outPos);

		// The file is written before the target CRC is compared.
		File.WriteAllBytes(outputPath, output);
		if (!ignoreChecksum && Checksums.Crc32(output) != expectedTarget)
			throw new PatchException("Wrong checksum after patching.");
		return ChecksumReport("UPS", ignoreChecksum);
	}

	/// <summary>
	/// All three checks share one outcome, because any failed check has already thrown.
	/// </summary>
	private static PatchReport ChecksumReport(string format, bool ignoreChecksum) => new(format, [
		new PatchCheck("Patch (CRC32)", Outcome(ignoreChecksum)),
		new PatchCheck("Source ROM (CRC32)", Outcome(ignoreChecksum)),
		new PatchCheck("Output (CRC32)", Outcome(ignoreChecksum))
	]);

	private static PatchReport ApplyBps(string patchPath, string romPath, string outputPath, bool ignoreChecksum) {
		// The low bit gives the sign and the remaining bits the magnitude. For example, 5 gives -2
		// and 4 gives +2.
		static int SignedOffset(int encoded) => ((encoded & 1) != 0 ? -1 : 1) * (encoded >> 1);

		var patch = File.ReadAllBytes(patchPath);
		// Nineteen bytes is the minimum: the magic, three one-byte numbers and the 12-byte
		// trailer.
		if (patch.Length < 19)
			throw new PatchException("Patch file is too small or corrupted.");
		if (!patch.AsSpan(0, 4).SequenceEqual("BPS1"u8))
			throw new PatchException("Not a valid BPS patch.");

		var expectedSource = BinaryPrimitives.ReadUInt32LittleEndian(patch.AsSpan(patch.Length - 12));
		var expectedTarget = BinaryPrimitives.ReadUInt32LittleEndian(patch.AsSpan(patch.Length - 8));
		var expectedPatch = BinaryPrimitives.ReadUInt32LittleEndian(patch.AsSpan(patch.Length - 4));

		var rom = File.ReadAllBytes(romPath);
		// Unlike UPS there is no reversal, so the ROM must match the source CRC unless checks are
		// ignored.
		if (!ignoreChecksum) {
			if (Checksums.Crc32(patch.AsSpan(0, patch.Length - 4)) != expectedPatch)
				throw new PatchException("Patch file is corrupted (CRC mismatch).");
			if (Checksums.Crc32(rom) != expectedSource)
				throw new PatchException("ROM is not compatible with this patch.");
		}

		var pos = 4;
		// The source size is decoded only to move pos past it.
		DecodeNumber(patch, ref pos); // source size
		var targetSize = DecodeNumber(patch, ref pos);
		var metadataSize = DecodeNumber(patch, ref pos);
		pos += metadataSize;

		var output = new byte[targetSize];
		var outPos = 0;
		var sourceRelative = 0;
		var targetRelative = 0;
		var end = patch.Length - 12;
		while (pos < end) {
			var data = DecodeNumber(patch, ref pos);
			// The low two bits select the command and the rest hold the length minus one. For
			// example, 13 gives command 1 with length 4.
			var command = data & 3;
			var length = (data >> 2) + 1;
			switch (command) {
				case 0: // SourceRead: same position in the source ROM
					rom.AsSpan(outPos, length).CopyTo(output.AsSpan(outPos));
					outPos += length;
					break;
				case 1: // TargetRead: raw bytes from the patch
					patch.AsSpan(pos, length).CopyTo(output.AsSpan(outPos));
					pos += length;
					outPos += length;
					break;
				case 2: // SourceCopy: copy anywhere inside the source ROM
					// sourceRelative and targetRelative are cursors that persist across commands.
					// Each copy adds a signed delta, then advances the cursor by the copied
					// length. Out-of-range spans throw, and Apply reports that as corruption.
					sourceRelative += SignedOffset(DecodeNumber(patch, ref pos));
					rom.AsSpan(sourceRelative, length).CopyTo(output.AsSpan(outPos));
					sourceRelative += length;
					outPos += length;
					break;
				default: // TargetCopy: copy from what has already been written
					targetRelative += SignedOffset(DecodeNumber(patch, ref pos));
					// This copies byte by byte because the source range may overlap the bytes
					// being written. With targetRelative one byte behind outPos, for example, one
					// byte is repeated length times.
					for (var i = 0; i < length; i++)
						output[outPos++] = output[targetRelative++];
					break;
			}
		}
		File.WriteAllBytes(outputPath, output);
		if (!ignoreChecksum && Checksums.Crc32(output) != expectedTarget)
			throw new PatchException("Wrong checksum after patching.");
		return ChecksumReport("BPS", ignoreChecksum);
	}

	#endregion

	#region PPF

	/// <summary>
	/// Bundles the state the PPF helpers share, passed by ref so every check lands in one list.
	/// </summary>
	private struct PatchContext {
		public FileStream patch;
		public FileStream output;
		public bool ignoreChecksum;
		public List<PatchCheck> checks;
		public long patchLen;
		public int version;
	}

	/// Compares a 1024-byte block stored in the patch against the same block of the ROM.
	private static void VerifyBlock(long patchOffset, long romOffset, ref PatchContext context) {
		context.patch.Position = patchOffset;
		var expected = ReadUpTo(context.patch, 1024);
		// This reads the output copy, which still holds the unmodified ROM, because verification
		// runs before any record is applied.
		context.output.Position = romOffset;
		var actual = ReadUpTo(context.output, 1024);
		if (!context.ignoreChecksum && !expected.AsSpan().SequenceEqual(actual))
			throw new PatchException("ROM is not compatible with this patch.");
		context.checks.Add(new PatchCheck("ROM data block", Outcome(context.ignoreChecksum)));
	}

	/// PPF1, PPF2 and PPF3: records of bytes written at their offsets into a copy of the ROM. PPF2
	/// checks the ROM size and a 1024-byte block, PPF3 the block when it carries one; both may end
	/// with a FILE_ID.DIZ, and PPF3 undo data is skipped.
	private static PatchReport ApplyPpf(string patchPath, string romPath, string outputPath, bool ignoreChecksum) {
		using var patch = File.OpenRead(patchPath);
		// Sixty bytes covers the PPF3 fields at 56 to 58. Fifty-six is the least any version
		// needs.
		var header = ReadUpTo(patch, 60);
		if (header.Length < 56)
			throw new PatchException("Patch file is too small or corrupted.");
		var version = Encoding.ASCII.GetString(header, 0, 5) switch {
			"PPF10" => 1,
			"PPF20" => 2,
			"PPF30" => 3,
			_ => throw new PatchException("Not a valid PPF patch.")
		};
		using var output = CopyRomToOutput(romPath, outputPath);
		var context = new PatchContext {
			patch = patch, output = output, ignoreChecksum = ignoreChecksum, checks = [], patchLen = patch.Length, version = version
		};
		long dataStart = 56;
		var undo = false;
		if (version == 2) {
			patch.Position = 56;
			// PPF2 stores the expected ROM size at offset 56. The output copy still has the ROM's
			// size at this point.
			if (!ignoreChecksum && ReadUInt32LE(patch) != output.Length)
				throw new PatchException("ROM is not compatible with this patch.");
			context.checks.Add(new PatchCheck("ROM size", Outcome(ignoreChecksum)));
			VerifyBlock(60, 0x9320, ref context);
			// Records start after the 1024-byte block stored at offset 60, at 60 + 1024 = 1084.
			dataStart = 1084;
		} else if (version == 3) {
			// When the undo flag is set, each record is followed by as many undo bytes, which are
			// skipped.
			undo = header[58] != 0;
			dataStart = 60;
			if (header[57] != 0) { // block check; image type 1 (GI) keeps it at another place
				VerifyBlock(60, header[56] == 1 ? 0x80A0 : 0x9320, ref context);
				dataStart = 1084;
			}
		}
		var end = patch.Length;
		if (version > 1 && ReadDizLength(ref context) is var diz and > 0)
			end -= "@BEGIN_FILE_ID.DIZ".Length + diz + "@END_FILE_ID.DIZ".Length + (version == 2 ? 4 : 2);
		patch.Position = dataStart;
		while (patch.Position < end) {
			// PPF3 offsets are 64-bit and earlier versions use 32-bit, both little-endian. A short
			// read makes ReadInt64LittleEndian throw, which Apply reports as corruption.
			var offset = version == 3 ? BinaryPrimitives.ReadInt64LittleEndian(ReadUpTo(patch, 8)) : ReadUInt32LE(patch);
			var size = patch.ReadByte();
			if (size == -1)
				break;
			output.Position = offset;
			// The size byte limits each record to 0–255 bytes.
			CopyBytes(patch, output, size);
			if (undo)
				patch.Position += size;
		}
		return new PatchReport("PPF" + version, context.checks);
	}

	/// Length of the FILE_ID.DIZ block at the end of the patch, or 0 when there is none.
	private static int ReadDizLength(ref PatchContext context) {
		// Reads the four bytes just before the trailing length field. In a patch with a DIZ, these
		// are the last bytes of the end marker.
		context.patch.Position = context.patchLen - (context.version == 2 ? 4 : 2) - 4;
		if (!ReadUpTo(context.patch, 4).AsSpan().SequenceEqual(".DIZ"u8))
			return 0;
		// PPF2 stores a 32-bit length and PPF3 a 16-bit little-endian one, read low byte first.
		// Either way the result is capped at 3072.
		return (int)Math.Min(context.version == 2
			? (long)ReadUInt32LE(context.patch)
			: context.patch.ReadByte() + (context.patch.ReadByte() << 8), 3072L);
	}

	#endregion

	#region APS

	private static PatchReport ApplyAps(string patchPath, string romPath, string outputPath, bool ignoreChecksum) {
		byte[] magic;
		using (var s = File.OpenRead(patchPath))
			magic = ReadUpTo(s, 5);
		// "APS10" must be tested first, because "APS1" is a prefix of it.
		if (magic.AsSpan().StartsWith("APS10"u8))
			return ApplyApsN64(patchPath, romPath, outputPath, ignoreChecksum);
		if (magic.AsSpan().StartsWith("APS1"u8))
			return ApplyApsGba(patchPath, romPath, outputPath, ignoreChecksum);
		throw new PatchException("Not a valid APS patch.");
	}

	/// APS (GBA): 64 KiB blocks XORed with the ROM, each with the CRC16 of the original and of the
	/// modified block. XOR undoes itself, so a block that already carries the modified CRC gets the
	/// original back.
	private static PatchReport ApplyApsGba(string patchPath, string romPath, string outputPath, bool ignoreChecksum) {
		const int blockSize = 0x10000;
		var patch = File.ReadAllBytes(patchPath);
		if (patch.Length < 12)
			throw new PatchException("Patch file is too small or corrupted.");
		var sourceSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(patch.AsSpan(4));
		var targetSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(patch.AsSpan(8));
		var rom = File.ReadAllBytes(romPath);
		// The buffer fits the largest of the ROM, source and target sizes, so the patch works in
		// either direction.
		var length = Math.Max(rom.Length, Math.Max(sourceSize, targetSize));
		// The length is rounded up to whole blocks. For example, 0x18000 becomes 0x20000.
		var output = new byte[(length + blockSize - 1) / blockSize * blockSize];
		rom.CopyTo(output, 0);
		// Each record is a 4-byte offset, two CRC16 values and 64 KiB of XOR data, so the stride
		// is 8 + blockSize.
		for (var pos = 12; pos < patch.Length; pos += 8 + blockSize) {
			var offset = (int)BinaryPrimitives.ReadUInt32LittleEndian(patch.AsSpan(pos));
			var block = output.AsSpan(offset, blockSize);
			var crc = Checksums.Crc16(block);
			// A block matching either CRC is accepted, which lets the patch run in either
			// direction.
			if (!ignoreChecksum && crc != BinaryPrimitives.ReadUInt16LittleEndian(patch.AsSpan(pos + 4))
				&& crc != BinaryPrimitives.ReadUInt16LittleEndian(patch.AsSpan(pos + 6)))
				throw new PatchException("ROM is not compatible with this patch.");
			var xor = patch.AsSpan(pos + 8, blockSize);
			for (var i = 0; i < blockSize; i++)
				block[i] ^= xor[i];
		}
		// For example, with a 4 MiB source, an 8 MiB target and an 8 MiB ROM, the patch is applied
		// in reverse and the output is trimmed to 4 MiB.
		var reversed = rom.Length == targetSize && rom.Length != sourceSize;
		File.WriteAllBytes(outputPath, output[..(reversed ? sourceSize : targetSize)]);
		return new PatchReport("APS", [new PatchCheck("ROM blocks (CRC16)", Outcome(ignoreChecksum))]);
	}

	/// APS (N64): with header type 1 the patch carries the expected ROM header fields, which are
	/// checked against the ROM before patching.
	private static PatchReport ApplyApsN64(string patchPath, string romPath, string outputPath, bool ignoreChecksum) {
		using var patch = File.OpenRead(patchPath);
		patch.Position = 5;
		var headerType = patch.ReadByte();
		var encoding = patch.ReadByte();
		if (headerType is not (0 or 1) || encoding != 0)
			throw new PatchException("Not a valid APS patch.");
		// The layout is a 5-byte magic, the header type, the encoding, then this 50-byte
		// description.
		patch.Position += 50; // description

		var headerCompatible = headerType == 1;
		if (headerCompatible) {
			var endianness = patch.ReadByte();
			// The cart id is stored big-endian.
			var cartId = (patch.ReadByte() << 8) + patch.ReadByte();
			var country = patch.ReadByte();
			var expectedCrc = ReadUpTo(patch, 8);
			patch.Position += 5;
			if (!ignoreChecksum && !N64HeaderMatches(romPath, endianness, cartId, country, expectedCrc))
				throw new PatchException("ROM is not compatible with this patch.");
		}

		// The target size is applied at the end with SetLength, which can grow or shrink the
		// output.
		var targetSize = ReadUInt32LE(patch);
		using var output = CopyRomToOutput(romPath, outputPath);
		while (patch.Position < patch.Length) {
			// Each record is a 32-bit offset and a size byte. A size of 0 is followed by the value
			// to repeat and then a one-byte count.
			var offset = ReadUInt32LE(patch);
			var size = patch.ReadByte();
			if (size == -1)
				break;
			output.Position = offset;
			if (size != 0) {
				// At the end of the patch ReadUpTo may return fewer bytes, and only those are
				// written.
				output.Write(ReadUpTo(patch, size));
			} else {
				var repeated = patch.ReadByte();
				var count = patch.ReadByte();
				if (repeated == -1 || count == -1)
					break;
				FillBytes(output, count, (byte)repeated);
			}
		}
		output.SetLength(targetSize);
		// The header check is reported only when the patch carried one.
		var checks = headerCompatible ? (IReadOnlyList<PatchCheck>)[new PatchCheck("ROM header", Outcome(ignoreChecksum))] : [];
		return new PatchReport("APS", checks);
	}

	/// Compares the patch's expected ROM header against the opened ROM; endianness 0 means a
	/// byte-swapped ROM, whose 8-byte checksum is swapped back in 16-bit pairs before comparing.
	private static bool N64HeaderMatches(string romPath, int endianness, int cartId, int country, byte[] crc) {
		using var rom = File.OpenRead(romPath);
		var header = ReadUpTo(rom, 0x40);
		if (header.Length < 0x40)
			return false;

		if (header[0] != (endianness == 1 ? 0x80 : 0x37))
			return false;
		// A native-order ROM holds the cart id big-endian. In a byte-swapped ROM its two bytes are
		// reversed.
		var romCartId = endianness == 1 ? (header[0x3C] << 8) + header[0x3D] : header[0x3C] + (header[0x3D] << 8);
		if (romCartId != cartId)
			return false;
		if (header[endianness == 1 ? 0x3E : 0x3F] != country)
			return false;

		// The range creates a new array, so swapping it leaves header untouched. For example, 12
		// 34 56 78 becomes 34 12 78 56.
		var checksum = header[0x10..0x18];
		if (endianness == 0) {
			for (var i = 0; i < checksum.Length; i += 2)
				(checksum[i], checksum[i + 1]) = (checksum[i + 1], checksum[i]);
		}
		return checksum.AsSpan().SequenceEqual(crc);
	}

	#endregion

	#region DPS

	/// DPS: 198-byte header whose last four bytes hold the expected ROM size, then records that
	/// each set an output offset and either copy a block of the ROM or data from the patch.
	private static PatchReport ApplyDps(string patchPath, string romPath, string outputPath, bool ignoreChecksum) {
		using var patch = File.OpenRead(patchPath);
		if (patch.Length < 136)
			throw new PatchException("Patch file is too small or corrupted.");
		var header = new byte[198];
		// Missing header bytes stay zero, so a patch shorter than 194 bytes fails the byte-193
		// test.
		patch.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
		if (header[193] != 1)
			throw new PatchException("Not a valid DPS patch.");

		var sourceSize = new FileInfo(romPath).Length;
		// The expected ROM size is at offset 0xC2, the last four bytes of the 198-byte header.
		if (!ignoreChecksum && BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(0xC2)) != sourceSize)
			throw new PatchException("ROM is not compatible with this patch.");

		using var rom = File.OpenRead(romPath);
		// Unlike the copy-based formats, the output starts empty, so only bytes written by records
		// hold data.
		using var output = File.Create(outputPath);
		Span<byte> chunk = stackalloc byte[1 + 4];
		// Each record begins with a type byte and a 4-byte output offset. The loop ends once fewer
		// than five bytes remain.
		while (patch.ReadAtLeast(chunk, chunk.Length, throwOnEndOfStream: false) == chunk.Length) {
			var type = chunk[0];
			output.Position = BinaryPrimitives.ReadUInt32LittleEndian(chunk[1..]);
			switch (type) {
				case 0:
					// Type 0 gives a ROM offset followed by a length. Type 1 gives a length
					// followed by that many data bytes. Any other type consumes only the offset.
					rom.Position = ReadUInt32LE(patch);
					CopyBytes(rom, output, ReadUInt32LE(patch));
					break;
				case 1:
					CopyBytes(patch, output, ReadUInt32LE(patch));
					break;
			}
		}
		return new PatchReport("DPS", [new PatchCheck("ROM size", Outcome(ignoreChecksum))]);
	}

	#endregion

	#region xdelta / SSP

	private static readonly string[] Xdelta1Magics = ["%XDELTA%", "%XDZ000%", "%XDZ001%",
		"%XDZ002%", "%XDZ003%", "%XDZ004%"];

	internal static string RequireXdelta3() {
		var path = AppConfig.GetToolPath("xdelta3");
		if (!File.Exists(path))
			throw new PatchException(
				"xdelta3 binary not found. Put xdelta3.exe in assets\\windows or set its path in config.json.");
		return path;
	}

	private static PatchReport ApplyXdelta(string patchPath, string romPath, string outputPath, bool ignoreChecksum) {
		using (var patch = File.OpenRead(patchPath)) {
			// xdelta3 can't apply xdelta1 patches.
			if (Xdelta1Magics.Contains(Encoding.Latin1.GetString(ReadUpTo(patch, 8))))
				throw new PatchException("XDelta1 patches are not supported.");
		}
		var xdelta3 = RequireXdelta3();
		// -d decodes, -f lets xdelta3 replace an existing output file, and -s names the ROM as the
		// source.
		var args = new List<string> { "-d", "-f" };
		if (ignoreChecksum)
			args.Add("-n"); // Skip xdelta3's own checksum verification
		args.AddRange(["-s", romPath, patchPath, outputPath]);
		var result = ProcessRunner.Run(xdelta3, args);
		if (result.ExitCode != 0) {
			var error = result.StdErr.Trim();
			// An error mentioning the source size is reported as a ROM mismatch; any other error
			// is passed on in full.
			throw new PatchException(error.Contains("source size")
				? "ROM is not compatible with this patch."
				: $"xdelta3 failed: {error}");
		}
		return new PatchReport("xdelta", [new PatchCheck("VCDIFF integrity", Outcome(ignoreChecksum))]);
	}

	/// Applies a Saturn .ssp patch to a BIN image with the saturn-patcher tool.
	/// Returns the tool's output (the resulting .bin filename on success).
	public static string ApplySsp(string sspPath, string binPath) {
		var exePath = AppConfig.GetToolPath("saturn-patcher");
		if (!File.Exists(exePath))
			throw new PatchException(
				"saturn-patcher binary not found. Put saturn-patcher.exe in assets\\windows or set its path in config.json.");
		if (!File.Exists(sspPath))
			throw new PatchException($"SSP file not found: {sspPath}");
		if (!File.Exists(binPath))
			throw new PatchException($"BIN file not found: {binPath}");
		// The tool receives the SSP path followed by the BIN path. It chooses where its result
		// goes, so no output path is passed.
		var result = ProcessRunner.Run(exePath, [sspPath, binPath]);
		if (result.ExitCode == 0)
			return result.StdOut.Trim();
		var error = result.StdErr.Trim();
		// If stderr is empty, the message falls back to the exit code.
		throw new PatchException(error.Length > 0 ? error : $"saturn-patcher exited with code {result.ExitCode}");
	}

	#endregion
}
