using Eureka.ViewModels;

namespace Eureka.Views;

public partial class VideosPage
{
    public VideosPage()
    {
        InitializeComponent();
        BindingContext = new VideosViewModel();
    }
    void OnSearchBarSearchPressed(object sender, EventArgs e)
    {

        // Dismisses the keyboard once search is submitted; filtering runs through the SearchText
        // binding.
        VideosSearchBar.Unfocus();
    }
}
