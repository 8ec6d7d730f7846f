/*
 * Edits one bookmark's name and colour flag. Init binds the dialog to the bookmark's context and
 * shows the sprite for its stored flag. The colour buttons only change mColorIndex and the
 * sprites. Every way of closing sends the flag to the server and to the local context, and
 * accepting also sends the name. Init must run first, since closing uses the controller and
 * context it sets.
 */
namespace Game.UIControllers.Bookmarks
{
	using System;
	using System.Text;
	using global::Game.Controllers.Base;
	using global::Game.Entity;
	using global::Game.Utils;
	using Lib.Engine.GameData;
	using Lib.Engine.UIManagement;
	using UnityEngine;

	public class RenameBookmarkController : DialogController
	{
		private const int COLOR_GREY = 1;
		private const int COLOR_GOLD = 2;
		private const int COLOR_TEAL = 3;
		private const int COLOR_RED = 4;
		private const int COLOR_BLUE = 5;

		public UILabel mUILabel = null;
		public UIInput mBookmarkNameInput = null;
		private BaseBookmarkController mController = null;
		public UISprite mGrey;
		public UISprite mBlue;
		public UISprite mGold;
		public UISprite mTeal;
		public UISprite mRed;
		private ContextNode mContext;
		/// <summary>
		/// -1 matches no colour constant, so no sprite is enabled unless a flag is read or chosen.
		/// </summary>
		private int mColorIndex = -1;

		protected override void Awake()
		{
			base.Awake();
			// Each typed character is passed to the profanity filter, and the character it returns
			// is what gets used.
			mBookmarkNameInput.onValidate += BookmarkNameValidate;
		}

		void Start()
		{

		}

		void Update()
		{

		}

		public void Init(BaseBookmarkController controller)
		{
			gameObject.SetContext("instances.base." + controller.Id);

			mController = controller;
			mContext = Context.Root.Get("instances.base." + mController.Id);
			mContext.TryGetValue("flag", out mColorIndex);

			OnColorUpdate();

		}

		public void CloseClick()
		{
			LogColorChanges();
			OnCloseClick();
		}

		public override void BackButtonClose()
		{
			LogColorChanges();
			base.BackButtonClose();
		}

		public void OnAcceptChangeClick()
		{
			if (IsNameLegal())
			{
				RootView.Inst.BaseComms.Property(mController.Id, "name", TextFieldString());
			}
			else
			{
				// A blank or whitespace-only name is replaced by the processed untitled-bookmark
				// string.
				RootView.Inst.BaseComms.Property(mController.Id, "name", Context.Root.Process("[/s.untitled_bookmark]"));
			}
			LogColorChanges();
			Close();
		}

		private void LogColorChanges()
		{
			// The flag is sent on every close, even when the colour did not change.
			RootView.Inst.BaseComms.Property(mController.Id, "flag", mColorIndex.ToString());
			mContext["flag"] = mColorIndex;
		}

		public void OnColorChangeGrey()
		{
			mColorIndex = COLOR_GREY;
			OnColorUpdate();
		}

		public void OnColorChangeBlue()
		{
			mColorIndex = COLOR_BLUE;
			OnColorUpdate();
		}

		public void OnColorChangeRed()
		{
			mColorIndex = COLOR_RED;
			OnColorUpdate();
		}

		public void OnColorChangeTeal()
		{
			mColorIndex = COLOR_TEAL;
			OnColorUpdate();
		}

		public void OnColorChangeGold()
		{
			mColorIndex = COLOR_GOLD;
			OnColorUpdate();
		}

		private void OnColorUpdate()
		{
			// Exactly one sprite is enabled for flags 1 to 5, and none for any other value.
			mGrey.enabled = mColorIndex == COLOR_GREY;
			mGold.enabled = mColorIndex == COLOR_GOLD;
			mTeal.enabled = mColorIndex == COLOR_TEAL;
			mRed.enabled = mColorIndex == COLOR_RED;
			mBlue.enabled = mColorIndex == COLOR_BLUE;
		}

		protected override void OnTaldevexDestroy()
		{
			if(mUILabel != null)
			{
				NGUITools.Destroy(mUILabel);
			}
			mUILabel = null;
			mController = null;
			base.OnTaldevexDestroy();
			// Unsubscribed here to match the subscription made in Awake.
			mBookmarkNameInput.onValidate -= BookmarkNameValidate;
		}

		private bool IsNameLegal()
		{
			return TextFieldString() != string.Empty;
		}

		private string TextFieldString()
		{
			// Reads the label text rather than the input's value, and trims it so spaces alone
			// count as empty.
			string val = mUILabel.text;
			return val.Trim();
		}


		private char BookmarkNameValidate(StringBuilder text, int charIndex, char addedChar)
		{
			return ProfanityFilter.Inst.ValidateBookmarkNameCharacter(text, charIndex, addedChar);
		}

	}
}
