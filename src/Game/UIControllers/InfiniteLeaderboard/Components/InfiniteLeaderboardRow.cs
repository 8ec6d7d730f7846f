/*
 * A pooled row of the dynamic leaderboard table. It binds to a context path by its local index and
 * shows either the ranked entry or a placeholder rank under a loading overlay. OnCreate chooses
 * between the two on each bind, and OnReturn resets the row when it goes back to the pool. The
 * info button opens a popup chosen by the row's "rowType" context value.
 */
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.Components.GUI;
using Lib.Engine.Components.GUI.TaldevexTable;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.InfiniteLeaderboard.Components
{
	public class InfiniteLeaderboardRow : DynamicTaldevexTableItem
	{
		/// <summary>
		/// Loading is set by the placeholder. When the next bind finds data, the overlay fade
		/// plays, so rows that were already visible skip it.
		/// </summary>
		private enum RowState
		{
			Pre,
			Loading,
			Visible
		}

		[SerializeField] private UILabel m_RankLabel = null;
		[SerializeField] private GameObject m_NoDataContainer = null;
		[SerializeField] private GameObject m_ContentContainer = null;
		[SerializeField] private TweenAlpha m_OverlayTween = null;
		[SerializeField] private MultiStateButton m_Button = null;

		private RowState mState;

		protected override void OnCreate()
		{
			// Row data carries a local index, used as the context path, and a global position,
			// used as the rank. An int marks a row with no real entry behind it.
			if (Data is LeaderboardTaldevexTableDataView.LeaderboardRowData)
			{
				var data = (LeaderboardTaldevexTableDataView.LeaderboardRowData) Data;

				HasData(true);
				PathComponent.Path = data.LocalContextIndex.ToString();

				m_RankLabel.text = data.GlobalPositionIndex.ToString();

				// A context node that does not exist yet means the page has not arrived, so the
				// placeholder is shown until the row is created again.
				if (Context.Root.Exists(PathComponent.FullContextPath) as Context == null)
				{
					PopulateDummyData(data.GlobalPositionIndex.ToString());
				}
				else
				{
					if (mState == RowState.Loading)
					{
						m_OverlayTween.gameObject.SetActive(true);
						m_OverlayTween.ResetToBeginning();
						m_OverlayTween.PlayForward();
					}
					else
					{
						m_OverlayTween.gameObject.SetActive(false);
					}

					mState = RowState.Visible;

					Context dataContext = Context.Root.Exists(mPathComponent.FullContextPath) as Context;

					// The info button is disabled for alliance rows and for the local user's own
					// row.
					if (dataContext != null &&
						(dataContext.GetValueOrElse("rowType", 0) == (int) InfiniteLeaderboardComponent.LeaderboardType.Alliance ||
						 dataContext.GetValueOrElse("id", "0") == Singleton<Config>.Inst.USER_ID))
					{
						m_Button.ButtonEnabled = false;
					}
					else
					{
						m_Button.ButtonEnabled = true;
					}
				}
			}
			else if (Data is int)
			{
				// Zero out the rows that exceed the number of players.
				PopulateDummyData(Data.ToString());
			}

			base.OnCreate();
		}

		/// <summary>
		/// Shows the formatted rank with the no-data container and hides the content. The button
		/// stays disabled until real data binds.
		/// </summary>
		private void PopulateDummyData(string id)
		{
			mState = RowState.Loading;

			m_OverlayTween.ResetToBeginning();

			m_OverlayTween.gameObject.SetActive(true);

			HasData(false);

			m_RankLabel.text = StringUtil.FormatNumberPlacesStr(id);
			m_Button.ButtonEnabled = false;
		}

		/// <summary>
		/// Clearing the path stops a pooled row from reading its previous entry's context.
		/// </summary>
		protected override void OnReturn()
		{
			mState = RowState.Pre;
			PathComponent.Path = string.Empty;

			m_OverlayTween.ResetToBeginning();
			m_OverlayTween.gameObject.SetActive(true);

			// Hide the content if we're looking at it (this has to be here or the floating id's and ranks will stick around)
			m_ContentContainer.gameObject.SetActive(false);
			m_NoDataContainer.gameObject.SetActive(false);

			base.OnReturn();
		}

		/// <summary>
		/// Content and the rank or no-data views are always shown opposite to each other.
		/// </summary>
		private void HasData(bool value)
		{
			m_ContentContainer.gameObject.SetActive(value);
			m_RankLabel.gameObject.SetActive(!value);
			m_NoDataContainer.gameObject.SetActive(!value);
		}

		/// <summary>
		/// Acts only on rows whose context has "valid" set to 1. Planet rows open the player popup.
		/// Sector rows open the alliance popup when an alliance id is present. Targets rows open
		/// the player popup when an id is present. Any other row type does nothing.
		/// </summary>
		public void OnPlayerInfoButtonPressed()
		{
			if (Data != null && Data is LeaderboardTaldevexTableDataView.LeaderboardRowData)
			{
				Context dataContext = Context.Root.Exists(mPathComponent.FullContextPath) as Context;

				if (dataContext != null && dataContext.GetValueOrElse("valid", 0) == 1)
				{
					var rowType = dataContext.GetValueOrElse("rowType", -1);

					switch (rowType)
					{
						case (int) InfiniteLeaderboardComponent.LeaderboardType.Planet:
							Singleton<GameEventManager>.Inst.SpawnPlayerInfoPopup(dataContext.GetValueOrElse("id", string.Empty), null, string.Empty);
							break;
						case (int) InfiniteLeaderboardComponent.LeaderboardType.Sector:
							{
								var allianceId = dataContext.GetValueOrElse("allianceId", string.Empty);

								if (!string.IsNullOrEmpty(allianceId))
								{
									Singleton<GameEventManager>.Inst.AddAllianceInfoPopup(allianceId, Lib.Core.Process.Call<string>.Make(RemoveInvite), null, false);
								}
							}
							break;
						case (int) InfiniteLeaderboardComponent.LeaderboardType.Targets:
							{
								string playerId = dataContext.GetValueOrElse("id", string.Empty);

								if (!string.IsNullOrEmpty(playerId))
								{
									// Targets rows open the player info popup.
									Singleton<GameEventManager>.Inst.SpawnPlayerInfoPopup(playerId, null, string.Empty);
								}
							}
							break;
					}
				}
			}
		}

		/// <summary>
		/// Passed to the alliance popup as a callback. It disposes the matching invite controller
		/// if one is found.
		/// </summary>
		private void RemoveInvite(string inviteId)
		{
			BaseAllianceInviteController invite = Singleton<RootView>.Inst.BaseControl.FindObj<BaseAllianceInviteController>(inviteId);

			if (invite != null)
			{
				invite.Dispose();
			}
		}
	}
}
