using System.Runtime.InteropServices;

namespace Dornelia
{
    /// <summary>Die COM-Klasse der Windows-Rechtschreibprüfung (ab Windows 8). Nur unter Windows
    /// übersetzt; anderswo tritt stubs/spelling/SpellCheckerFactory.cs an ihre Stelle.</summary>
    [ComImport, Guid("7AB36653-1796-484B-BDFA-E74F1DB7C1DC")]
    internal class SpellCheckerFactory
    {
    }
}
