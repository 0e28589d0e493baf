using System.Xml.Serialization;

namespace Calvomex.ModManager.Models
{
    /// <summary>
    /// Stored as a Mod element under KnownModNames, with Id and Name as attributes.
    /// </summary>
    public class NamedMod
    {
        [XmlAttribute("Id")]
        public string Id { get; set; }

        [XmlAttribute("Name")]
        public string Name { get; set; }
    }
}
