using System.Xml.Serialization;

namespace Calvomex.ModManager.Models
{
    /// <summary>
    /// Stored as a Mod element under RemovedMods, with all three values as attributes.
    /// </summary>
    public class RemovedMod
    {
        [XmlAttribute("Id")]
        public string Id { get; set; }

        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlAttribute("Reason")]
        public string Reason { get; set; }
    }
}
