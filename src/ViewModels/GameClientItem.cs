using Calvomex.ModManager.Services;
using System.ComponentModel;

namespace Calvomex.ModManager.ViewModels
{
    /// <summary>
    /// ViewModel of one game client card on the Clients page.
    /// Holds everything the card displays: display name, path, game
    /// version, region and source platform.
    /// </summary>
    public class GameClientItem : ObservableObject
    {
        private string _displayName;
        /// <summary>Display name, e.g. "World of Tanks EU".</summary>
        public string DisplayName
        {
            get => _displayName;
            set => Set(ref _displayName, value);
        }

        /// <summary>Full filesystem path of the client folder.</summary>
        public string Path { get; set; }

        private string _version;
        /// <summary>Game version, e.g. "WoT 2.4.2.2 HD".</summary>
        public string Version
        {
            get => _version;
            set => Set(ref _version, value);
        }

        private string _region;
        /// <summary>Login server label, e.g. "Wargaming live server EU".</summary>
        public string Region
        {
            get => _region;
            set => Set(ref _region, value);
        }

        /// <summary>Source platform: WGC, Steam or WGC360.</summary>
        public string Source { get; set; }

        /// <summary>Pack URI of the icon matching Source.</summary>
        public string IconSource
        {
            get
            {
                // A null or unrecognized Source falls through to the WGC icon. Source has no
                // change notification, so it must be set before the card binds IconSource.
                switch (Source)
                {
                    case "Steam":
                        return "pack://application:,,,/Resources/Images/source_steam.png";
                    case "WGC360":
                        return "pack://application:,,,/Resources/Images/source_360.png";
                    default:
                        return "pack://application:,,,/Resources/Images/source_wgc.png";
                }
            }
        }

        private bool _isActive;
        /// <summary>True when this client is the manager's currently selected client.</summary>
        public bool IsActive
        {
            get => _isActive;
            set
            {
                // ShowInstalledPanel is computed from IsActive, so it is re-raised here, but only
                // when Set reports an actual change.
                if (Set(ref _isActive, value)) OnPropertyChanged(nameof(ShowInstalledPanel));
            }
        }

        /// <summary>
        /// Panel visibility: the client is active and there is something to delete.
        /// </summary>
        public bool ShowInstalledPanel => IsActive && CanDeleteAll;

        private bool _isExpanded;
        /// <summary>True when the quick menu button below this card is toggled on.</summary>
        public bool IsExpanded
        {
            get => _isExpanded;
            set => Set(ref _isExpanded, value);
        }
		
		private bool _isDeleting;
        /// <summary>True while this client's mods are being deleted.</summary>
        public bool IsDeleting
        {
            get => _isDeleting;
            set
            {
                // ShowRowButtons reads the backing field, so it has to be notified alongside
                // IsDeleting.
                if (Set(ref _isDeleting, value)) OnPropertyChanged(nameof(ShowRowButtons));
            }
        }

        /// <summary>Set/join buttons are visible only when not deleting.</summary>
        public bool ShowRowButtons => !_isDeleting;
		
		private double _deletePercent;
        /// <summary>Deletion progress (0-100) shown in the card while removing mods.</summary>
        public double DeletePercent
        {
            get => _deletePercent;
            set => Set(ref _deletePercent, value);
        }

        /// <summary>
        /// Starts empty rather than null so the bound labels show nothing before the first deletion
        /// step.
        /// </summary>
        private string _deleteText = string.Empty;
        /// <summary>Current deletion step label, e.g. "3 of 7".</summary>
        public string DeleteText
        {
            get => _deleteText;
            set => Set(ref _deleteText, value);
        }

        private string _deleteCount = string.Empty;
        /// <summary>Running mod count shown next to the progress bar (e.g. "134 (5.2 GB)").</summary>
        public string DeleteCount
        {
            get => _deleteCount;
            set => Set(ref _deleteCount, value);
        }

        private int _modsCount;
        /// <summary>Number of manager-installed mod entries on this client.</summary>
        public int ModsCount
        {
            get => _modsCount;
            set
            {
                if (Set(ref _modsCount, value))
                {
                    OnPropertyChanged(nameof(ModsInfo));
                    OnPropertyChanged(nameof(HasMods));
                    // CanDeleteAll and ShowInstalledPanel both depend on HasMods, so they go stale
                    // without this call.
                    NotifyDeletable();
                }
            }
        }

        private string _installedText = string.Empty;
        /// <summary>Localized "Installed " prefix shown above the mod count.</summary>
        public string InstalledText
        {
            get => _installedText;
            set => Set(ref _installedText, value);
        }

        /// <summary>
        /// Delete-all button enabled state. Enabled when there are mods, or —
        /// in a clean install — foreign files that block folder deletion.
        /// </summary>
        public bool CanDeleteAll => HasMods || (CleanInstall && HasForeign);

        private bool _cleanInstall;
        /// <summary>
        /// Mirrors the setting "Remove all files on mod delete". When set,
        /// Delete All is clickable even if this client has no mods of its own.
        /// </summary>
        public bool CleanInstall
        {
            get => _cleanInstall;
            set
            {
                // CleanInstall can enable Delete All on its own, so the derived flags are
                // refreshed here too.
                if (Set(ref _cleanInstall, value)) NotifyDeletable();
            }
        }

        /// <summary>
        /// Every setter whose value feeds CanDeleteAll must call this. ShowInstalledPanel is
        /// included because it is built on CanDeleteAll.
        /// </summary>
        private void NotifyDeletable()
        {
            OnPropertyChanged(nameof(CanDeleteAll));
            OnPropertyChanged(nameof(ShowInstalledPanel));
        }

        private long _modsBytes;
        /// <summary>Combined size in bytes of the installed mods.</summary>
        public long ModsBytes
        {
            get => _modsBytes;
            set
            {
                // ModsInfo combines ModsCount and ModsBytes, so each of their setters raises it.
                if (Set(ref _modsBytes, value)) OnPropertyChanged(nameof(ModsInfo));
            }
        }

        /// <summary>Mod count with the total size, e.g. "12 (1.5 GB)".</summary>
        public string ModsInfo => ModsCount + " (" + Downloader.FormatSize(ModsBytes) + ")";

        /// <summary>True when the client has at least one installed mod.</summary>
        public bool HasMods => ModsCount > 0;

        private int _foreignCount;
        /// <summary>
        /// Number of files in the client's Mods folders not installed by the
        /// manager — the player's own or other managers' mods.
        /// </summary>
        public int ForeignCount
        {
            get => _foreignCount;
            set
            {
                if (Set(ref _foreignCount, value))
                {
                    OnPropertyChanged(nameof(ForeignInfo));
                    OnPropertyChanged(nameof(HasForeign));
                    // With CleanInstall set and no mods of its own, going from 0 to 3 foreign
                    // files enables Delete All, while CleanInstall off leaves it disabled.
                    NotifyDeletable();
                }
            }
        }

        /// <summary>Foreign-file badge text, taken from the application resources.</summary>
        public string ForeignInfo
        {
            get
            {
                // The fallback text is used when there is no running Application or the resource
                // is not a string. A resource may only use the {0} placeholder. The text is
                // re-raised only when ForeignCount changes, not when resources change.
                return string.Format(
                    System.Windows.Application.Current?.TryFindResource("Clients.ForeignFiles") as string
                        ?? "Other files: {0}", ForeignCount);
            }
        }

        /// <summary>True when the folder contains files the manager did not install.</summary>
        public bool HasForeign => ForeignCount > 0;
    }
}
