/*
 * Bound from the "Userfiles" configuration section; Folder and CDN are read by the provider and by
 * Startup.
 */
namespace Quasar.Common.Userfiles;

public sealed class Settings
{
    public string Allowed { get; set; } = "";
    public string? Folder { get; set; }
    public string CDN { get; set; } = "";
}
