/*
 * Holds the application's saved options as one object that XmlSerializer reads and writes. Window
 * geometry and a few flags are attributes on the root element, and everything else is a child
 * element or a wrapped list. Deserialization starts from the parameterless constructor and
 * overwrites only the members found in the XML. Each initializer below is therefore the value a
 * file lacking that entry ends up with, and members without one fall back to false, zero or null.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Calvomex.ModManager.Models
{
    /// <summary>
    /// Members marked XmlAttribute are stored on the root element itself and the rest as child
    /// elements. The XML name given in each attribute, not the property name, is what matches
    /// values in saved files.
    /// </summary>
    public class OptionsConfig
    {
        [XmlAttribute("IsMaximized")]
        public bool IsMaximized { get; set; }

        [XmlElement("DeveloperMode")]
        public bool DeveloperMode { get; set; }

        [XmlAttribute("ClientSelected")]
        public bool ClientSelected { get; set; }

        [XmlAttribute("SelectedPanelWidth")]
        public double SelectedPanelWidth { get; set; }

        [XmlElement("CleanInstallConfigs")]
        public bool CleanInstallConfigs { get; set; }

        [XmlElement("LegacyMigrationOffered")]
        public bool LegacyMigrationOffered { get; set; }

        /// <summary>
        /// This has no initializer, so a file without LastMessageId leaves it null rather than
        /// empty, unlike the strings further down that start as an empty string.
        /// </summary>
        [XmlElement("LastMessageId")]
        public string LastMessageId { get; set; }

        [XmlElement("SearchJumpMode")]
        public bool SearchJumpMode { get; set; }

        [XmlElement("UseSystemAccent")]
        public bool UseSystemAccent { get; set; }

        [XmlElement("ShowAllCategories")]
        public bool ShowAllCategories { get; set; }

        [XmlElement("MinimizeToTray")]
        public bool MinimizeToTray { get; set; }

        [XmlElement("MinimizeOnPlay")]
        public bool MinimizeOnPlay { get; set; }

        [XmlElement("AutoUpdateMods")]
        public bool AutoUpdateMods { get; set; }

        [XmlElement("ShareStatistics")]
        public bool ShareStatistics { get; set; }

        [XmlElement("NewBaselineDone")]
        public bool NewBaselineDone { get; set; }

        /// <summary>
        /// This stays null until some value is stored in it, because the class itself assigns none.
        /// </summary>
        [XmlElement("InstallationId")]
        public string InstallationId { get; set; }

        [XmlElement("StarterPresetsGiven")]
        public bool StarterPresetsGiven { get; set; }

        [XmlElement("StarterPresetsDone")]
        public bool StarterPresetsDone { get; set; }

        /// <summary>
        /// Left and Top start as NaN, not 0, so an absent position differs from a real one at 0;
        /// NaN round-trips through XML as the text NaN.
        /// </summary>
        [XmlAttribute("Left")]
        public double Left { get; set; } = double.NaN;

        [XmlAttribute("Top")]
        public double Top { get; set; } = double.NaN;

        /// <summary>
        /// Without Width and Height attributes, the window size comes out as 1280 by 800.
        /// </summary>
        [XmlAttribute("Width")]
        public double Width { get; set; } = 1280d;

        [XmlAttribute("Height")]
        public double Height { get; set; } = 800d;

        [XmlElement("Theme")]
        public string Theme { get; set; } = "Dark";

        [XmlElement("TestCatalog")]
        public string TestCatalog { get; set; } = string.Empty;

        [XmlElement("LastPreset")]
        public string LastPreset { get; set; } = "";

        [XmlElement("LastCacheWarning")]
        public string LastCacheWarning { get; set; } = "";

        [XmlElement("LastUpdateCheck")]
        public string LastUpdateCheck { get; set; } = "";

        [XmlElement("UiScale")]
        public double UiScale { get; set; } = 1d;

        [XmlElement("FailedUpdateVersion")]
        public string FailedUpdateVersion { get; set; } = "";

        /// <summary>
        /// This is saved as the ModListStars attribute, so changing that XML name would make
        /// existing files fall back to 340.
        /// </summary>
        [XmlAttribute("ModListStars")]
        public double ModListWidth { get; set; } = 340d;

        [XmlAttribute("PreviewStars")]
        public double PreviewStars { get; set; } = 7d;

        /// <summary>
        /// Bools initialized to true, like this one, come out true when a file lacks their element,
        /// so any file without the entry turns the option on.
        /// </summary>
        [XmlElement("CleanInstall")]
        public bool CleanInstall { get; set; } = true;

        [XmlElement("AccentChoice")]
        public string AccentChoice { get; set; } = "Orange";

        [XmlElement("ShowCategoryNames")]
        public bool ShowCategoryNames { get; set; } = true;

        [XmlElement("ShowSelectedPanel")]
        public bool ShowSelectedPanel { get; set; } = true;

        [XmlElement("LastReportSentUtc")]
        public string LastReportSentUtc { get; set; } = "";

        [XmlElement("AutoUpdateApp")]
        public bool AutoUpdateApp { get; set; } = true;

        [XmlElement("AutoHideScrollbars")]
        public bool AutoHideScrollbars { get; set; } = true;

        [XmlElement("StatsClientId")]
        public string StatsClientId { get; set; } = "";

        [XmlElement("LastCustomModsDir")]
        public string LastCustomModsDir { get; set; } = "";

        /// <summary>
        /// An absent KnownModNames element leaves this empty list in place, so readers never get
        /// null here from a missing wrapper.
        /// </summary>
        [XmlArray("KnownModNames")]
        [XmlArrayItem("Mod")]
        public List<NamedMod> KnownModNames { get; set; } = new List<NamedMod>();

        /// <summary>
        /// Each RemovedMod becomes a Mod child of a RemovedMods wrapper; KnownModNames and
        /// ReturnedMods use the same item name Mod, each inside its own wrapper.
        /// </summary>
        [XmlArray("RemovedMods")]
        [XmlArrayItem("Mod")]
        public List<RemovedMod> RemovedMods { get; set; } = new List<RemovedMod>();

        /// <summary>
        /// Each entry is saved as the mod id in its own Id element, with the client as an
        /// attribute.
        /// </summary>
        [XmlArray("AnnouncedGone")]
        [XmlArrayItem("Id")]
        public List<ClientMark> AnnouncedGone { get; set; } = new List<ClientMark>();

        [XmlElement("ReportContact")]
        public string ReportContact { get; set; } = "";

        /// <summary>
        /// Counted in minutes; a file without this element gives 30.
        /// </summary>
        [XmlElement("AutoUpdateIntervalMinutes")]
        public int AutoUpdateIntervalMinutes { get; set; } = 30;

        /// <summary>
        /// AuthorsPlacement and AuthorsSort stay null when absent, not empty, and
        /// AuthorsSortReversed stays false.
        /// </summary>
        [XmlElement("AuthorsPlacement")]
        public string AuthorsPlacement { get; set; }

        [XmlElement("AuthorsSort")]
        public string AuthorsSort { get; set; }

        [XmlElement("AuthorsSortReversed")]
        public bool AuthorsSortReversed { get; set; }

        /// <summary>The UTC day the environment was last sent with the install counts.</summary>
        [XmlElement("CountedEnvDay")]
        public string CountedEnvDay { get; set; }

        /// <summary>
        /// Each string is written as its own Id element inside CountedMods, and an absent wrapper
        /// leaves the list empty.
        /// </summary>
        [XmlArray("CountedMods")]
        [XmlArrayItem("Id")]
        public List<string> CountedMods { get; set; } = new List<string>();

        [XmlElement("CountedUser")]
        public bool CountedUser { get; set; }

        /// <summary>Null until the first start decides whether the tour is owed.</summary>
        [XmlElement("GuidedTourPending")]
        public bool? GuidedTourPending { get; set; }

        [XmlElement("GuidedTourWelcomeShown")]
        public bool GuidedTourWelcomeShown { get; set; }

        /// <summary>Hand-changed files the player chose to keep, per client.</summary>
        [XmlArray("KeptHandChanged")]
        [XmlArrayItem("File")]
        public List<ClientMark> KeptHandChanged { get; set; } = new List<ClientMark>();

        [XmlArray("ReturnedMods")]
        [XmlArrayItem("Mod")]
        public List<ClientMark> ReturnedMods { get; set; } = new List<ClientMark>();

        [XmlElement("ParallelDownloads")]
        public bool ParallelDownloads { get; set; }

        /// <summary>
        /// PresetsFolder stays null when absent, as do WhatsNewAppSeen and WhatsNewModpackSeen
        /// below.
        /// </summary>
        [XmlElement("PresetsFolder")]
        public string PresetsFolder { get; set; }

        [XmlElement("ShowWhatsNew")]
        public bool ShowWhatsNew { get; set; } = true;

        [XmlElement("WhatsNewAppSeen")]
        public string WhatsNewAppSeen { get; set; }

        [XmlElement("WhatsNewModpackSeen")]
        public string WhatsNewModpackSeen { get; set; }
    }
}
