/*
 * Shapes document notes for XML serialization: each note's text becomes the element content, and
 * its ID, page and edit date become attributes.
 */
using System.Xml.Serialization;

namespace Eureka.Models
{
    public class PageNote
    {
        [XmlAttribute]
        public string Id { get; set; }
        [XmlText]
        public string Note { get; set; }
        [XmlAttribute]
        public int PageNumber { get; set; }
        [XmlAttribute]
        public DateTime EditDate { get; set; }
    }

    public class DocumentNotes
    {
        public List<PageNote> PageNotes { get; set; }
    }
}
