using System.Collections.Generic;

namespace Calvomex.ModManager.ViewModels
{
    /// <summary>
    /// One release of the modpack or of the app, as the What's new window and the Updates
    /// section show it: a title, its date and the labelled lists of changes.
    /// </summary>
    public class ChangelogEntry
    {
        public string Title { get; set; }
        public string Date { get; set; }
        public List<ChangelogGroup> Groups { get; set; } = new();
    }
}
