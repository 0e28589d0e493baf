/*
 * Holds the catalog as parsed into memory. Categories hold groups, groups hold mods, and the root
 * CatalogData adds server metadata, changelogs, implicit packages, actions and fonts, conflict
 * rules and saved setups. The types are plain mutable containers. Their list, set and dictionary
 * members are get-only and created empty, so callers fill them in place rather than replace them.
 * PickLoc and PickDescription choose localized text from a CatalogLoc list, falling back through
 * en-US.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace Calvomex.ModManager.Services.Catalog;
public class CatalogCategory
{
    public string Id { get; set; } = string.Empty;
    public string? Icon { get; set; }
    public bool DesktopShortcut { get; set; } = false;
    public bool Enabled { get; set; } = true;
    public List<CatalogLoc> Locs { get; } = new List<CatalogLoc>();
    public List<CatalogGroup> Groups { get; } = new List<CatalogGroup>();
}
public class CatalogGroup
{
    public string Id { get; set; } = string.Empty;
    public bool Exclusive { get; set; } = false;
    public bool Enabled { get; set; } = true;
    public List<CatalogLoc> Locs { get; } = new List<CatalogLoc>();
    public List<CatalogMod> Mods { get; } = new List<CatalogMod>();
}
public class CatalogConflictRule
{
    public string? When { get; set; }
    public string? Drop { get; set; }
    public string? Source { get; set; }
    public string? Note { get; set; }
    public bool Enabled { get; set; } = true;
    public ExprNode? Condition { get; set; }
}
public class CatalogUpdateEntry
{
    public string Date { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public List<string> Items { get; } = new List<string>();
}
public class AppChangeEntry
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Released { get; set; } = string.Empty;
    public List<AppChangeGroup> Groups { get; } = new List<AppChangeGroup>();
}
public class AppChangeGroup
{
    public string? Label { get; set; }
    public List<string> Items { get; } = new List<string>();
}
public class CatalogSetup
{
    public string Name { get; set; } = string.Empty;
    public bool Own { get; set; } = false;
    public List<string> ModIds { get; } = new List<string>();
}
public class CatalogData
{
    public string? ContentVersion { get; set; } = null;
    public string? ContentStamp { get; set; } = null;
    public string? Source { get; set; } = null;
    public string? SetupUrl { get; set; } = null;
    public string? SetupSha256 { get; set; } = null;
    public string? AppVersion { get; set; } = null;
    public string? MessageId { get; set; } = null;
    /// <summary>
    /// Keys are compared ignoring case, so "en-US" and "EN-us" address the same entry, and adding a
    /// second key that differs only by case throws.
    /// </summary>
    public Dictionary<string, string> MessageTexts { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    public string? LocalCacheDirectory { get; set; } = null;
    public string? GameVersion { get; set; } = null;
    public List<string> AvailableVersions { get; } = new List<string>();
    public bool IsDraft { get; set; } = false;
    public int ConfigCheckRound { get; set; } = 1;
    public string? NewerGameVersion { get; set; } = null;
    public bool Offline { get; set; } = false;
    public bool ServerCopyStale { get; set; } = false;
    public List<CatalogCategory> Categories { get; } = new List<CatalogCategory>();
    public List<CatalogUpdateEntry> Updates { get; } = new List<CatalogUpdateEntry>();
    public string? AppChangesDirectory { get; set; } = null;
    public List<AppChangeEntry> AppChanges { get; } = new List<AppChangeEntry>();
    public List<CatalogPackage> Implicit { get; } = new List<CatalogPackage>();
    public List<CatalogAction> ImplicitActions { get; } = new List<CatalogAction>();
    public List<CatalogFontGroup> ImplicitFonts { get; } = new List<CatalogFontGroup>();
    public HashSet<string> ContestedPaths { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// An empty ContestedPaths set alone cannot show whether the catalog declared any paths, so
    /// this flag is kept beside it.
    /// </summary>
    public bool DeclaresContestedPaths { get; set; } = false;
    public List<CatalogConflictRule> Conflicts { get; } = new List<CatalogConflictRule>();
    public List<CatalogSetup> Setups { get; } = new List<CatalogSetup>();
    /// <summary>
    /// Returns null only for a null or empty list. Otherwise it tries an exact language match
    /// ignoring case, then en-US, then the first entry in whatever language it has. Example:
    /// [pl-PL, en-US] with "de-DE" gives the en-US entry, while [pl-PL] alone gives pl-PL.
    /// </summary>
    public static CatalogLoc? PickLoc(List<CatalogLoc>? locs, string lang)
    {
        if (locs == null || locs.Count == 0)
        {
            return null;
        }
        return locs.FirstOrDefault(l => string.Equals(l.Lang, lang, StringComparison.OrdinalIgnoreCase))
            ?? locs.FirstOrDefault(l => string.Equals(l.Lang, "en-US", StringComparison.OrdinalIgnoreCase))
            ?? locs[0];
    }
    /// <summary>
    /// A language entry that exists but has a null, empty or whitespace Description falls back to
    /// the en-US entry's Description. Example: pl-PL with a blank text and en-US with text gives
    /// the en-US text. With no en-US entry, the result is that blank or null text as it stands.
    /// </summary>
    public static string? PickDescription(List<CatalogLoc>? locs, string lang)
    {
        string? own = PickLoc(locs, lang)?.Description;
        if (!string.IsNullOrWhiteSpace(own))
        {
            return own;
        }
        // When locs is null, PickLoc already returned null, so the null-conditional ends here with
        // null.
        return locs?.FirstOrDefault(l => string.Equals(l.Lang, "en-US", StringComparison.OrdinalIgnoreCase))?.Description;
    }
}
