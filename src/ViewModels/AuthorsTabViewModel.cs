using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Calvomex.ModManager.Services;

namespace Calvomex.ModManager.ViewModels
{
    /// <summary>A game client offered as a copy target.</summary>
    public sealed class CopyTargetItem
    {
        public GameClientItem Client { get; set; }
        public string Detail { get; set; }
        public bool IsEnabled { get; set; }
    }

    /// <summary>One credited author in the Authors tab; the categories stay empty until the row is expanded.</summary>
    public sealed class AuthorEntry : ObservableObject
    {
        private bool _isShown = true;
        private bool _isExpanded;

        public bool IsShown { get => _isShown; set => Set(ref _isShown, value); }

        public string Key { get; set; }
        public string Name { get; set; }
        public int Rank { get; set; }
        public int ModCount { get; set; }
        /// <summary>
        /// Zero shows as empty text rather than "0".
        /// </summary>
        public string ModCountText => ModCount > 0 ? ModCount.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) : string.Empty;
        public long Installs { get; set; }
        public bool HasInstalls { get; set; }
        /// <summary>
        /// Without HasInstalls the text stays empty, even when Installs is 0, so an unknown count
        /// is not shown as a number.
        /// </summary>
        public string InstallsText => HasInstalls ? ModItem.ShortCount(Installs) : string.Empty;
        public List<ModItem> Mods { get; } = new();
        public bool HasMods => Mods.Count > 0;
        public List<EditionAuthorWork> EditionWork { get; } = new();
        public bool HasEditionWork => EditionWork.Count > 0;
        public string EditionCountText => EditionWork.Count.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
        public long EditionDownloads { get; set; }
        public bool HasEditionDownloads { get; set; }
        public string EditionDownloadsText => HasEditionDownloads ? ModItem.ShortCount(EditionDownloads) : string.Empty;
        public ObservableCollection<AuthorCategoryLine> Categories { get; } = new();
        public string MoreCategoriesText { get; set; }
        public bool HasMoreCategories => !string.IsNullOrEmpty(MoreCategoriesText);
        /// <summary>
        /// Called at most when expanding with no categories; it is expected to fill Categories and
        /// then call NotifyDetails.
        /// </summary>
        internal Action<AuthorEntry> Fill { get; set; }

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                // Categories are filled only on first expansion; if Fill adds none, it runs again
                // on every later expansion.
                if (value && Categories.Count == 0)
                {
                    Fill?.Invoke(this);
                }
                // Fill runs before the flag changes so the categories are present when the
                // expanded view appears.
                Set(ref _isExpanded, value);
            }
        }

        /// <summary>Raises change notifications for the text about further categories.</summary>
        public void NotifyDetails()
        {
            OnPropertyChanged(nameof(MoreCategoriesText));
            OnPropertyChanged(nameof(HasMoreCategories));
        }
    }

    /// <summary>One category inside an expanded author row.</summary>
    public sealed class AuthorCategoryLine
    {
        public string Header { get; set; }
        public List<AuthorModLine> Mods { get; } = new();
        public string MoreText { get; set; }
        public bool HasMore => !string.IsNullOrEmpty(MoreText);
    }

    public sealed class AuthorModLine
    {
        public string Name { get; set; }
        public bool HasInstalls { get; set; }
        public string InstallsText { get; set; }
    }

    /// <summary>A piece of work credited to an author, with its download count when known.</summary>
    public sealed class EditionAuthorWork
    {
        public string Author { get; set; }
        public string Name { get; set; }
        public string Group { get; set; }
        public long? Downloads { get; set; }
    }

    /// <summary>Selection changes waiting to be applied to a client.</summary>
    public sealed class EditionPending
    {
        public int Installs { get; set; }
        public int Removals { get; set; }
        public long DownloadBytes { get; set; }
        public int Updates { get; set; }
        public long UpdateBytes { get; set; }
        /// <summary>A file could not be sized: DownloadBytes/UpdateBytes are missing some mods.</summary>
        public bool DownloadSizeUnknown { get; set; }
        public bool UpdateSizeUnknown { get; set; }

        public List<string> InstallNames { get; set; } = new();
        public List<string> RemoveNames { get; set; } = new();
        /// <summary>
        /// Built only when asked for, so the review rows are not produced until they are shown.
        /// </summary>
        public Func<List<SelectionReviewRow>> Rows { get; set; }
        /// <summary>
        /// Updates alone do not count as changes; HasWork includes them.
        /// </summary>
        public bool HasChanges => Installs + Removals > 0;
        public bool HasWork => HasChanges || Updates > 0;

        /// <summary>Whether the staged amounts and names are the same as the other's.</summary>
        internal bool SameAs(EditionPending other) => other != null
            && Installs == other.Installs && Removals == other.Removals
            && DownloadBytes == other.DownloadBytes && Updates == other.Updates && UpdateBytes == other.UpdateBytes
            && DownloadSizeUnknown == other.DownloadSizeUnknown && UpdateSizeUnknown == other.UpdateSizeUnknown
            && InstallNames.SequenceEqual(other.InstallNames) && RemoveNames.SequenceEqual(other.RemoveNames);
    }

    /// <summary>One entry in the list of what is new for a client.</summary>
    public sealed class EditionNewEntry : ObservableObject
    {
        private bool _isUnread;

        public string Key { get; set; }
        public string Name { get; set; }
        public string Detail { get; set; }

        public bool IsUnread { get => _isUnread; set => Set(ref _isUnread, value); }
    }

    /// <summary>One line of the review of what a selection does to the client.</summary>
    public sealed class SelectionReviewRow
    {
        public SelectionReviewKind ChangeKind { get; set; }
        public bool IsHeading { get; set; }
        public string Kind { get; set; }
        public string Path { get; set; }
        public string Before { get; set; }
        public string After { get; set; }
        /// <summary>Set when the mod is known online, so its page can be opened from the review.</summary>
        public ModItem? Mod { get; set; }
        public string? ShowKey { get; set; }
        /// <summary>
        /// A row can be opened by its online mod or by a key alone.
        /// </summary>
        public bool CanShow => Mod is not null || ShowKey is not null;
        public bool HasOptionChange => ChangeKind is SelectionReviewKind.Option;
        /// <summary>
        /// Only meaningful for option rows; for example "Off → On".
        /// </summary>
        public string OptionChange => Before + " → " + After;
    }

    /// <summary>One list being compared against the client.</summary>
    public sealed class ComparisonSelection
    {
        public string Name { get; set; }
        /// <summary>
        /// Ids match regardless of case, so the same mod id in different casing counts once.
        /// </summary>
        public HashSet<string> Ids { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<string> Unknown { get; } = new();
        public int UnknownCodeEntries { get; set; }
        /// <summary>
        /// Entries given as codes that could not be resolved are counted without names, so they are
        /// added to the count of unknown names.
        /// </summary>
        public int UnknownCount => Unknown.Count + UnknownCodeEntries;
    }

    public class ChangelogGroup
    {
        public string Label { get; set; }
        public List<string> Items { get; set; } = new();
    }
}
