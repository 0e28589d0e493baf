using System;
using System.Text.RegularExpressions;

namespace Calvomex.ModManager.Services.Catalog
{
    public static class CatalogVersionText
    {
        // A real catalog id, rather than nothing or the parsed-nothing mark.
        public static bool IsUsable(string content)
        {
            return !string.IsNullOrEmpty(content) && content != "?";
        }

        // The id as the screen names it. Most carry their game
        // (v2_17_2#64_wn8_exp_mapsm), some are served bare (v2.2.5#0).
        public static string Describe(string content, string game, string forGameFormat)
        {
            // Unusable ids pass through unchanged, so a null becomes empty and the "?" mark is
            // shown as is.
            if (!IsUsable(content)) return content ?? string.Empty;
            // With no game known, or the game already in the id, the id alone is shown; only a
            // bare id gets the game added through the format.
            if (string.IsNullOrEmpty(game) || NamesGame(content, game)) return content;
            return string.Format(forGameFormat, content, game);
        }

        // The id already carries the game, either verbatim or as a version
        // number equal to it (missing parts count as zero).
        public static bool NamesGame(string content, string game)
        {
            // A plain substring test, so "2.2" also matches inside "v2.2.5"; the version
            // comparison below only runs when this fails.
            if (content.IndexOf(game, StringComparison.OrdinalIgnoreCase) >= 0) return true;

            // Takes the first dotted number only, e.g. "v2.2.5#0" yields "2.2.5"; an id with
            // underscores has no match and so never names the game this way.
            var match = Regex.Match(content, @"\d+(?:\.\d+)+");
            return match.Success && SameVersion(match.Value, game);
        }

        // Same numbers, missing ones taken as zero -- so "2.2" and "2.2.0" agree.
        private static bool SameVersion(string left, string right)
        {
            var a = left.Split('.');
            var b = right.Split('.');

            for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                var l = 0;
                var r = 0;
                // A part that is not a whole number makes the two unequal, even when both strings
                // are identical.
                if (i < a.Length && !int.TryParse(a[i], out l)) return false;
                if (i < b.Length && !int.TryParse(b[i], out r)) return false;
                if (l != r) return false;
            }

            return true;
        }

        // The "#NN" build in the id, or the whole id where it has none.
        public static string Build(string content)
        {
            // Only the first "#" followed by digits counts; "v2.2.5#0" gives "#0".
            var match = Regex.Match(content ?? string.Empty, @"#\d+");
            return match.Success ? match.Value : content ?? string.Empty;
        }

        // What the screen says a client's mods list was built against.
        public static string Installed(InstalledCatalog installed, Func<string, string, string> loc, string keys = "About.")
        {
            // A null record is treated as Unknown, so the Current and Recorded branches can read
            // installed without a null check.
            switch (installed?.Kind ?? InstalledCatalogKind.Unknown)
            {
                case InstalledCatalogKind.None:
                    return loc(keys + "ModsVersionNone", "not installed");

                case InstalledCatalogKind.Current:
                case InstalledCatalogKind.Recorded:
                    // This format key is fixed to "About." whatever keys is passed, unlike the
                    // other two.
                    return Describe(installed.Content, installed.Game, loc("About.ModsVersionFormat", "{0} (for game {1})"));

                case InstalledCatalogKind.Older:
                    return string.Format(loc(keys + "ModsVersionOlder", "older than {0}"), Build(installed.Content));

                default:
                    return "?";
            }
        }

        // Installed versus the server. Appended only where they disagree or the
        // server is out of reach.
        public static string About(InstalledCatalog installed, string serverContent, string serverGame, bool serverUnavailable, Func<string, string, string> loc)
        {
            var installed_text = Installed(installed, loc);

            // With no usable server id there is nothing to compare, and the unavailable flag is
            // not consulted.
            if (!IsUsable(serverContent)) return installed_text;

            if (serverUnavailable)
                return string.Format(loc("About.ModsVersionServerUnavailable", "{0}, server unavailable"), installed_text);

            var kind = installed?.Kind ?? InstalledCatalogKind.Unknown;

            // A current or older list, or a recorded id equal to the server's,
            // needs one line only.
            if (kind == InstalledCatalogKind.Current ||
                kind == InstalledCatalogKind.Older ||
                (kind == InstalledCatalogKind.Recorded &&
                 string.Equals(installed.Content, serverContent, StringComparison.Ordinal)))
                return installed_text;

            var server = Describe(serverContent, serverGame, loc("About.ModsVersionFormat", "{0} (for game {1})"));

            // Same prefix before the build: the server part shows only its "#NN".
            var hash = serverContent.IndexOf('#');
            // Needs both "#" at the same position and identical text before it, e.g. "v2.2.5#0"
            // against "v2.2.5#3" shows only "#3".
            if (kind == InstalledCatalogKind.Recorded && hash > 0 &&
                installed.Content.IndexOf('#') == hash &&
                string.CompareOrdinal(installed.Content, 0, serverContent, 0, hash) == 0)
                server = serverContent.Substring(hash);

            return string.Format(loc("About.ModsVersionServer", "{0}, on the server {1}"), installed_text, server);
        }
    }

    public enum InstalledCatalogKind { Unknown, None, Current, Recorded, Older }
}
