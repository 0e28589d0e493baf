using System.Collections.Generic;
using System.Linq;

namespace Calvomex.ModManager.Services.Catalog
{
    // A font shipped inside the catalogue bundle.
    public class CatalogFont
    {
        public string File { get; set; }
        public string InstallAs { get; set; }
        public string Name { get; set; }
        public int SizeKb { get; set; }
    }

    // The fonts needed when the selected set matches the condition.
    public class CatalogFontGroup
    {
        /// <summary>
        /// Condition uses the package matching rule on the selected package ids.
        /// </summary>
        public CatalogPackage Condition { get; } = new CatalogPackage();
        public List<CatalogFont> Fonts { get; } = new List<CatalogFont>();

        /// <summary>
        /// The mod ids the condition asks for (Requires and every RequiresAny alternative).
        /// </summary>
        public IEnumerable<string> ModIds => Condition.Requires.Concat(Condition.RequiresAny.SelectMany(ids => ids));

        /// <summary>
        /// True when the selected ids meet the condition, in which case the group's fonts are
        /// needed.
        /// </summary>
        public bool Matches(ISet<string> selectedIds)
        {
            return Condition.Matches(selectedIds);
        }
    }
}
