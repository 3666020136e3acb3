/*
 * Holds the version string as a compile-time constant.
 */
namespace Dornelia
{
    internal static class VersionInfo
    {
        public const string Text = "2.3";
    }
}
