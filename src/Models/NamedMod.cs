using System.Xml.Serialization;

namespace Calvomex.ModManager.Models
{
    /// <summary>
    /// Stored as a Mod element under KnownModNames, with Id, Name and the client it was seen on as
    /// attributes.
    /// </summary>
    public class NamedMod
    {
        [XmlAttribute("Id")]
        public string Id { get; set; }

        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlAttribute("Client")]
        public string Client { get; set; }
    }
}
