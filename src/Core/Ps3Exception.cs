namespace GBAForge.Core;

/// <summary>
/// An expected failure on the PS3's side (not ours, not the right game, a refused file): ErrorLog.Expected
/// shows its message word for word.
/// </summary>
public sealed class Ps3Exception(string message) : Exception(message);
