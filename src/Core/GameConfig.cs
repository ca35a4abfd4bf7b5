/*
 * GameOptions holds one game's launcher settings, and its Copy and SameAs copy and compare them
 * field by field. GameConfig.Write turns those options, together with the title, title ID, ROM
 * file name, CRC and optional game code, into INI text with [gbaforge], [game], [video], [input]
 * and [emu] sections. Each enum value maps to a fixed lowercase token, and any value not listed
 * falls to that key's default token.
 */
using System.Text;

namespace GBAForge.Core;

public sealed class GameOptions
{
    public ScaleMode Scale = ScaleMode.Fit;
    public FilterMode Filter;
    public bool FrameBlend = true;
    public ButtonLayout Layout;
    public ResumeMode Resume;
    public SaveType Save;
    public RtcMode Rtc;

    /// <summary>
    /// Copy sets every field of the new instance from this one.
    /// </summary>
    public GameOptions Copy() => new()
    {
        Scale = Scale,
        Filter = Filter,
        FrameBlend = FrameBlend,
        Layout = Layout,
        Resume = Resume,
        Save = Save,
        Rtc = Rtc
    };
    /// <summary>
    /// SameAs must cover the same fields as Copy; a field added to one but not the other would go
    /// unnoticed when settings are compared.
    /// </summary>
    public bool SameAs(GameOptions o) =>
        Scale == o.Scale && Filter == o.Filter && FrameBlend == o.FrameBlend && Layout == o.Layout &&
        Resume == o.Resume && Save == o.Save && Rtc == o.Rtc;
}

/// Serializes a GameOptions plus the game's identity to the INI text the launcher reads.
public static class GameConfig
{
    public const int Format = 1;

    public static string Write(string title, string titleId, uint romCrc32, string? gameCode, GameOptions o, string rom = "rom.gba")
    {
        // the title goes on one line
        title = title.Replace('\r', ' ').Replace('\n', ' ').Trim();

        // Every line ends in a bare \n written by hand, whatever the platform's newline.
        StringBuilder sb = new();
        sb.Append("[gbaforge]\n");
        sb.Append($"format = {Format}\n\n");
        sb.Append("[game]\n");
        sb.Append($"title = {title}\n");
        sb.Append($"title_id = {titleId}\n");
        sb.Append($"rom = {rom}\n");
        // X8 writes eight upper-case hex digits with leading zeros, so 0x1A2B becomes 00001A2B.
        sb.Append($"rom_crc32 = {romCrc32:X8}\n");
        // With a null or empty code the key is left out entirely, not written blank.
        if (!string.IsNullOrEmpty(gameCode))
            sb.Append($"game_code = {gameCode}\n");

        sb.Append("\n[video]\n");
        string scale = o.Scale switch
        {
            ScaleMode.Integer => "integer",
            ScaleMode.Stretch => "stretch",
            _ => "fit",
        };
        sb.Append($"scale = {scale}\n");
        string filter = o.Filter switch
        {
            FilterMode.Smooth => "smooth",
            FilterMode.Lcd => "lcd",
            FilterMode.Crt => "crt",
            _ => "nearest",
        };
        sb.Append($"filter = {filter}\n");
        sb.Append($"frame_blend = {(o.FrameBlend ? "on" : "off")}\n");

        sb.Append("\n[input]\n");
        // Only Nintendo is singled out; every other layout value writes ps.
        sb.Append($"layout = {(o.Layout == ButtonLayout.Nintendo ? "nintendo" : "ps")}\n");

        sb.Append("\n[emu]\n");
        // bios is always auto; no option changes it.
        sb.Append("bios = auto\n");
        string save = o.Save switch
        {
            SaveType.Sram => "sram",
            SaveType.Eeprom => "eeprom",
            SaveType.Eeprom512 => "eeprom512",
            SaveType.Flash512 => "flash512",
            SaveType.Flash1M => "flash1m",
            _ => "auto",
        };
        sb.Append($"save_type = {save}\n");
        string rtc = o.Rtc switch
        {
            RtcMode.On => "on",
            RtcMode.Off => "off",
            _ => "auto",
        };
        sb.Append($"rtc = {rtc}\n");
        string resume = o.Resume switch
        {
            ResumeMode.Always => "always",
            ResumeMode.Off => "off",
            _ => "ask",
        };
        sb.Append($"resume = {resume}\n");

        return sb.ToString();
    }
}
