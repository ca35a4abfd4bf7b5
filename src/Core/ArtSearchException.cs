/*
 * Message-only exception that ErrorLog.Describe shows verbatim, without logging.
 */
namespace GBAForge.Core;

public sealed class ArtSearchException : Exception
{
    public ArtSearchException(string message) : base(message) { }
}
