/*
 * Holds a page number and an optional annotation ID to navigate to.
 */
using System.Text.Json;

namespace Eureka.Services
{
    public class NavigateTo
    {
        public int pageNumber { get; set; }
        public string? annotationId { get; set; }    
    }
}
