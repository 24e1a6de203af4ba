/*
 * Builds the data template for seminar group headers: one Grid row of four labels bound to a
 * VideoGroupViewModel, plus a tap gesture that runs the group's toggle command. Every binding
 * resolves against the header's BindingContext, so each group item must be a VideoGroupViewModel.
 */
using Eureka.ViewModels;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Eureka.Views;

public partial class VideosPage : ContentPage
{
	/// <summary>
	/// Builds the header shown above each seminar group: a chevron, the seminar title,
	/// the number of videos and the group's expiration. Tapping it toggles the group.
	/// </summary>
	private static DataTemplate CreateGroupHeaderTemplate() => new DataTemplate(() =>
	{
		var chevron = new Label { VerticalOptions = LayoutOptions.Center };
		chevron.SetBinding(Label.TextProperty, static (VideoGroupViewModel group) => group.ChevronGlyph);

		var title = new Label { FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center };
		title.SetBinding(Label.TextProperty, static (VideoGroupViewModel group) => group.SeminarTitle);

		var count = new Label { VerticalOptions = LayoutOptions.Center };
		count.SetBinding(Label.TextProperty, static (VideoGroupViewModel group) => group.VideoCountDisplay);

		var expiration = new Label { VerticalOptions = LayoutOptions.Center };
		expiration.SetBinding(Label.TextProperty, static (VideoGroupViewModel group) => group.GroupExpirationDisplay);

		// Column 1 is Star, so the title takes the leftover width while the chevron, count and
		// expiration size to their content.
		var header = new Grid
		{
			ColumnSpacing = 8,
			Padding = new Thickness(8, 4),
			ColumnDefinitions =
			{
				new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Auto),
				new ColumnDefinition(GridLength.Auto)
			}
		};
		header.Add(chevron, 0, 0);
		header.Add(title, 1, 0);
		header.Add(count, 2, 0);
		header.Add(expiration, 3, 0);

		// The recognizer sits on the Grid, so a tap anywhere on the header row toggles the group,
		// not only a tap on one label.
		var tap = new TapGestureRecognizer();
		tap.SetBinding(TapGestureRecognizer.CommandProperty, static (VideoGroupViewModel group) => group.ToggleExpandedCommand);
		header.GestureRecognizers.Add(tap);

		return header;
	});
}
