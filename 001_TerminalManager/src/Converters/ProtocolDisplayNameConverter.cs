using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using TerminalManager.Localization;

namespace TerminalManager.Converters
{
    /// <summary>
    /// Translates a connection's protocol token ("pam-rdp", "web", …) into its
    /// display label, badge text, badge family or icon glyph.
    /// </summary>
    public sealed class ProtocolDisplayNameConverter : IValueConverter
    {
        /// <summary>Display label for a protocol token. Exposed statically so it
        /// can be used without instantiating a XAML converter.</summary>
        public static string Display(string type)
        {
            // Null, empty and whitespace-only tokens all give an empty label, so a missing
            // protocol shows no text rather than a placeholder.
            string value = type?.Trim();
            if (string.IsNullOrEmpty(value)) return "";
            // Only the database token is localized; the other labels are protocol names and stay
            // as written in every language.
            if (string.Equals(value, "pam-db", StringComparison.OrdinalIgnoreCase))
                return LocalizationService.T("Database");
            if (string.Equals(value, "pam-rdp", StringComparison.OrdinalIgnoreCase))
                return "rdp";
            if (string.Equals(value, "pam-vnc", StringComparison.OrdinalIgnoreCase))
                return "vnc";
            if (string.Equals(value, "ard", StringComparison.OrdinalIgnoreCase))
                return "AppleRD";
            // Unmapped tokens pass through trimmed but with their original casing, so Badge still
            // upper-cases them, e.g. "ssh" becomes "SSH".
            return value; // app, ssh, telnet, web, …
        }

        /// <summary>Icon glyph key for a protocol token, resolved to an
        /// "Icon.*" resource by the converter. Unknown tokens land on the
        /// terminal glyph — never an empty hole.</summary>
        public static string Glyph(string type)
        {
            // Matching is case-insensitive and ignores surrounding whitespace, so " RDP " and
            // "pam-rdp" both give "monitor".
            switch ((type ?? "").Trim().ToLowerInvariant())
            {
                case "app": return "app";
                case "rdp": case "pam-rdp": return "monitor";
                case "vnc": case "pam-vnc": return "screen-share";
                case "ard": return "laptop";
                case "telnet": return "telnet";
                case "serial": return "serial";
                case "winrm": return "winrm";
                case "pam-db": return "database";
                // GlyphIsFilled compares against this exact key, so renaming "web" here silently
                // turns the filled rendering off.
                case "web": case "https": case "http": return "web"; // see GlyphIsFilled
                case "ftp": case "ftps": case "sftp": return "folder";
                default: return "terminal";
            }
        }

        /// <summary>Whether the token's glyph should render filled rather than as a
        /// stroked outline — only the web glyph does.</summary>
        public static bool GlyphIsFilled(string type)
            => Glyph(type) == "web";

        /// <summary>
        /// The type badge's family — "Desk", "File" or "Term" — follows the
        /// protocol behind the badge: AppleRD and apps join RDP/VNC on the desk,
        /// and FTP/Web/SFTP are transfers, not a terminal session.
        /// </summary>
        public static string BadgeFamily(string type)
        {
            switch ((type ?? "").Trim().ToLowerInvariant())
            {
                // Adding a protocol means updating Glyph and this switch together; a token missing
                // here falls into "Term" without any error.
                case "rdp": case "vnc": case "ard": case "app": case "pam-rdp": case "pam-vnc":
                    return "Desk";
                case "ftp": case "web": case "ftps": case "sftp": case "http": case "https":
                    return "File";
                default:
                    return "Term"; // ssh, telnet, serial, winrm, pam-shell — and anything unknown
            }
        }

        /// <summary>Badge text — the display label upper-cased.</summary>
        public static string Badge(string type) => Display(type).ToUpperInvariant();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var protocol = value as string;
            // The ConverterParameter picks the output: "badge", "glyph" or "glyphfill", and
            // anything else, including no parameter, gives the display label.
            switch (parameter as string)
            {
                case "badge": return Badge(protocol);
                case "glyph":
                    // TryFindResource returns null for an unregistered key — a
                    // binding must never throw at render time. Unknown / empty
                    // protocols resolve to the shared terminal glyph.
                    return Application.Current?.TryFindResource("Icon." + Glyph(protocol)) as Geometry;
                // Returns a bool, not a Geometry, so this parameter suits a binding whose target
                // expects a bool.
                case "glyphfill": return GlyphIsFilled(protocol);
                default: return Display(protocol);
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
