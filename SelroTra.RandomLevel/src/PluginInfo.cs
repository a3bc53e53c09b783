/*
 * Compile-time identity constants; any code using them gets the values copied in at build time.
 */
namespace SelroTra.RandomLevel;

internal static class PluginInfo
{
    public const string Guid = "SelroTra.RandomLevel";
    public const string Name = "Random Level";
    public const string Version = "1.0.4";
}
