using System.Collections.Generic;

namespace Calvomex.ModManager.Services.Catalog
{
    // One release of the app, as the catalogue bundle describes it for the user.
    public class AppChangeEntry
    {
        public string Id { get; set; }
        public string Title { get; set; }
        /// <summary>
        /// Kept as text, just as the bundle gives it; nothing here parses it.
        /// </summary>
        public string Released { get; set; }

        public List<AppChangeGroup> Groups { get; } = new List<AppChangeGroup>();
    }

    /// <summary>
    /// A labelled list of change lines within one release.
    /// </summary>
    public class AppChangeGroup
    {
        public string Label { get; set; }
        public List<string> Items { get; } = new List<string>();
    }
}
