using System.Xml.Serialization;

namespace Calvomex.ModManager.Models
{
    // One client's mark: the client as an attribute, the id as text.
    public class ClientMark
    {
        /// <summary>
        /// Serialized as an XML attribute named Client.
        /// </summary>
        [XmlAttribute("Client")]
        public string Client { get; set; }

        /// <summary>
        /// The id is the element's text content rather than a child element.
        /// </summary>
        [XmlText]
        public string Id { get; set; }

        /// <summary>Set once the player has seen the mark (a returned mod opened from the bell).</summary>
        [XmlAttribute("Seen")]
        public bool Seen { get; set; }
    }
}
