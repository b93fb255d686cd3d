/*
 * Compares and splits file paths, treating both backslash and slash as separators. Canonical
 * resolves a path to its full form and drops trailing separators, and PathsEqual and DirName build
 * on it. IsWithin and the name helpers work on the strings exactly as given.
 */
namespace OpenRom.Core.Internal;

/// Path helpers that work with both Windows and POSIX separators, regardless of host OS.
internal static class PathUtil {
	private static readonly char[] Separators = ['\\', '/'];

	/// Normalizes a path without requiring it to already exist (like RESOLVE_MISSING)
	public static string Canonical(string path) {
		var full = Path.GetFullPath(path);
		var root = Path.GetPathRoot(full) ?? string.Empty;
		// Trailing separators are dropped so that "dir/" and "dir" come out identical, which lets
		// PathsEqual treat them as the same path.
		return full.Length > root.Length ? full.TrimEnd(Separators) : full; // Keep "C:\" and "/" as-is
	}

	public static bool PathsEqual(string a, string b) =>
		string.Equals(Canonical(a), Canonical(b), StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Compares the strings as given, without canonicalizing them. The appended separator keeps
	/// "/roms2" from counting as inside "/roms".
	/// </summary>
	public static bool IsWithin(string basePath, string candidate) =>
		string.Equals(candidate, basePath, StringComparison.OrdinalIgnoreCase) ||
		candidate.StartsWith($"{basePath}{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Trailing separators are trimmed first, so "dir/" yields "dir" rather than an empty name.
	/// </summary>
	public static string BaseName(string path) => Path.GetFileName(path.TrimEnd(Separators));
	public static string BaseNameWithoutExtension(string path) => Path.GetFileNameWithoutExtension(path.TrimEnd(Separators));
	public static string DirName(string path) {
		var canonical = Canonical(path);
		// A root has no parent, so GetDirectoryName returns null and the canonical root itself is
		// returned.
		return Path.GetDirectoryName(canonical) ?? canonical;
	}

	/// Strips the innermost extension only — "disc.cue.iso" -> "disc.cue"
	public static string StripLastExtension(string name) {
		var dot = name.LastIndexOf('.');
		return dot == -1 ? name : name[..dot];
	}
}
