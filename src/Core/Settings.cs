using System.Text.Json;
using System.Text.Json.Serialization;

namespace GBAForge.Core;

/// <summary>Remembered preferences, kept beside gbaforge-titles.json. Every field has a default, so an old or missing
/// settings.json just loads the defaults.</summary>
public sealed class Settings
{
    /// <summary>
    /// These are kept as strings. DefaultOptions maps any unrecognised value to the default named
    /// in the comment.
    /// </summary>
    public string Scale { get; set; } = "fit";      // fit | integer | stretch
    public string Filter { get; set; } = "nearest"; // nearest | smooth | lcd | crt
    public bool FrameBlend { get; set; } = true;
    public string Layout { get; set; } = "ps";       // ps | nintendo
    public string Resume { get; set; } = "ask";      // ask | always | off
    public string? OutputFolder { get; set; }
    public string Language { get; set; } = "auto";   // auto | en | es
    public string? Ps3Address { get; set; }
    public bool AutoSend { get; set; }
    public bool RemoveUploadedPkg { get; set; } = true;
    public string? SteamGridDbKey { get; set; }
    public int WindowW { get; set; }
    public int WindowH { get; set; }
    /// <summary>
    /// An unsaved position reads as int.MinValue instead of 0, which is a real coordinate.
    /// </summary>
    public int WindowX { get; set; } = int.MinValue;
    public int WindowY { get; set; } = int.MinValue;
    public bool Maximized { get; set; }

    private static string? path;
    /// <summary>
    /// settings.json always sits in the registry's folder. DefaultPath may create that folder, so
    /// the path is worked out once and cached.
    /// </summary>
    public static string FilePath() => path ??= Path.Combine(
        Path.GetDirectoryName(TitleRegistry.DefaultPath())!, "settings.json");

    public static Settings Load()
    {
        try
        {
            // A file holding only null deserializes to null, which also gives the defaults.
            if (File.Exists(FilePath()))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath())) ?? new Settings();
        }
        catch (JsonException e)
        {
            // Keep the unreadable file and start from defaults, so the next save doesn't wipe the user's preferences in silence.
            ErrorLog.Write("reading settings.json (the defaults are used; the old file is settings.json.bad)", e);
            // If the copy fails, the defaults are still returned, and the next Save overwrites the
            // unreadable file.
            try { File.Copy(FilePath(), FilePath() + ".bad", overwrite: true); } catch { }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Here the file is left where it is and not copied aside.
            ErrorLog.Write("reading settings.json", e);
        }
        return new Settings();
    }

    public bool Save()
    {
        try
        {
            // Write then swap, so a crash mid-write can't leave a truncated settings.json.
            string tmp = FilePath() + ".tmp";
            // The temp file sits in the target's folder, so the move is a rename within one
            // folder. If Move throws, settings.json is left as it was.
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, FilePath(), overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            ErrorLog.Write("saving settings.json", e);
            return false;
        }
    }

    /// <summary>The Settings modal's cross-game defaults a game plays with until it has a profile of its own.</summary>
    public GameOptions DefaultOptions() => new()
    {
        Scale = Scale switch { "integer" => ScaleMode.Integer, "stretch" => ScaleMode.Stretch, _ => ScaleMode.Fit },
        Filter = Filter switch { "smooth" => FilterMode.Smooth, "lcd" => FilterMode.Lcd, "crt" => FilterMode.Crt, _ => FilterMode.Nearest },
        FrameBlend = FrameBlend,
        Layout = Layout == "nintendo" ? ButtonLayout.Nintendo : ButtonLayout.PlayStation,
        Resume = Resume switch { "always" => ResumeMode.Always, "off" => ResumeMode.Off, _ => ResumeMode.Ask },
    };

    /// <summary>Take back what the Settings modal just wrote, for the next game's defaults.</summary>
    public void RememberOptions(GameOptions o)
    {
        // This is the inverse of DefaultOptions. Both switch tables must use the same strings, or
        // a value saved here reads back as the default.
        Scale = o.Scale switch { ScaleMode.Integer => "integer", ScaleMode.Stretch => "stretch", _ => "fit" };
        Filter = o.Filter switch { FilterMode.Smooth => "smooth", FilterMode.Lcd => "lcd", FilterMode.Crt => "crt", _ => "nearest" };
        FrameBlend = o.FrameBlend;
        Layout = o.Layout == ButtonLayout.Nintendo ? "nintendo" : "ps";
        Resume = o.Resume switch { ResumeMode.Always => "always", ResumeMode.Off => "off", _ => "ask" };
    }
}
