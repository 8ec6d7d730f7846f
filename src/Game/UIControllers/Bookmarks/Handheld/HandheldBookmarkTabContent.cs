/*
 * Handheld variant whose Init only finds the item controller, passes the inherited open-sound
 * parameters to the audio engine and sets item depth, leaving tab button states unchanged.
 */
using Lib.Core.Utils;
using Lib.Engine.Audio;
using UnityEngine;

namespace Game.UIControllers.Bookmarks.Handheld
{
	public class HandheldBookmarkTabContent : BookmarkTabContent
	{
		public override void Init()
		{
			mBookmarkItemController = mBookmarkContainer.GetComponentInChildren<BookmarkItemController>();
			AudioEngine.Inst.Play(mSoundInitParams_BookmarksOpen);
			mBookmarkItemController.Init(NGUITools.CalculateNextDepth(gameObject));
		}

		public override void ShowBookmarks()
		{
			base.ShowBookmarks();
		}
	}
}
