/*
 * Drives a single chat row: the component holds the row's widget references and message state, and
 * the nested controller classes fill them in and handle the row's clicks. A controller is bound
 * with Init, attaches itself to a row in SetupRow, and then lays the row out with SetData, which
 * refreshes the text, then the room icon, then the measured height. Button handlers on the row
 * forward to the bound controller, which reads and writes the row's private fields directly.
 * Controller subclasses change the flow: normal chat adds switching between original and
 * translated text, system messages use separate labels, and battle replays use the action button.
 */
using Game.Entity;
using Game.UIControllers.ChatDialog.Data;
using Game.UIControllers.PlayerSettings;
using Lib.Core;
using Lib.Core.Components;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine;
using System;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Game.UIControllers.ChatDialog.Components {
	/// <summary>
	/// Per-row view state; every field below is private, so the nested controllers are the only
	/// code that sets it.
	/// </summary>
	public class ChatRowData : TaldevexBehaviour {

		/// <summary>
		/// Assigned by SetupRow; until then every click handler on this row does nothing.
		/// </summary>
		private ChatRowGenericController mRowController;

		/// <summary>
		/// Optional widgets are null-checked before use, but the generic path reads m_BodyCollider,
		/// m_VIPRankContainer, m_VIPRankIcon, m_BodyLabel and both system labels directly, so these
		/// must be assigned in the prefab.
		/// </summary>
		[SerializeField] private UIWidget m_OwnerWidget;
		[SerializeField] private TweenAlpha m_AlphaTween;
		[SerializeField] private UISprite m_RoomIcon;
		[SerializeField] private UIDragScrollView m_DragScrollView;
		[SerializeField] private UIWidget m_IgnoreButton;
		[SerializeField] private UIWidget m_UnignoreButton;
		[SerializeField] private UIWidget m_IgnoreButtonBoarder;
		[SerializeField] private UILabel m_NameLabel;
		[SerializeField] private UILabel m_NameLabelNoVIP;
		[SerializeField] private UILabel m_BodyLabel;
		[SerializeField] private UnityEngine.GameObject m_VIPRankIcon;
		[SerializeField] private UnityEngine.GameObject m_VIPRankContainer;
		[SerializeField] private Collider m_BodyCollider;
		[SerializeField] private UILabel m_SysMessageLabel;
		[SerializeField] private UILabel m_SysMsgWithButton;
		[SerializeField] private UnityEngine.GameObject m_TranslateIcon;
		[SerializeField] protected UIWidget m_ActionButton;
		[SerializeField] protected UILabel m_ActionButtonLabel;

		private ChatMessageInfo mMessageInfo;
		/// <summary>
		/// Location match from the last body text set; null when the text has no usable link, which
		/// makes clicks skip hyperlink navigation.
		/// </summary>
		private Match mHyperlinkMatch;
		/// <summary>
		/// Vertical extent in row-local space, written by RecalculateHeight.
		/// </summary>
		private float mHeight;
		private Transform mTransform;
		private ChatChannelType mChannel;
		/// <summary>
		/// These two slots and mTranslationInBlock are managed by ChatRowChatController; the
		/// translate icon's visibility follows mTranslationInBlock.
		/// </summary>
		private ChatMessageInfo mOriginalMessageInfo;
		private ChatMessageInfo mTranslatedMessageInfo;
		private bool mTranslationInBlock;

		/// <summary>
		/// Room icon sprites, chosen by channel in UpdateRoomIcon; SetupRow turns empty names into
		/// null.
		/// </summary>
		[SerializeField] private string m_SectorSpriteName = string.Empty;
		[SerializeField] private string m_PlanetSpriteName = string.Empty;
		[SerializeField] private string m_GroupSpriteName = string.Empty;
		[SerializeField] private string m_AllianceSpriteName = string.Empty;

		public ChatRowGenericController Controller { get { return mRowController; } }

		/// <summary>
		/// Set from outside through the controller; when true the row shows no VIP icon, no name
		/// prefix, no ignore buttons and no name click area.
		/// </summary>
		private bool ContinuationMessage { get; set; }
		/// <summary>
		/// Set at the end of UpdateMessageDisplay; the name length when a name is shown, otherwise
		/// the body length.
		/// </summary>
		private int NumDisplayedCharacters { get; set; }

		/// <summary>
		/// Clears the message and translation state for reuse; the controller binding, channel,
		/// height and label text are left as they are.
		/// </summary>
		public void ResetData() {
			mMessageInfo = default(ChatMessageInfo);
			mOriginalMessageInfo = mMessageInfo;
			mTranslatedMessageInfo = mMessageInfo;
			ContinuationMessage = false;
			mTranslationInBlock = false;
			if (m_TranslateIcon != null)
				m_TranslateIcon.SetActive(false);
			if (m_ActionButton != null)
				m_ActionButton.gameObject.SetActive(false);
		}

		/// <summary>
		/// Counts the label's final text, including any colour markup or hyperlink wrapping, and is
		/// zero for non-Text messages.
		/// </summary>
		public int BodyTextLength() {
			if (mMessageInfo.MessageType == ChatMessageType.Text && m_BodyLabel != null)
				return m_BodyLabel.text.Length;
			return 0;
		}

		public void OnIgnoreButtonClick() {
			if (mRowController != null)
				mRowController.OnIgnoreStateChanged(this, true);
		}

		public void OnUnIgnoreButtonClick() {
			if (mRowController != null)
				mRowController.OnIgnoreStateChanged(this, false);
		}

		public void OnRowClicked() {
			if (mRowController != null)
				mRowController.OnRowClicked(this);
		}

		public void OnTranslateIconClicked() {
			if (mRowController != null)
				mRowController.OnTranslationIconClicked();
		}

		public void OnActionButtonClicked() {
			if (mRowController != null)
				mRowController.OnActionButtonClicked(this);
		}

		/// <summary>
		/// A single controller can serve many rows because every member takes the row as an
		/// argument; the only per-click state is mCharPos.
		/// </summary>
		public class ChatRowGenericController : SyviTia {
			protected ChatUIController mChatUIController;
			/// <summary>
			/// -1 means the click's character index hasn't been computed yet, so the name and
			/// hyperlink tests share one lookup per click.
			/// </summary>
			protected int mCharPos = -1;

			private static readonly Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(ChatRowData.ChatRowGenericController));
			/// <summary>
			/// Matches three comma-separated integers, the first at least three digits long and the
			/// other two one to four digits, e.g. "1234,56,78" gives groups 1234, 56 and 78;
			/// Groups.Count is 4 because it includes the whole match.
			/// </summary>
			protected static readonly Regex LOCATION_HYPERLINK_EXP = new Regex(@"(\d{3,})\,(\d{1,4})\,(\d{1,4})", RegexOptions.Singleline);
			
			/// <summary>
			/// Subclasses can leave the body collider on before the content decides; the generic
			/// row starts with it off.
			/// </summary>
			protected virtual bool ShouldEnableColliderByDefault(ChatRowData row) { return false; }

			// Public accessors to controlled row members
			public Transform CachedTransform(ChatRowData row) { return row.mTransform; }
			public void SetParentTransform(ChatRowData row, Transform parent) { row.mTransform.parent = parent; }
			public float Height(ChatRowData row) { return row.mHeight; }
			public UIWidget Widget(ChatRowData row) { return row.m_OwnerWidget; }
			public TweenAlpha AlphaAnimator(ChatRowData row) { return row.m_AlphaTween; }
			public ChatMessageInfo MessageInfo(ChatRowData row) { return row.mMessageInfo; }
			public ChatChannelType Channel(ChatRowData row) { return row.mChannel; }
			public bool ContinuationMessage(ChatRowData row) { return row.ContinuationMessage; }
			public void SetContinuationMessage(ChatRowData row, bool value) { row.ContinuationMessage = value; }
			public ChatMessageType MessageType(ChatRowData row) { return row.mMessageInfo.MessageType; }
			public int NumDisplayedCharacters(ChatRowData row) { return row.NumDisplayedCharacters; }
			public bool TranslationInBlock(ChatRowData row) { return row.mTranslationInBlock; }
			public void SetTranslationInBlock(ChatRowData row, bool hasTranslation) { 
				row.mTranslationInBlock = hasTranslation; 
				if (row.m_TranslateIcon != null)
					row.m_TranslateIcon.SetActive(hasTranslation);
			}
			
			/// <summary>
			/// Must run before SetData, since the layout and colour steps read colours and settings
			/// from this controller.
			/// </summary>
			public void Init( ChatUIController cont) {
				mChatUIController = cont;
			}

			/// <summary>
			/// Caches the transform that RecalculateHeight needs and disables drag scrolling until
			/// ScrollViewEnabled turns it on.
			/// </summary>
			public virtual void SetupRow(ChatRowData row, UIScrollView scrollView) {
				row.mTransform = row.transform;
				row.mRowController = this;

				if(row.m_DragScrollView != null) {
					row.m_DragScrollView.scrollView = scrollView;
					row.m_DragScrollView.enabled = false;
				}

				if (string.IsNullOrEmpty(row.m_SectorSpriteName))
					row.m_SectorSpriteName = null;
				if (string.IsNullOrEmpty(row.m_PlanetSpriteName))
					row.m_PlanetSpriteName = null;
				if (string.IsNullOrEmpty(row.m_GroupSpriteName))
					row.m_GroupSpriteName = null;
				if (string.IsNullOrEmpty(row.m_AllianceSpriteName))
					row.m_AllianceSpriteName = null;
			}
		  
			/// <summary>
			/// Height is recalculated last because it measures the widgets that the earlier steps
			/// enable, fill and move.
			/// </summary>
			public virtual void SetData(ChatRowData row, ChatMessageInfo info, ChatChannelType channel) {
				row.m_BodyCollider.enabled = ShouldEnableColliderByDefault(row);
				row.mHyperlinkMatch = null;
				row.mMessageInfo = info;
				row.mChannel = channel;

				row.m_VIPRankContainer.SetActive(false);
				bool usesVIP = false;
				// The VIP icon is shown only when both features are on, the rank is valid, the row
				// is not a continuation, the icon exists and the looked-up rank is positive; rank
				// 3, for example, selects sprite "ui_icons_vip_rank_3".
				if (Singleton<RootView>.Inst.IsFeatureEnabled("vip") &&
					Singleton<RootView>.Inst.IsFeatureEnabled("vip_mark_display")){
					if (info.Player.IsVIPRankValid && !row.ContinuationMessage && row.m_VIPRankIcon != null){
						int rank = Singleton<RootView>.Inst.BaseControl.VIPIncentives.GetVIPLevelRank(info.Player.VIPRank);
						if (rank > 0){
							row.m_VIPRankContainer.SetActive(true);
							UISprite rankIcon = row.m_VIPRankIcon.GetComponent<UISprite>();
							rankIcon.spriteName = "ui_icons_vip_rank_" + rank;
							usesVIP = true;
						}
					}
				}

				// Exactly one of the two name labels stays enabled, depending on whether the VIP
				// icon is shown.
				if(row.m_NameLabel != null)
					row.m_NameLabel.enabled = usesVIP;
				if(row.m_NameLabelNoVIP != null)
					row.m_NameLabelNoVIP.enabled = !usesVIP;

				UpdateMessageDisplay(row);
				UpdateRoomIcon(row);
				RecalculateHeight(row);
			}

			/// <summary>
			/// Only Planet, Sector, Group and Alliance have sprites; any other channel, or one with
			/// an unset sprite, hides the icon.
			/// </summary>
			void UpdateRoomIcon(ChatRowData row) {
				if ( row.m_RoomIcon != null ) {
					string spriteToUse = null;
					switch(row.mChannel) {
					case ChatChannelType.Planet:   spriteToUse = row.m_PlanetSpriteName; break;
					case ChatChannelType.Sector:   spriteToUse = row.m_SectorSpriteName; break;
					case ChatChannelType.Group:    spriteToUse = row.m_GroupSpriteName; break;
					case ChatChannelType.Alliance: spriteToUse = row.m_AllianceSpriteName; break;
					}

					if (!string.IsNullOrEmpty(spriteToUse)) {
						row.m_RoomIcon.spriteName = spriteToUse;
						row.m_RoomIcon.enabled = true;
					} else {
						row.m_RoomIcon.enabled = false;
					}
				}
			}

			/// <summary>
			/// Computes the height from the local Y of the corners of selected widgets. minY and
			/// maxY start at 0, so the row origin is always included and the height is never
			/// negative; for example, a label spanning y -2 to -40 gives a height of 40.
			/// </summary>
			protected void RecalculateHeight(ChatRowData row) {

				float originalHeight = row.mHeight;

				// Resizing code from UIPanel
				float minY = 0f;
				float maxY = 0f;
				Matrix4x4 toLocal = row.mTransform.worldToLocalMatrix;

				Action<UIWidget> processWidget = (UIWidget w) => {
					// Widgets that are disabled or whose own GameObject is inactive take no space.
					if (w != null && w.enabled && w.gameObject.activeSelf) {
						Vector3[] corners = w.worldCorners;
						for (int i = 0; i < 4; ++i) {
							Vector3 v = toLocal.MultiplyPoint3x4(corners[i]);
							minY = Mathf.Min(v.y, minY);
							maxY = Mathf.Max(v.y, maxY);
						}
					}
				};

				// Process each of the widgets we want to include in height calculation
				processWidget(row.m_RoomIcon);
				processWidget(row.m_BodyLabel);
				processWidget(row.m_SysMsgWithButton);
				processWidget(row.m_SysMessageLabel);
				processWidget(row.m_IgnoreButtonBoarder);
				// The action button is placed at minus the height measured so far, before it is
				// itself measured, so it sits under the other widgets and adds its own height;
				// with a measured extent of 40 its local y becomes -40.
				if (row.m_ActionButton != null && row.m_ActionButton.enabled && row.m_ActionButton.gameObject.activeSelf)
				{
					// Move action button below backdrop
					Vector3 pos = row.m_ActionButton.gameObject.transform.localPosition;
					pos.y = -(maxY - minY);
					row.m_ActionButton.gameObject.transform.localPosition = pos;
				}
				processWidget(row.m_ActionButton);

				row.mHeight = maxY - minY;

				// Row positions are rebuilt only when the height actually changed.
				if (originalHeight != row.mHeight)
					mChatUIController.CheckMaxVertsAndUpdateRowPosition(true);
			}

			/// <summary>
			/// Fills the name, body and collider for a text row and counts its characters. Label
			/// text is set only at the end of the hyperlink step.
			/// </summary>
			protected virtual void UpdateMessageDisplay( ChatRowData row ) {
				row.m_SysMessageLabel.enabled = false;
				row.m_SysMsgWithButton.enabled = false;
				if (row.m_VIPRankIcon.activeInHierarchy){
					if (row.m_NameLabel != null){
						row.m_NameLabel.enabled = true;
					}	
				} else {
					if (row.m_NameLabelNoVIP != null){
						row.m_NameLabelNoVIP.enabled = true;
					}
				}
				row.m_BodyLabel.enabled = true;

				// Count the total number of characters we'll display in this current message
				// (used for determining whether or not to start a continuation message and
				//  so we don't have to go back over strings for each row several times)
				int numChars = 0;

				string body = row.mMessageInfo.Body;
				ChatChannelType type = row.mChannel;

				// Update the name and get the length of the sanitised name
				// Only enclude in character count if name is displayed
				int nameLength = 0; 
				// With a name label the name goes there and the body is left as is; without one
				// the name is written into the body text as a coloured first line.
				if (row.m_NameLabel != null || row.m_NameLabelNoVIP != null) {
					nameLength = SanitiseUserStringName(row, body, type).Length;
				} else {
					// No name so add the colour string to the body
					body = SanitiseUserStringBody(row, body, type);
				}
				numChars += nameLength;

				// Only count the body characters if we didn't get a name (which would use those same characters)
				if (nameLength == 0) {
					numChars += body.Length;
				}

				// Check for hyperlinks in string and update the body string
				CheckAndUpdateHyperlinkText(row, body);

				// Check to see if we need the collider to display the messages
				if( !row.mMessageInfo.Announcement && !row.ContinuationMessage) {
					row.m_BodyCollider.enabled = true;
				}

				// Update the body text's colour depending on current state
				UpdateBodyTextColor(row);

				// Update ignore button state based on player's settings
				UpdateIgnoreButtonState(row);

				// Update scroll view to take drag events from bg widget
				ScrollViewEnabled(row, mChatUIController.ScrollViewEnabled);

				row.NumDisplayedCharacters = numChars;
			}

			/// <summary>
			/// Announcements get an empty name, alliance rows use the tagless name, and group rows
			/// whose player has no Id show the channel id; both labels receive the same text.
			/// </summary>
			private string SanitiseUserStringName(ChatRowData row, string body, ChatChannelType channel) {
				if (row.m_NameLabel != null || row.m_NameLabelNoVIP != null) {
					string sanitisedName = string.Empty;

					if( !row.mMessageInfo.Announcement ) {
						sanitisedName = row.mMessageInfo.Player.FullName;

						// Check for channel specific formatting
						switch(channel) {
						case ChatChannelType.Alliance:	sanitisedName = row.mMessageInfo.Player.TaglessName; break;
						case ChatChannelType.Group:		if (string.IsNullOrEmpty(row.mMessageInfo.Player.Id)) sanitisedName = row.mMessageInfo.ChannelId; break;
						}
					}
					if (row.m_NameLabel != null) {
						row.m_NameLabel.text = sanitisedName;
					}
					if (row.m_NameLabelNoVIP != null) {
						row.m_NameLabelNoVIP.text = sanitisedName;
					}

					return sanitisedName;
				} else {
					return string.Empty;
				}
			}

			/// <summary>
			/// Prefixes the body with "[colour]name[-]\n", e.g. name "Ann" and body "hi" become
			/// "[C]Ann[-]\nhi" for colour C. A non-continuation announcement in the alliance
			/// channel is instead prefixed with the processed message-of-the-day string.
			/// </summary>
			protected virtual string SanitiseUserStringBody(ChatRowData row, string body, ChatChannelType channel) {
				// If name should be included in the body string
				if (!row.mMessageInfo.Announcement && !row.ContinuationMessage) {
					string sanitisedName = (channel == ChatChannelType.Alliance) ? row.mMessageInfo.Player.TaglessName : row.mMessageInfo.Player.FullName;
					body = StringUtil.EmptyStringBuilder.Append('[').Append(mChatUIController.PlayerNameColourStr).Append(']').Append(sanitisedName).Append("[-]\n").Append(body).ToString();
				} else if (channel == ChatChannelType.Alliance && !row.ContinuationMessage) {
					// Cheesy solution for wedging the MOTD into the alliance chat stream
					body = StringUtil.EmptyStringBuilder.Append(Lib.Engine.GameData.Context.Root.Process("[/s.chat_alliance_message_of_the_day]")).Append(body).ToString();
				}
				return body;
			}

			/// <summary>
			/// Only the first match is used. A first number too large for int fails TryParse and
			/// the text is then treated as having no link; e.g. "go 1234,56,78 now" becomes "go " +
			/// wrapped "1234,56,78" + " now" when map 1234 is valid.
			/// </summary>
			private void CheckAndUpdateHyperlinkText(ChatRowData row, string text) {
				Match match = LOCATION_HYPERLINK_EXP.Match(text);
				row.mHyperlinkMatch = match;

				int mapId;
				if (match == null || !match.Success || match.Groups.Count != 4 || !int.TryParse(match.Groups[1].Value, out mapId) || !Singleton<RootView>.Inst.IsValidMetaMapId(mapId)) {
					row.mHyperlinkMatch = null;
					row.m_BodyLabel.text = text;
				} else {
					row.m_BodyCollider.enabled = true;

					string lhs = text.Substring(0, match.Index);
					string rhs = text.Substring(match.Index + match.Length);
					
					StringBuilder builder = StringUtil.EmptyStringBuilder.Append(lhs);
					mChatUIController.WrapHyperlink(match.Value, builder);
					builder.Append(rhs);
					
					row.m_BodyLabel.text = builder.ToString();
				}
			}

			/// <summary>
			/// Translated messages, which carry a TargetLanguage, use the base colour scaled by
			/// 0.8; the scaling also applies to alpha.
			/// </summary>
			protected virtual void UpdateBodyTextColor(ChatRowData row) {
				if (row.mMessageInfo.Announcement) {
					row.m_BodyLabel.color = mChatUIController.AnnouncementMessageColour;
				} else if (row.mMessageInfo.Private) {
					if(string.IsNullOrEmpty(row.mMessageInfo.TargetLanguage)) {
						row.m_BodyLabel.color = mChatUIController.PrivateMessageColour;
					} else {
						row.m_BodyLabel.color = mChatUIController.PrivateMessageColour * 0.8f;
					}
				} else  {
					if(string.IsNullOrEmpty(row.mMessageInfo.TargetLanguage)) {
						row.m_BodyLabel.color = mChatUIController.ChatMessasgeColour;
					} else {
						row.m_BodyLabel.color = mChatUIController.ChatMessasgeColour * 0.8f;
					}
				}
			}

			/// <summary>
			/// Re-matches against processedText because the label's displayed text differs from the
			/// raw body once the link is wrapped. Regex.Match returns a failed match rather than
			/// null, and then Index is 0 and Value is empty, so the range is empty and the test
			/// fails.
			/// </summary>
			public bool HasClickedOnHyperlink(ChatRowData row) {
				Match match = row.mHyperlinkMatch;
				if (match == null || !match.Success || match.Groups == null || match.Groups.Count != 4) {
					return false;
				}

				// Make sure we click on the interesting part of the string
				Match matchTest = LOCATION_HYPERLINK_EXP.Match(row.m_BodyLabel.processedText);
				if (matchTest != null){
					int startOfLink = matchTest.Index;
					int endOfLink = startOfLink + matchTest.Value.Length;
					
					CalculateCurrentCharPos(row);
					
					if (mCharPos >= startOfLink && mCharPos < endOfLink) {
						return true;
					}
					return false;
				}

				return false;
			}

			/// <summary>
			/// Only applies when the name is embedded in the body text; any character index from 0
			/// up to the name length plus 8 counts, so a 5-character name accepts indices 0 to 12.
			/// </summary>
			public virtual bool HasClickedOnName(ChatRowData row) {
				if (!row.ContinuationMessage && !string.IsNullOrEmpty(row.mMessageInfo.Player.FullName) && !string.IsNullOrEmpty(row.mMessageInfo.Player.TaglessName) && row.m_NameLabel == null && row.m_NameLabelNoVIP == null) {
					CalculateCurrentCharPos(row);

					string playerString = StringUtil.SanitiseUserStringForDisplay(((row.mChannel == ChatChannelType.Alliance) ? row.mMessageInfo.Player.TaglessName : row.mMessageInfo.Player.FullName), true);
					
					// Allow them to miss up to a both brackets and one extra character off the start
					bool hasClicked = (mCharPos >= 0 && mCharPos < playerString.Length + 8);
					return hasClicked;
				}
				return false;
			}

			/// <summary>
			/// Converts the current mouse position through the UI camera into a character index in
			/// the body label.
			/// </summary>
			private void CalculateCurrentCharPos(ChatRowData row) {
				// Only calculate the character position once per click
				if (mCharPos != -1)
					return;

				// Worldspace world position to character index
				Vector3 clickPosition = UICamera.mainCamera.ScreenToWorldPoint(Input.mousePosition);
				mCharPos = row.m_BodyLabel.GetCharacterIndex(clickPosition);
			}

			/// <summary>
			/// Relies on mHyperlinkMatch being a checked match, which OnRowClicked ensures by
			/// calling HasClickedOnHyperlink first; the map id is checked again before navigating,
			/// and an invalid one shows a warning popup.
			/// </summary>
			protected void GoToHyperlink(ChatRowData row) {
				log.Info("Attempting to navigate to hyperlink: ", row.mHyperlinkMatch.Value);
				
				// Extract the mapId and coordinates
				Match match = row.mHyperlinkMatch;
				int mapId = int.Parse(match.Groups[1].Value);
				int x = int.Parse(match.Groups[2].Value);
				int y = int.Parse(match.Groups[3].Value);
				
				if (Singleton<RootView>.Inst.IsValidMetaMapId(mapId)) {
					Singleton<RootView>.Inst.NavigateToMetaViewCoords(mapId, new Vector2(x, y), true);
				} else {
					GenericPopupDialogController.ButtonSetup[] buttons = new GenericPopupDialogController.ButtonSetup []{
						new GenericPopupDialogController.ButtonSetup {buttonType = GenericPopupDialogController.ButtonType.GenBlue, id = "ok", label = "[/s.ok:U]"}
					};
					Singleton<GameEventManager>.Inst.AddPopupDialog("INVALID_SECTOR", "[/s.dialog_mr_title]", "[/s.chat_hyperlink_not_in_sector]",
					                                               buttons, null, true, false, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", RootView.LAYER_WARNING_DIALOGS, 0, string.Empty);
				}
			}

			/// <summary>
			/// No popup is shown for the local user's own messages.
			/// </summary>
			public virtual void SpawnPlayerInfoPopup(ChatRowData row) {
				// Doing a quick sanity check to ensure this player's message didn't come from us
				if (Singleton<Config>.Inst.USER_ID == row.mMessageInfo.Player.Id) {
					return;
				}

				Singleton<GameEventManager>.Inst.SpawnPlayerInfoPopup(row.mMessageInfo.Player.Id, null, string.Empty);
			}

			/// <summary>
			/// Message types other than the four listed return without changing the buttons, so
			/// whatever state they already had remains.
			/// </summary>
			public void UpdateIgnoreButtonState(ChatRowData row) {
				// First check if we can even ignore anyone
				if (mChatUIController == null || !mChatUIController.IgnoreIconEnabled) {
					HideIgnoreButtons(row);
					return;
				}

				// Ensure it's a valid display type for ignoring
				var type = MessageType(row);
				if (type != ChatMessageType.Text
					&& type != ChatMessageType.BattleReplay
					&& type != ChatMessageType.Macro
					&& type != ChatMessageType.SystemPlayerLine) {
					return;
				}

				// Can't ignore ourselves or a continuation message or an anouncement
				if (row.mMessageInfo.Player.IsLocalPlayer || row.ContinuationMessage || row.mMessageInfo.Announcement) {
					HideIgnoreButtons(row);
					return;
				}

				// Determine if the user is ignored and updated based on that
				bool ignored = mChatUIController.IsPlayerIgnored(row.mMessageInfo.Player);
				UpdateIgnoreButtonDisplay(row, true, ignored);
			}

			protected void HideIgnoreButtons(ChatRowData row) {
				UpdateIgnoreButtonDisplay(row, false, false);
			}

			/// <summary>
			/// canIgnore false hides all three widgets; otherwise the border shows and exactly one
			/// of ignore or unignore is visible.
			/// </summary>
			protected void UpdateIgnoreButtonDisplay(ChatRowData row, bool canIgnore, bool ignored) {
				if (row.m_IgnoreButton != null) {
					row.m_IgnoreButton.gameObject.SetActive(canIgnore && !ignored);
				}
				if (row.m_IgnoreButtonBoarder != null) {
					row.m_IgnoreButtonBoarder.gameObject.SetActive(canIgnore);
				}
				if (row.m_UnignoreButton != null) {
					row.m_UnignoreButton.gameObject.SetActive(canIgnore && ignored);
				}
			}

			public void ScrollViewEnabled(ChatRowData row, bool enabled) {
				if (row.m_DragScrollView != null) {
					row.m_DragScrollView.enabled = enabled;
				}
			}

			/// <summary>
			/// Clearing mCharPos forces a fresh character lookup for this click; a name hit takes
			/// precedence over a hyperlink.
			/// </summary>
			public virtual void OnRowClicked(ChatRowData row) {
				log.Trace("OnRowClicked");
				mCharPos = -1;
				
				if (HasClickedOnName(row)) {
					SpawnPlayerInfoPopup(row);
				} else if (HasClickedOnHyperlink(row)) {
					GoToHyperlink(row);
				}
			}

			/// <summary>
			/// Ignoring asks for confirmation first and is skipped for invalid or local players;
			/// unignoring applies immediately.
			/// </summary>
			public void OnIgnoreStateChanged(ChatRowData row, bool ignore) {
				if (mChatUIController == null || !mChatUIController.IgnoreIconEnabled) {
					return;
				}

				if (ignore) {
					if (row.mMessageInfo.Player.IsValid) {
						if (!row.mMessageInfo.Player.IsLocalPlayer) {
							GenericPopupDialogController.ButtonSetup[] buttons = new GenericPopupDialogController.ButtonSetup[]{
								new GenericPopupDialogController.ButtonSetup {buttonType = GenericPopupDialogController.ButtonType.GenBlue, id = "ok", label = "[/s.ok:U]", contextpath = string.Empty},
								new GenericPopupDialogController.ButtonSetup {buttonType = GenericPopupDialogController.ButtonType.Red, id = "cancel", label = "[/s.contextbutton_cancel:U]", contextpath = string.Empty}
							};
							Singleton<GameEventManager>.Inst.AddPopupDialog(
								"deleteconvconfm", 
								"[/s.dialog_nesmiss_title]",
								"[/s.dialog_block_user]",
								buttons,
								Call<UnityEngine.GameObject>.Make<ChatRowData, bool>(DoIgnorePlayer, row, ignore), 
								true, 
								false, 
								"UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", 
								RootView.LAYER_WARNING_DIALOGS,
								0,
								string.Empty);
						}
					}
				} else {
					mChatUIController.IgnoreUser(row.mMessageInfo.Player, ignore);
				}
			}

			/// <summary>
			/// Applies the ignore only when the GameObject passed back by the dialog is named "ok";
			/// any other choice leaves the player as they were.
			/// </summary>
			private void DoIgnorePlayer(UnityEngine.GameObject g, ChatRowData row, bool ignore) {
				if (g.name == "ok") {
					mChatUIController.IgnoreUser(row.mMessageInfo.Player, ignore);
				}
			}

			public virtual void OnTranslationIconClicked() { }
			public virtual void OnActionButtonClicked(ChatRowData row) {}
		}

		/// <summary>
		/// Adds switching between original and translated text, and opens settings from the
		/// translate icon.
		/// </summary>
		public class ChatRowChatController : ChatRowGenericController {

			private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(ChatRowChatController));

			/// <summary>
			/// The collider is enabled whenever a translation with a MessageId is stored, so a
			/// click can switch versions.
			/// </summary>
			protected override bool ShouldEnableColliderByDefault(ChatRowData row) { return !string.IsNullOrEmpty(GetTranslatedMessageInfo(row).MessageId); }

			public ChatMessageInfo GetOriginalMessageInfo(ChatRowData row) { return row.mOriginalMessageInfo; }
			public ChatMessageInfo GetTranslatedMessageInfo(ChatRowData row) { return row.mTranslatedMessageInfo; }

			public void SetTranslatedMessageInfo(ChatRowData row, ChatMessageInfo info) {
				
				// Store the previous messages
				if (string.IsNullOrEmpty(row.mOriginalMessageInfo.MessageId)) {
					// Must be the first time we've assigned - assume it's the current messageInfo
					row.mOriginalMessageInfo = row.mMessageInfo;
				}
				// mOriginalMessageInfo keeps the untranslated message. If it holds the translated one (it
				// has a target language), the two swap, e.g. when the translation arrived first.
				if (!string.IsNullOrEmpty(row.mOriginalMessageInfo.TargetLanguage)) {
					// Move the translated message to mTranslatedMessageInfo
					row.mTranslatedMessageInfo = row.mOriginalMessageInfo;
					row.mOriginalMessageInfo = info;
				} else {
					row.mTranslatedMessageInfo = info;
				}
			}

			/// <summary>
			/// Needs both versions stored; it shows the translated one when the current message has
			/// no TargetLanguage, otherwise the original, and SetData runs the full layout again.
			/// </summary>
			void ToggleTranslationAndOriginal(ChatRowData row) {
				log.Trace("ToggleTranslationAndOriginal");
				if (!string.IsNullOrEmpty(GetOriginalMessageInfo(row).MessageId) && !string.IsNullOrEmpty(GetTranslatedMessageInfo(row).MessageId)) {
					ChatMessageInfo infoToDisplay = (string.IsNullOrEmpty(row.mMessageInfo.TargetLanguage)) ? GetTranslatedMessageInfo(row) : GetOriginalMessageInfo(row);
					SetData(row, infoToDisplay, row.mChannel);
				}
			}

			/// <summary>
			/// A click that hits neither the name nor a link switches the translation.
			/// </summary>
			public override void OnRowClicked(ChatRowData row) {
				log.Trace("OnRowClicked");
				mCharPos = -1;

				if (HasClickedOnName(row)) {
					SpawnPlayerInfoPopup(row);
				} else if (HasClickedOnHyperlink(row)) {
					GoToHyperlink(row);
				} else {
					ToggleTranslationAndOriginal(row);
				}
			}

			/// <summary>
			/// Resets the settings page's starting index to 0 before opening the settings screen.
			/// </summary>
			public override void OnTranslationIconClicked() {
				log.Info("OnTranslateIconClicked");
				SettingContentControllerHH.STARTING_INDEX = 0;

				Singleton<GameEventManager>.Inst.SpawnPlayerSettings("settings");
			}

		}

		/// <summary>
		/// Shows system messages in the system labels, hides the name, body and VIP icon, and
		/// counts the raw body length.
		/// </summary>
		public class ChatRowSystemMessageController : ChatRowGenericController {

			protected override void UpdateMessageDisplay(ChatRowData row) {
				if (row.m_NameLabel != null) {
					row.m_NameLabel.enabled = false;
				}
				if (row.m_NameLabelNoVIP != null) {
					row.m_NameLabelNoVIP.enabled = false;
				}
				string body = row.mMessageInfo.Body;

				row.m_BodyLabel.enabled = false;
				row.m_VIPRankContainer.SetActive(false);
				// SystemPlayerLine rows use the label that has room for buttons and keep the
				// normal ignore rules; other system rows hide the ignore buttons.
				if (MessageType(row) == ChatMessageType.SystemPlayerLine) {
					row.m_SysMessageLabel.enabled = false;
					row.m_SysMsgWithButton.enabled = true;
					row.m_SysMsgWithButton.text = MessageInfo(row).Body;

					// Update ignore button state based on player's settings
					UpdateIgnoreButtonState(row);
				} else {
					row.m_SysMsgWithButton.enabled = false;
					row.m_SysMessageLabel.enabled = true;
					row.m_SysMessageLabel.text = MessageInfo(row).Body;

					// This label is for system messages and does not support any buttons
					HideIgnoreButtons(row);
				}

				UpdateBodyTextColor(row);

				row.NumDisplayedCharacters = body.Length;
			}

			/// <summary>
			/// Colours only the system label in use for this message type.
			/// </summary>
			protected override void UpdateBodyTextColor(ChatRowData row) {
				// Update the text colour based on the system message type
				if (MessageType(row) == ChatMessageType.SystemPlayerLine) {
					row.m_SysMsgWithButton.color = mChatUIController.GetColorForSystemMessage(row.mMessageInfo.MessageType);
				} else {
					row.m_SysMessageLabel.color = mChatUIController.GetColorForSystemMessage(row.mMessageInfo.MessageType);
				}
			}

		}

		/// <summary>
		/// Replay rows show a coloured versus line and use the action button to open the battle.
		/// </summary>
		public class ChatRowBattleReplayController : ChatRowGenericController {

			private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(ChatRowBattleReplayController));

			/// <summary>
			/// The action button is activated once at setup, and m_ActionButtonLabel must then be
			/// assigned.
			/// </summary>
			public override void SetupRow(ChatRowData row, UIScrollView scrollView) {
				base.SetupRow(row, scrollView);
				
				// Battle Replay is the only row which uses the core action button.
				// Force active and update the label.
				if (row.m_ActionButton != null)
				{
					row.m_ActionButton.gameObject.SetActive(true);
					row.m_ActionButtonLabel.text = Lib.Engine.GameData.Context.Root.Process("[/s.replay_watch:U]");
				}
			}

			/// <summary>
			/// Wraps the versus text in the replay colour before the base adds the name line; if
			/// the custom data is missing it logs remotely and falls back to the raw body.
			/// </summary>
			protected override string SanitiseUserStringBody(ChatRowData row, string body, ChatChannelType channel) {
				ChatReplayCustomData customData = row.mMessageInfo.CustomData as ChatReplayCustomData;
				if (customData != null)
				{
					string colouredVSMessageBody = StringUtil.EmptyStringBuilder
						.Append('[').Append(mChatUIController.ReplayColourStr).Append(']')
						.Append(customData.VersusMessage)
						.Append("[-]")
						.ToString();
						
					return base.SanitiseUserStringBody(row, colouredVSMessageBody, channel);
				}
				else
				{
					log.Remote("ERROR.ChatRowBattleReplayController.SanitiseUserStringBody", "Message missing custom chat replay data");
				}
				return base.SanitiseUserStringBody(row, body, channel);
			}

			/// <summary>
			/// Closes the chat tray before asking for the replay view of the stored battle id.
			/// </summary>
			public override void OnActionButtonClicked(ChatRowData row) {
				log.Info("OnActionButtonClicked");
				mChatUIController.OpenCloseChatTray(false);

				// Would be weird for this not to exist.
				ChatReplayCustomData customData = row.mMessageInfo.CustomData as ChatReplayCustomData;
				if (customData != null) {
					Singleton<RootView>.Inst.RequestCombatReplayView(customData.BattleId, true);
				} else {
					log.Remote("ERROR.ChatRowBattleReplayController.OnActionButtonClicked", "Message missing custom chat replay data");
				}
			}
		}
	}
}
