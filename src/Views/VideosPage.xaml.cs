/*
 * Shows a grouped list of videos bound to a view model that is created once with the page, and
 * forwards appearing and disappearing to it. When an id has been left in the shared service field,
 * appearing consumes it, reloads, then refreshes and centers the matching video.
 */
namespace Eureka.Views;

using Microsoft.Maui.Controls;
using System.Threading.Tasks;
using Eureka.Services;
using Eureka.ViewModels;
using System.Linq;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class VideosPage : ContentPage
{
	private readonly VideosViewModel _vm = new();

	public VideosPage()
	{
		InitializeComponent();
		VideosCollection.GroupHeaderTemplate = CreateGroupHeaderTemplate();
		VideosCollection.ItemTemplate = new DataTemplate(CreateVideoCard);
		BindingContext = _vm;
	}

	protected override async void OnAppearing()
	{
		base.OnAppearing();
		
		var targetId = AppShellDataService.LastActiveVideoDbId;
		// Cleared before any await, so a later appearance without a new id takes the plain reload
		// branch and does not scroll again.
		AppShellDataService.LastActiveVideoDbId = null;
		if (targetId.HasValue)
		{
			await _vm.OnAppearing();
			
			// Give collection some time to initialize and render if needed
			await Task.Delay(150);
			
			var targetItem = _vm.FilteredVideoGroups
				.SelectMany(g => g)
				.FirstOrDefault(v => v.DrmVideo.VideoDbId == targetId.Value);
				
			// When no video in the filtered groups has the id, the list stays where it is.
			if (targetItem != null)
			{
				// Refresh download state first to ensure we get correct button availability
				targetItem.RefreshDownloadState();
				
				// Scroll to item
				VideosCollection.ScrollTo(targetItem, null, ScrollToPosition.Center, true);
			}
		}
		else
		{
			await _vm.OnAppearing();
		}
	}

	private void OnSearchBarSearchPressed(object sender, EventArgs e)
	{
		if (sender is SearchBar searchBar)
		{
			// Removing focus ends editing, which normally hides the on-screen keyboard once a
			// search is submitted.
			searchBar.Unfocus();
		}
	}

	protected override void OnDisappearing()
	{
		base.OnDisappearing();

		_vm.OnDisappearing();
	}
}
