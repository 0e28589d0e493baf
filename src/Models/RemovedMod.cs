using System.Xml.Serialization;

namespace Calvomex.ModManager.Models
{
    /// <summary>
    /// Stored as a Mod element under RemovedMods, with every value as an attribute. Client is the
    /// game folder the mod went missing from; Seen is set once the bell showed it.
    /// </summary>
    public class RemovedMod
    {
        [XmlAttribute("Id")]
        public string Id { get; set; }

        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlAttribute("Reason")]
        public string Reason { get; set; }

        [XmlAttribute("Client")]
        public string Client { get; set; }

        [XmlAttribute("Seen")]
        public bool Seen { get; set; }
    }
}
