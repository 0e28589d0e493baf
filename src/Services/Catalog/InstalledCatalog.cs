/*
 * Decides which catalog version the client's installed mods correspond to. It weighs the manifest
 * head, the mods folder name, the server catalog and the results of an install check. Instances
 * are immutable: Unknown and the private Nothing are shared, and Decide builds the rest.
 * CatalogVersionText reads Kind, Content and Game to build the screen text.
 */
using System;
namespace Calvomex.ModManager.Services.Catalog;
public sealed class InstalledCatalog
{
    public InstalledCatalogKind Kind { get; private set; }
    public string? Content { get; private set; }
    public string? Game { get; private set; }
    public static readonly InstalledCatalog Unknown = new InstalledCatalog { Kind = InstalledCatalogKind.Unknown };
    private static readonly InstalledCatalog Nothing = new InstalledCatalog { Kind = InstalledCatalogKind.None };
    /// <summary>
    /// Checks run in order. An unreadable head gives Unknown. A missing manifest, a version that
    /// disagrees with a known folder, or a completed check with nothing installed gives None. A
    /// completed, up-to-date check with a known server gives Current. A usable recorded id gives
    /// Recorded, and it wins over a completed check that found packages behind, which otherwise
    /// gives Older.
    /// </summary>
    public static InstalledCatalog Decide(ManifestState? head, string modsFolder, CatalogData? catalog, bool checkComplete, bool anyInstalled, bool packagesBehind)
    {
        if (head == null || !head.Ok)
        {
            return Unknown;
        }
        if (head.Missing)
        {
            return Nothing;
        }
        // Example: head.Version "2.2" against folder "2.3" gives None. A head without a Version,
        // or a folder that is empty or "?", skips this test.
        if (!string.IsNullOrEmpty(head.Version) && !string.IsNullOrEmpty(modsFolder) && modsFolder != "?"
            && !head.Version!.Equals(modsFolder, StringComparison.OrdinalIgnoreCase))
        {
            return Nothing;
        }
        if (checkComplete && !anyInstalled)
        {
            return Nothing;
        }
        bool serverKnown = catalog != null && CatalogVersionText.IsUsable(catalog.ContentVersion);
        if (checkComplete && !packagesBehind && serverKnown)
        {
            return new InstalledCatalog
            {
                Kind = InstalledCatalogKind.Current,
                Content = catalog!.ContentVersion,
                Game = catalog!.GameVersion
            };
        }
        if (CatalogVersionText.IsUsable(head.Catalog))
        {
            return new InstalledCatalog { Kind = InstalledCatalogKind.Recorded, Content = head.Catalog, Game = head.CatalogGame };
        }
        if (checkComplete && packagesBehind && serverKnown)
        {
            return new InstalledCatalog
            {
                Kind = InstalledCatalogKind.Older,
                Content = catalog!.ContentVersion,
                Game = catalog!.GameVersion
            };
        }
        return Unknown;
    }
    /// <summary>
    /// Content must match exactly, while Game ignores case. A null other is never the same.
    /// </summary>
    public bool SameAs(InstalledCatalog? other)
    {
        return other != null && Kind == other.Kind
            && string.Equals(Content, other.Content, StringComparison.Ordinal)
            && string.Equals(Game, other.Game, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Example: "Recorded v1#60 for 2.2". Empty parts are left out.
    /// </summary>
    public override string ToString()
    {
        return Kind.ToString() + (string.IsNullOrEmpty(Content) ? string.Empty : " " + Content)
            + (string.IsNullOrEmpty(Game) ? string.Empty : " for " + Game);
    }
}
