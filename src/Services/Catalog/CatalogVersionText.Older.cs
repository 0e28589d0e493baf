/*
 * Builds the text naming which mods-list version is installed and how it compares with the
 * server's. Installed turns an InstalledCatalog into a phrase by its Kind. About appends the
 * server's version only where the two differ, shortened to its "#" build where both share a
 * prefix. Formats arrive through the loc callback, called with a key and an English fallback.
 * Describe adds the game version only when the id does not already contain it.
 */
using System;
using System.Text.RegularExpressions;
namespace Calvomex.ModManager.Services.Catalog;
public static class CatalogVersionText
{
    /// <summary>
    /// Null, empty and "?" are unusable; "?" is also what Installed returns for an unknown state.
    /// </summary>
    public static bool IsUsable(string? content)
    {
        return !string.IsNullOrEmpty(content) && content != "?";
    }
    /// <summary>
    /// Example: content "v1#5" with game "2.2" fails NamesGame, so the format gives "v1#5 (for game
    /// 2.2)".
    /// </summary>
    public static string Describe(string? content, string? game, string forGameFormat)
    {
        if (!IsUsable(content))
        {
            return content ?? string.Empty;
        }
        return string.IsNullOrEmpty(game) || NamesGame(content!, game!)
            ? content!
            : string.Format(forGameFormat, content, game);
    }
    /// <summary>
    /// Example: content "mods 2.2 #3" with game "2.2.0" fails the substring test, the regex takes
    /// "2.2", and SameVersion agrees. Only the first dotted number is tried.
    /// </summary>
    public static bool NamesGame(string content, string game)
    {
        if (content.IndexOf(game, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }
        Match gameVersion = Regex.Match(content, @"\d+(?:\.\d+)+");
        return gameVersion.Success && SameVersion(gameVersion.Value, game);
    }
    /// <summary>
    /// A part that is not an integer on either side makes the versions differ, so "2.2" and "2.2.x"
    /// are unequal.
    /// </summary>
    private static bool SameVersion(string left, string right)
    {
        string[] leftParts = left.Split('.');
        string[] rightParts = right.Split('.');
        for (int index = 0; index < Math.Max(leftParts.Length, rightParts.Length); index++)
        {
            int leftNumber = 0;
            int rightNumber = 0;
            if (index < leftParts.Length && !int.TryParse(leftParts[index], out leftNumber))
            {
                return false;
            }
            if (index < rightParts.Length && !int.TryParse(rightParts[index], out rightNumber))
            {
                return false;
            }
            if (leftNumber != rightNumber)
            {
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Example: "abc#64_x" gives "#64", keeping the "#".
    /// </summary>
    public static string Build(string? content)
    {
        Match number = Regex.Match(content ?? string.Empty, @"#\d+");
        return number.Success ? number.Value : content ?? string.Empty;
    }
    /// <summary>
    /// The keys prefix applies to the None and Older texts only; the format for Current and
    /// Recorded always uses "About.". A null installed counts as Unknown.
    /// </summary>
    public static string Installed(InstalledCatalog? installed, Func<string, string, string> loc, string keys = "About.")
    {
        switch (installed?.Kind ?? InstalledCatalogKind.Unknown)
        {
            case InstalledCatalogKind.None:
                return loc(keys + "ModsVersionNone", "not installed");
            case InstalledCatalogKind.Current:
            case InstalledCatalogKind.Recorded:
                return Describe(installed!.Content, installed!.Game,
                    loc("About.ModsVersionFormat", "{0} (for game {1})"));
            case InstalledCatalogKind.Older:
                return string.Format(loc(keys + "ModsVersionOlder", "older than {0}"), Build(installed!.Content));
            default:
                return "?";
        }
    }
    /// <summary>
    /// An unusable server id returns the installed text alone, even when serverUnavailable is set;
    /// the unavailable note comes before any comparison.
    /// </summary>
    public static string About(InstalledCatalog? installed, string? serverContent, string? serverGame,
        bool serverUnavailable, Func<string, string, string> loc)
    {
        string shown = Installed(installed, loc);
        if (!IsUsable(serverContent))
        {
            return shown;
        }
        if (serverUnavailable)
        {
            return string.Format(loc("About.ModsVersionServerUnavailable", "{0}, server unavailable"), shown);
        }
        // Decide gives Current and Older the catalog's own ContentVersion, so repeating the
        // server's id would add nothing.
        switch (installed?.Kind ?? InstalledCatalogKind.Unknown)
        {
            case InstalledCatalogKind.Current:
            case InstalledCatalogKind.Older:
                return shown;
            case InstalledCatalogKind.Recorded when string.Equals(installed!.Content, serverContent, StringComparison.Ordinal):
                return shown;
        }
        string server = Describe(serverContent, serverGame, loc("About.ModsVersionFormat", "{0} (for game {1})"));
        // Example: Recorded "v1#60" against server "v1#64". Both have '#' at index 2 and the "v1"
        // prefixes agree, so the text reads "v1#60, on the server #64". separator > 0 rules out
        // ids with no '#' or one that starts with it.
        int separator = serverContent!.IndexOf('#');
        if ((installed?.Kind ?? InstalledCatalogKind.Unknown) == InstalledCatalogKind.Recorded && separator > 0
            && installed!.Content!.IndexOf('#') == separator
            && string.CompareOrdinal(installed.Content, 0, serverContent, 0, separator) == 0)
        {
            server = serverContent.Substring(separator);
        }
        return string.Format(loc("About.ModsVersionServer", "{0}, on the server {1}"), shown, server);
    }
}
