/*
 * Gathers annotations for a content item. It syncs the local store with the server, merges
 * document annotations with the user's page notes grouped by page, and converts a page note into
 * an annotation item.
 */
using Eureka.Models;
using Eureka.Services;

namespace Eureka.ViewModels;

public static class AnnotationsViewModelHelper
{
	/// <summary>
	/// Perform a sync between the local store and the server.
	/// </summary>
	public static async Task<Result<LocalAnnotations>> SyncAnnotations(Guid contentId, bool isOffline)
	{
		// The local copy is read first so it can be returned when offline or when the download
		// yields nothing.
		var annotations = await FileSystemAnnotationsService.GetLocalAnnotationsAsync(contentId, true);

		if (!isOffline) // only upload or download if online
		{
			// do upload
			var uploadResult = await FileSystemAnnotationsService.UploadPendingAnnotationsAsync(contentId);
			// When upload fails, download is skipped entirely, so server data never replaces
			// annotations still pending upload.
			if (!uploadResult.Succeeded)
			{
				return Result.Failed<LocalAnnotations>("Failed to upload the annotations on your device. The latest annotations from the server will not be downloaded until the upload succeeds.\nReason: " + uploadResult.Message);
			}

			// do download
			var downloadResult = await FileSystemAnnotationsService.DownloadAnnotationsAsync(contentId);
			// A successful download with a null value keeps the local copy and still returns
			// success.
			if (downloadResult.Succeeded && downloadResult.Value != null)
			{
				annotations = downloadResult.Value;
			}
			else if (!downloadResult.Succeeded)
			{
				// The message tells the user whether a local copy exists to fall back on; in
				// either case the result is failed.
				if (!annotations.AnnotationsExist())
				{
					return Result.Failed<LocalAnnotations>("Failed to download your annotations for this document.");
				}
				return Result.Failed<LocalAnnotations>("Failed to download your annotations for this document. A local copy will be be used instead.");
			}
		}

		return Result.Succeeded(annotations);
	}

	public static async Task<List<AnnotationGroup>> LoadAnnotations(Guid contentId, List<AnnotationItem> documentAnnotations)
	{
		// Copied so that AddRange leaves the caller's list unchanged.
		var annotations = new List<AnnotationItem>(documentAnnotations);

		var userAnnotations = await FileSystemAnnotationsService.GetDocumentNotes(contentId);

		annotations.AddRange(userAnnotations.PageNotes.Select(pn => pn.ToAnnotationItem()));

		// Example: items on pages 3, 1 and 3 become two groups, page 1 first, then page 3 holding
		// two items.
		return annotations.GroupBy(a => a.PageNumber)
						  .OrderBy(g => g.Key)
						  .Select(group => new AnnotationGroup(group.Key, group))
						  .ToList();
	}

	public static AnnotationItem ToAnnotationItem(this PageNote pageNote)
	{
		// Leading whitespace is trimmed from the note. ModifiedDate is the edit time converted to
		// local time and formatted with the current culture's default DateTime format.
		return new AnnotationItem {
			Id = pageNote.Id,
			AnnotationType = AnnotationType.PageNote,
			PageNumber = pageNote.PageNumber,
			Name = pageNote.Note.TrimStart(),
			ModifiedDate = $"{pageNote.EditDate.ToLocalTime()}"
		};
	}
}
