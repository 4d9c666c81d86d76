/*
 * Holds fixed values for the plugin: an integer constant, several string properties, a date
 * property and a nested class of subfolder names, with no shared state and no required call order.
 */
using System;

namespace MelveVo.Plugin.Misc.Passkeys;

public static class PluginLog
{
    /// <summary>
    /// As a const, this value is compiled into any assembly that reads it, so those callers must be
    /// rebuilt to see a change.
    /// </summary>
    public const int ReleaseVersion = 105;
    /// <summary>
    /// These expression-bodied properties are read from this assembly at run time, unlike the const
    /// above.
    /// </summary>
    public static string SystemName => "eN1VvHtkVNhy3TStU0gC4WC8VN/cwxn1kUwHkq5Xu0VgqR7/NBrrSyXoUDQumwJhfaAB";
    public static string SystemName2 => "zNrJU4VicrX62qIzC8x1Vr9GJrUr+1c5t7XKifohVrZ4uanLr/p7e7KLGfGzbddmpfQy";
    public static string SystemName2All => "Bs1aviIn68iNA9Mll4OMAuATzynH7BYlLBkBRvAjWwS070ZRKjYvoFift8ftV0kEUdFT";
    public static string SystemName3 => "F7BfFhzYj/NnpY5pDXjqcGX2oktj6Un6lTg0Tv3wc+iOZrSSLO+W5tMsw1sqlWJm9ew1PUJ60fer11WwYOV0ykQ6TXFB8pbKyw==";
    public static string Folder => "wtqYoH3V5CE9P2V7OdJAQnEym0gCv6XaqNOnlEny63wUb6n1i9PBmW1Ijd3zHP9+TUgHyAft0xmGveYr1So4q5qYURBG8mK9n+85gwMgIeOhd0dR";
    /// <summary>
    /// A new DateTime is built on every read, but each read yields an equal value.
    /// </summary>
    public static DateTime NopCommerceReleaseDate => new DateTime(2026, 10, 27);

    /// <summary>
    /// Sub folders of the plugin folder
    /// </summary>
    public static class SubFolders
    {
        /// <summary>
        /// Folder of the theme views
        /// </summary>
        public const string Themes = "Themes";
    }
}
