using System;
using System.Collections.Generic;

namespace Calvomex.ModManager.Services
{
    /// <summary>
    /// The state manifest recorded for a client's mod folders.
    /// Selection falls back to the installed packages when no choice was saved.
    /// </summary>
    public sealed class ManifestState
    {
        public List<string> Installed = new List<string>();
        public string Version = string.Empty;
        public bool Missing;
        public bool Ok = true;
        public string Error = string.Empty;
        /// <summary>The catalog's ContentVersion and game version the last install recorded; empty when none.</summary>
        public string Catalog = string.Empty;
        public string CatalogGame = string.Empty;
        public List<string> SavedSelection;
        /// <summary>The config check round the manifest records; 0 when none.</summary>
        public int ConfigsChecked;
        /// <summary>The ModHub block as read, copied through on the next save.</summary>
        public System.Xml.Linq.XElement ModHubBlock;
        /// <summary>
        /// An empty saved list counts as no choice. Installed is then returned as the same list
        /// instance, so changes made through Selection change Installed.
        /// </summary>
        public List<string> Selection => (SavedSelection == null || SavedSelection.Count == 0) ? Installed : SavedSelection;
    }
}
