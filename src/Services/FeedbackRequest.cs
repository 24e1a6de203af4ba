/*
 * Carries one page's feedback text with its page number.
 */
using System.Text.Json;

namespace Eureka.Services
{
    public class FeedbackRequest
    {
        public int pageNumber { get; set; }
        public string feedback { get; set; }
    }
}
