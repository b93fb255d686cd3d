using System.IO.Compression;

namespace OpenRom.Core.Internal;

internal static class ZipUtil {
	/// Directory entries end with a separator and so have an empty Name.
	public static bool IsFile(ZipArchiveEntry entry) => entry.Name.Length > 0;

	public static void AddEntry(ZipArchive zip, string name, byte[] data) {
		using var stream = zip.CreateEntry(name, CompressionLevel.Optimal).Open();
		stream.Write(data);
	}
}
