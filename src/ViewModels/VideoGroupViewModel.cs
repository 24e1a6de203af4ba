using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using Microsoft.Maui.Controls;

namespace Eureka.ViewModels
{
	/// <summary>
	/// One collapsible expansion section that shows a list of videos matching `SeminarTitle` (which ends up being {Product Line}: {Month})
	/// Inherits <see cref="ObservableCollection{T}"/> and may only show some of its videos in a filtered view.
	/// </summary>
	public class VideoGroupViewModel : ObservableCollection<VideoItemViewModel>
	{
		private readonly VideosViewModel _parent;
		private readonly List<VideoItemViewModel> _allItems;
		private bool _isExpanded;

		public string SeminarTitle { get; }

		public string VideoCountDisplay => $"{_allItems.Count} video{(_allItems.Count == 1 ? "" : "s")}";

		public string GroupExpirationDisplay
		{
			get
			{
				// Throws if the group has no items; the label shows the earliest expiry in the
				// group in local time.
				var earliest = _allItems.Min(i => i.DrmVideo.Expiration);
				return "Expires " + earliest.ToLocalTime().ToString("MMM d, yyyy");
			}
		}

		public ICommand ToggleExpandedCommand { get; }

		public bool HasDownloaded => _allItems.Any(i => i.IsDownloaded);

		public bool IsExpanded
		{
			get => _isExpanded;
			set
			{
				if (_isExpanded == value)
				{
					return;
				}

				_isExpanded = value;

				// remember the user's instinct for next time the page is built fresh.
				_parent.SetExpanded(SeminarTitle, value);

				OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsExpanded)));
				OnPropertyChanged(new PropertyChangedEventArgs(nameof(ChevronGlyph)));

				// VideosViewModel decides what to materialize into the base collection.
				_parent.RebuildFilteredGroups();
			}
		}

		public string ChevronGlyph => IsExpanded ? Eureka.Services.FontAwesomeIcons.ChevronDown : Eureka.Services.FontAwesomeIcons.ChevronRight;

		public VideoGroupViewModel(
			string seminarTitle,
			IEnumerable<VideoItemViewModel> items,
			VideosViewModel parent,
			bool initialExpanded)
		{
			SeminarTitle = seminarTitle ?? string.Empty;
			_parent = parent;

			// We intentionally capture a snapshot list so the group's base collection
			// is a stable view over a filtered subset, not the live parent list.
			_allItems = items.ToList();

			_isExpanded = initialExpanded;

			ToggleExpandedCommand = new Command(() => IsExpanded = !IsExpanded);

			// A collapsed group starts empty and only its AllItems list holds the rows.
			if (_isExpanded)
			{
				foreach (var item in _allItems)
				{
					Add(item);
				}
			}
		}

		/// <summary>
		/// The full set of video rows behind this group regardless of what's currently
		/// materialized in the base collection. Used by the filter path so we can
		/// temporarily populate a filtered view without losing the original.
		/// </summary>
		public IReadOnlyList<VideoItemViewModel> AllItems => _allItems;
	}
}
