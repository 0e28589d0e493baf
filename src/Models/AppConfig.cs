using System.Collections.Generic;

namespace Calvomex.ModManager.Models
{
    /// <summary>
    /// The settings file's root, read and written by XmlSerializer. Language stays null until the
    /// first run picks one.
    /// </summary>
    public class AppConfig
    {
        public OptionsConfig Options { get; set; } = new OptionsConfig();

        public string Language { get; set; }

        public List<ClientConfig> Clients { get; set; } = new List<ClientConfig>();

        public List<string> SeenPackages { get; set; } = new List<string>();

        public List<string> ClearedPackages { get; set; } = new List<string>();

        public List<string> CollapsedGroups { get; set; } = new List<string>();

        public List<string> CollapsedMods { get; set; } = new List<string>();

        public List<string> HiddenNotices { get; set; } = new List<string>();
    }

    /// <summary>
    /// One known game client: its folder, whether it is the active one, and where it was found.
    /// </summary>
    public class ClientConfig
    {
        public string Path { get; set; }

        public bool IsActive { get; set; }

        public string Source { get; set; }
    }
}
