/*
 * A WebView subclass with an empty constructor and no added members.
 */
namespace Eureka.Controls;

public class HardenedWebView : WebView
{
    public HardenedWebView()
    {
    }
}
