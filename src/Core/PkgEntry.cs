namespace GBAForge.Core;

/// <summary>One entry of a PKG file tree: a directory when <see cref="Data"/> is null, a file otherwise.</summary>
public sealed class PkgEntry
{
	public string Name = "";
	public byte[]? Data;
	/// <summary>
	/// An empty array is still a file, one of zero bytes.
	/// </summary>
	public bool IsDirectory => Data == null;
}
