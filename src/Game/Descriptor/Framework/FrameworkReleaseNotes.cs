/*
 * Plain data holders for release-note content: a note with its popup fields and an array of
 * per-language overrides, wrapped in a response type that also carries an error code and paging.
 * GetLocalisedReleaseNotes picks the override for one language out of that array.
 */
using System;
using Lib.Core;

namespace Game.Descriptor.Framework {
	public class FrameworkReleaseNotes : SyviTia
	{
		public int noteId;
		public string popupHeading;
		public string template;
		public string popupTitle;
		public string popupDate;
		public string youtubeCode;
		public string imageLink;
		public string body;
		public string imageButtonText;
		public double eventTime;
		public FrameworkLocalisationObject[] localisation;
	}

	public class FrameworkLocalisationObject : SyviTia {

		public string lang;
		public string popupHeading;
		public string popupTitle;
		public string youtubeCode;
		public string imageLink;
		public string body;
		public string imageButtonText;
	}

	public class FrameworkReleaseNotesDescr : SyviTia {

		public int error;
		public FrameworkReleaseNotes releaseNotes;
		public FrameworkReleaseNotesPaging paging;

		/// <summary>
		/// Returns the first entry whose lang equals language by ordinal, case-sensitive
		/// comparison. Entries with a null or empty lang are skipped, so an empty language never
		/// matches. Returns null when the array is null or nothing matches. releaseNotes itself
		/// must be non-null.
		/// </summary>
		public FrameworkLocalisationObject GetLocalisedReleaseNotes(string language)
		{
			if (releaseNotes.localisation == null) {
				return null;
			}

			for (int i = 0; i < releaseNotes.localisation.Length; i++) {
				if (!String.IsNullOrEmpty (releaseNotes.localisation [i].lang) && releaseNotes.localisation [i].lang == language) {
					return releaseNotes.localisation[i];
				}
			}
			return null;
		}

	}
}
