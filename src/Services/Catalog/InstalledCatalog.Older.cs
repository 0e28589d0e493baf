using System;

namespace Calvomex.ModManager.Services.Catalog
{
    // What the manager knows about the mods list a client is using.
    public sealed class InstalledCatalog
    {
        public InstalledCatalogKind Kind { get; private set; }

        // Kind == Current or Older: the catalog's id.
        // Kind == Recorded: the id the record mark carries, as written.
        public string Content { get; private set; }

        // Kind == Current or Older: the catalog's game.
        // Kind == Recorded: the game read off the mark.
        public string Game { get; private set; }

        // In this order:
        //   - unknown without a readable head;
        //   - nothing where head is missing, its version disagrees with the
        //     mods folder, or none of the list is installed;
        //   - the catalog's id where the packages were checked and none is behind;
        //   - the id head's mark records;
        //   - the catalog's id as older where the packages are behind.
        public static InstalledCatalog Decide(ManifestState head, string modsFolder, CatalogData catalog, bool checkComplete, bool anyInstalled, bool packagesBehind)
        {
            // Order matters: each later rule assumes the earlier ones did not apply.
            if (head == null || !head.Ok) return Unknown;
            // A head that read fine but reports itself missing means nothing is installed, not
            // unknown.
            if (head.Missing) return Nothing;

            // A mods folder that disagrees with head is on nothing the catalog knows.
            if (!string.IsNullOrEmpty(head.Version) && !string.IsNullOrEmpty(modsFolder) &&
                modsFolder != "?" && !head.Version.Equals(modsFolder, StringComparison.OrdinalIgnoreCase))
                return Nothing;

            // Only a finished check can prove nothing is installed; an unfinished one falls
            // through to the record.
            if (checkComplete && !anyInstalled) return Nothing;

            var current = catalog != null && CatalogVersionText.IsUsable(catalog.ContentVersion);

            // When the catalog id is unusable this falls through to the recorded mark rather than
            // returning.
            if (checkComplete && !packagesBehind)
            {
                if (current)
                    return new InstalledCatalog
                    {
                        Kind = InstalledCatalogKind.Current,
                        Content = catalog.ContentVersion,
                        Game = catalog.GameVersion
                    };
            }

            if (CatalogVersionText.IsUsable(head.Catalog))
                return new InstalledCatalog
                {
                    Kind = InstalledCatalogKind.Recorded,
                    Content = head.Catalog,
                    Game = head.CatalogGame
                };

            // Reached only when head carries no usable mark, so a recorded id takes precedence
            // over Older.
            if (checkComplete && packagesBehind && current)
                return new InstalledCatalog
                {
                    Kind = InstalledCatalogKind.Older,
                    Content = catalog.ContentVersion,
                    Game = catalog.GameVersion
                };

            return Unknown;
        }

        public bool SameAs(InstalledCatalog other)
        {
            // Content is compared exactly but Game ignoring case.
            return other != null && Kind == other.Kind &&
                string.Equals(Content, other.Content, StringComparison.Ordinal) &&
                string.Equals(Game, other.Game, StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString()
        {
            return Kind + (string.IsNullOrEmpty(Content) ? string.Empty : " " + Content) +
                (string.IsNullOrEmpty(Game) ? string.Empty : " for " + Game);
        }

        /// <summary>
        /// Shared instances, so callers may get the same object back from Decide.
        /// </summary>
        public static readonly InstalledCatalog Unknown = new InstalledCatalog { Kind = InstalledCatalogKind.Unknown };
        // Known, and there is nothing installed to speak of.
        private static readonly InstalledCatalog Nothing = new InstalledCatalog { Kind = InstalledCatalogKind.None };
    }
}
