namespace GBAForge.Client;

/// <summary>Where things are on this PC now.</summary>
static class Env
{
    /// <summary>The folder the PKGs go to now: the Settings page's output folder.</summary>
    public static string LocalFolder { get; set; } = "";
}
