/*
 * An annotation record with an ID, page number and contents, and a type held as text rather than
 * as an AnnotationType.
 */
using System.Text.Json;

namespace Eureka.Services
{
    public class WebAnnotationItem
    {
        public string id { get; set; }
        public int pageNumber { get; set; }
        public string contents { get; set; }
        public string annotationType { get; set; }
    }
}
