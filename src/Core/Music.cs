using System.Buffers.Binary;
using System.Text;

namespace GBAForge.Core;

/// Optional XMB music (SND0). The PS3 accepts only ATRAC3/ATRAC3plus and plays it at 48000 Hz, so
/// <see cref="Load"/> decodes nothing, it only checks the container and passes the bytes through.
public static class Music
{
    /// <summary>
    /// 2 * 1024 * 1024 = 2,097,152 bytes; a larger file only warns.
    /// </summary>
    public const long WarnBytes = 2 * 1024 * 1024;
    private static readonly byte[] Atrac3PlusGuid =
    {
        0xbf, 0xaa, 0x23, 0xe9, 0x58, 0xcb, 0x71, 0x44,
        0xa1, 0x19, 0xff, 0xfa, 0x01, 0xe4, 0xce, 0x62,
    };

    /// Reads a music choice and judges it: ATRAC3/ATRAC3plus pass through untouched, anything else
    /// is refused (never converted). Another sample rate than 48000 Hz, or a file over WarnBytes,
    /// is a warning, not an error. Throws MusicException for an unreadable or non-ATRAC3 file.
    public static byte[] Load(string path, List<string> warnings)
    {
        var name = Path.GetFileName(path);
        byte[] data;
        try
        {
            data = File.ReadAllBytes(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new MusicException(Localizer.Translate("{0} can't be read ({1}).", name, e.Message));
        }
        // Describe's "ATRAC3" and "ATRAC3plus" are untranslated literals, so these comparisons
        // hold in every interface language.
        var kind = Describe(data, out var rate);
        if (kind != "ATRAC3" && kind != "ATRAC3plus")
            throw new MusicException(Localizer.Translate(
                "{0} is {1}, not ATRAC3: the PS3 only plays .at3 (ATRAC3 / ATRAC3plus) as XMB music.", name, kind));
        // For an ATRAC file the rate always comes from its fmt chunk, so 0 here means the header
        // says 0.
        if (rate != 48000)
            warnings.Add(Localizer.Translate(
                "{0} is {1} Hz: the PS3 plays SND0 at 48000 Hz, so it will sound too fast or slow.", name, rate));
        if (data.Length > WarnBytes)
            warnings.Add(Localizer.Translate("{0} is {1:0.0} MB: XMB music is usually a short loop under 1 MB.",
                name, data.Length / 1048576.0));
        return data;
    }

    /// What a music file is, for the refusals and warnings above: the container, and the sample rate from
    /// a WAVE's own fmt chunk (0 where the container carries no fixed one).
    public static string Describe(byte[] d, out int sampleRate)
    {
        sampleRate = 0;
        // ID3 or an MPEG frame header: an MP3 renamed .at3
        if (d.Length >= 3 && d[0] == 'I' && d[1] == 'D' && d[2] == '3'
            || d.Length >= 2 && d[0] == 0xff && (d[1] & 0xe0) == 0xe0)
            return Localizer.Translate("an MP3");
        // "RIFF" sits at offset 0 and "WAVE" at 8; chunks start at 12.
        if (d.Length < 12 || Encoding.ASCII.GetString(d, 0, 4) != "RIFF" || Encoding.ASCII.GetString(d, 8, 4) != "WAVE")
            return Localizer.Translate("not a RIFF/WAVE file");
        for (var p = 12; p + 8 <= d.Length;)
        {
            var id = Encoding.ASCII.GetString(d, p, 4);
            var len = BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(p + 4));
            // The long cast keeps a length near int.MaxValue from overflowing; a negative or
            // overrunning length ends the scan.
            if (len < 0 || p + 8 + (long)len > d.Length)
                break;
            if (id == "fmt " && len >= 16)
            {
                var f = d.AsSpan(p + 8, len);
                var format = BinaryPrimitives.ReadUInt16LittleEndian(f);
                // The rate sits at offset 4 of fmt, after the format tag and channel count.
                sampleRate = BinaryPrimitives.ReadInt32LittleEndian(f[4..]);
                if (format == 0x0270)
                    return "ATRAC3";
                // An extensible WAVE (0xFFFE) carries its sub-format GUID at offset 24, so the
                // chunk needs 40 bytes.
                if (format == 0xfffe && len >= 40 && f.Slice(24, 16).SequenceEqual(Atrac3PlusGuid))
                    return "ATRAC3plus";
                if (format == 0x0001)
                    return "PCM WAV";
                return Localizer.Translate("a WAV of format 0x{0:X4}", format);
            }
            // Chunks are padded to an even length: a 5-byte chunk advances p by 14.
            p += 8 + len + (len & 1);
        }
        // Also reached when a malformed chunk length stops the scan early.
        return Localizer.Translate("a WAV without a format");
    }
}

public sealed class MusicException : Exception
{
    public MusicException(string message) : base(message) { }
}
