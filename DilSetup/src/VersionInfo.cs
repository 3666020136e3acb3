namespace Dornelia
{
    /// <summary>Version of the Dil installation package.</summary>
    internal static class VersionInfo
    {
        /// <summary>
        /// Plain string, intended to be written as DisplayVersion of the uninstall entry.
        /// </summary>
        public const string Text = "2.3";
    }
}
