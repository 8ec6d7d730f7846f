/*
 * Popup describing one inventory item. The item is resolved from either a type path under objects,
 * or an instance path whose type.type value names the type. Outside stats mode it picks an owner
 * configuration from m_PanelOwners by trying, in order, peak play, the first market, the item's
 * tag and its inventory category. It then applies that entry's image, texts, button, logo and
 * tints, and bind updates re-run this selection while the dialog lives. A toggle switches between
 * the owner panel and either the stats panel or, for mystery boxes, the mystery box panel. The
 * owner button acts according to the chosen state.
 */
using System;

using UnityEngine;

using Lib.Core;
using Lib.Core.Components;
using Lib.Core.Logging;
using Lib.Core.Data;
using Lib.Core.Utils;

using Lib.Engine.UIManagement;
using Lib.Engine.GameData;
using Lib.Engine.Components;
using Context = Lib.Engine.GameData.Context;
using ContextMap = Lib.Engine.GameData.ContextMap;

using Game.Entity;
using Game.Controllers.Base;
using Game.Workers.Meta;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.MysteryBox;

using VC = VCProto;

namespace Game.UIControllers.Common.Crafting
{
	public class CraftingInventoryItemPopupDialog : DialogController
	{
		#region Enums
		/// <summary>
		/// Selects which of the three panels SetDisplayMode shows; Unknown shows none of them.
		/// </summary>
		public enum PanelMode
		{
			Unknown = 0,
			Owner,
			Stats,
			MysteryBox,
		}
		#endregion
		
		#region Structs
		[System.Serializable]
		private struct DisplayPanelOwner
		{
			public string State;
			public string ImagePath;
			public string ImageFile;
			public string LogoSpriteName;
			public string DescriptionText;
			public string ButtonText;
			public string TitleText;
			public Color Tint;
			public Color SecondaryTint;
			public bool LocateFleet;
		}
		#endregion
		
		#region Serialized Fields
		[SerializeField]
		private ContextPathComponent m_PathComponent;
		[SerializeField]
		private ContextBindDispatchComponent m_BindDispatchComponent;
		[SerializeField]
		private DisplayPanelOwner[] m_PanelOwners;
		[SerializeField]
		private ContextLabelComponent m_PopupTitle;
		[SerializeField]
		private UITextureComponent m_OwnerTexture;
		[SerializeField]
		private UILabel m_TitleLabel;
		[SerializeField]
		private UILabel m_DescriptionLabel;

		[SerializeField]
		private UISprite m_LogoSprite;
		[SerializeField]
		private UISprite[] m_TintableSprites;
		[SerializeField]
		private UISprite[] m_SecondaryTintableSprites;

		[SerializeField]
		private UILabel m_QuantityLabel;

		[SerializeField]
		private GameObject m_OwnerPanel;
		[SerializeField]
		private GameObject m_StatsPanel;
		[SerializeField]
		private MysteryBoxInfoLoader m_MysteryBoxPanel;
		[SerializeField]
		private MultiStateButton.MultiStateButton m_Button;
		[SerializeField]
		private MultiStateButton.MultiStateButton m_ToggleButton;
		#endregion

		private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(CraftingInventoryItemPopupDialog));

		#region Members
		private DisplayPanelOwner mCurrentOwner;
		/// <summary>
		/// State of the last applied owner entry, which lets UpdatePanelOwner skip reapplying the
		/// same entry on repeated bind updates.
		/// </summary>
		private string mCurrentState;
		private PanelMode mCurrentPanelMode;
		public Context mTypeContext;
		/// <summary>
		/// Assigned only when Init receives an instance path. It stays null for type paths, and
		/// then the mystery box unboxing action finds no controller and does nothing.
		/// </summary>
		public Context mInstanceContext;
		
		/// <summary>
		/// Ensures the mystery box panel is initialised only the first time it is shown.
		/// </summary>
		private bool mInitialisedStrongbox;
		#endregion
		
		#region Public Methods
		public void Init(string context, bool isStatsPopup = false)
		{
			log.Info("Displaying Inventory Item Popup for: ", context);
			Context.Root["dialog.craftingInvItemPopup.isStatsPopup"] = isStatsPopup ? 1 : 0;

			// A path containing objects is treated as a type path and bound directly. Any other
			// path is an instance, and the type path is built from its type.type value; for
			// example, type.type X gives /objects.X.
			if (context.Contains("objects"))
			{
				mTypeContext = Context.Root.Get(context);
				m_PathComponent.Path = context;
			}
			else
			{
				mInstanceContext = Context.Root.Get(context);
				string typePath = "/objects." + mInstanceContext.GetValueOrElse("type.type", string.Empty);
				mTypeContext = Context.Root.Get(typePath);
				m_PathComponent.Path = typePath;
			}
				
			if(isStatsPopup)
			{
				if (mTypeContext.GetValueOrElse("invCategory", string.Empty) == "Pattern")
				{
					m_PopupTitle.SetText("[name:U]");
				}
				else
				{
					m_PopupTitle.SetText("[productType.nameAndLevel:U]");
				}
				
				// Stats-only mode hides the toggle and quantity and never subscribes to bind
				// updates, so no owner panel is ever chosen.
				SetDisplayMode(PanelMode.Stats);
				
				m_ToggleButton.gameObject.SetActive(false);
				m_QuantityLabel.gameObject.SetActive(false);
			}
			else
			{
				if (PersistentComponentController.IsTagPersistentComponent(mTypeContext.GetValueOrElse("tag", string.Empty)))
				{
					m_PopupTitle.SetText("[nameAndLevel:U]");
				}
				else
				{
					m_PopupTitle.SetText("[name:U]");
				}

				// Handle Updates
				m_BindDispatchComponent.OnBindUpdate += HandleOnBindUpdate;
				
				UpdateOwner();
			}
		}
		
		protected override void OnTaldevexDestroy()
		{
			m_BindDispatchComponent.OnBindUpdate -= HandleOnBindUpdate;
			
			base.OnTaldevexDestroy();
		}
		#endregion
		
		#region Private Methods
		private void SetDisplayMode(PanelMode mode)
		{
			mCurrentPanelMode = mode;
			
			m_OwnerPanel.SetActive(mode == PanelMode.Owner);
			m_StatsPanel.SetActive(mode == PanelMode.Stats);
			m_MysteryBoxPanel.gameObject.SetActive(mode == PanelMode.MysteryBox);
		}
		
		private void HandleOnBindUpdate(Context obj)
		{
			UpdateOwner();
		}
		
		/// <summary>
		/// A positive peak-play count wins, then a positive market count, then the tag, then the
		/// inventory category. With no match the stats panel is shown and the toggle is disabled,
		/// since there is no owner panel to toggle back to. Upgrade items with a positive
		/// consumable display count also open on stats, even when an owner entry matched.
		/// </summary>
		private void UpdateOwner()
		{
			var tag = mTypeContext.GetValueOrElse("tag", string.Empty);
			var currentState = mTypeContext.GetValueOrElse("invCategory", string.Empty);
			int inMarketCount = mTypeContext.GetValueOrElse("inMarketCount", -1);
			int peakPlay = mTypeContext.GetValueOrElse("inPeakPlayCount", -1);
			bool success = false;

			// Is it a peak play?
			if (peakPlay > 0)
			{
				success = SetMarketWithState("PeakPlay");
			}
			else if (inMarketCount > 0)
			{
				string market = mTypeContext.GetValueOrElse("inMarketList.0", string.Empty);
				// The market type is the text of the first market path before its first dot; for
				// example, A.B gives A.
				string markettype = market.Substring(0, market.IndexOf("."));
				success = SetMarketWithState(markettype);
			}
			else
			{
				success = SetMarketWithState(tag);
				if (!success)
				{
					success = SetMarketWithState(currentState);
				}
			}

			// Display the stats panel if we were not displaying any owner panel
			if (!success)
			{
				SetDisplayMode(PanelMode.Stats);
				m_ToggleButton.ButtonEnabled = false;
			}
			else if (currentState == "Upgrade" && mTypeContext.GetValueOrElse("consumableInstance.displayCount", 0) > 0)
			{
				SetDisplayMode(PanelMode.Stats);
			}
		}

		/// <summary>
		/// Linear search: the first entry whose State equals the given string is applied, and later
		/// entries with the same State are ignored.
		/// </summary>
		private bool SetMarketWithState(string State)
		{
			for (int i = 0; i < m_PanelOwners.Length; i++)
			{
				if (m_PanelOwners[i].State == State)
				{
					UpdatePanelOwner(m_PanelOwners[i]);
					return true;
				}
			}
			return false;
		}
				
		private void UpdatePanelOwner(DisplayPanelOwner owner)
		{
			// Reapplying the same state is skipped. A bind update therefore does not force the
			// owner panel back on after the player has toggled away, and the texts are not
			// refreshed.
			if(mCurrentState == owner.State)
			{
				return;
			}
			
			mCurrentOwner = owner;
			mCurrentState = owner.State;

			// Set our image
			if(m_OwnerTexture != null)
			{
				m_OwnerTexture.SetImageAndPath(owner.ImagePath, owner.ImageFile);
			}

			m_TitleLabel.text = Context.Root.Process(owner.TitleText);
			// An empty description leaves the previous label text in place.
			if (owner.DescriptionText.Length > 0)
			{
				// Special case that uses the root as context.
				if (owner.DescriptionText.StartsWith("[/s"))
				{
					m_DescriptionLabel.text = Context.Root.Process(owner.DescriptionText);
				}
				else
				{
					m_DescriptionLabel.text = mTypeContext.Process(owner.DescriptionText);
				}
			}

			var fleetShowType = mTypeContext.GetValueOrElse("fleetShowType", string.Empty);
			// Fleet location takes precedence over the entry's own button text. For the Core
			// state, the button is hidden while the core_extraction feature is off.
			if ( owner.LocateFleet && !string.IsNullOrEmpty(fleetShowType) )
			{
				m_Button.gameObject.SetActive(true);
				m_Button.SetText(Context.Root.Process("[/s.find_target:U]"));
			}		
			else if(string.IsNullOrEmpty(owner.ButtonText) == false)
			{
				if (mCurrentState == "Core" && !RootView.Inst.GameFeatures.IsEnabled("core_extraction"))
				{
					m_Button.gameObject.SetActive(false);
				}
				else
				{
					m_Button.gameObject.SetActive(true);
					m_Button.SetText(Context.Root.Process(owner.ButtonText));
				}
			}
			else
			{
				m_Button.gameObject.SetActive(false);
			}

			if(string.IsNullOrEmpty(owner.LogoSpriteName) == false)
			{
				m_LogoSprite.gameObject.SetActive(true);
				m_LogoSprite.spriteName = owner.LogoSpriteName;
			}
			else
			{
				m_LogoSprite.gameObject.SetActive(false);
			}

			for (int i = 0; i < m_TintableSprites.Length; i++)
			{
				m_TintableSprites[i].color = owner.Tint;		
			}

			for (int i = 0; i < m_SecondaryTintableSprites.Length; i++)
			{
				m_SecondaryTintableSprites[i].color = owner.SecondaryTint;
			}

			SetDisplayMode(PanelMode.Owner);

			// Set the ToggleButton's enabled state based on whether or not there are Device Stats associated with this item
			m_ToggleButton.ButtonEnabled = !string.IsNullOrEmpty(mTypeContext.GetValueOrElse("finalItemType.stats", string.Empty));
		}
		#endregion
		
		#region Button Events
		/// <summary>
		/// The action depends on the applied owner state. A mystery box opens the unboxing popup
		/// for the instance's controller, and peak play locates the first peak-play fleet.
		/// Fleet-locating entries locate the mission fleet keyed by CRAFT: plus the type, and Core
		/// opens the extraction dialog. Nothing happens when there is no base control.
		/// </summary>
		public void OnOwnerButtonPress()
		{
			var obj = RootView.Inst.BaseControl;
			if (obj == null)
				return;
						
			if(mCurrentState == "MysteryBox")
			{
				// The controller is looked up by the instance's Id. With no instance context or no
				// matching controller, nothing happens and the dialog stays open.
				var mbc = mInstanceContext == null ? null : RootView.Inst.BaseControl.FindObj<MysteryBoxController>(mInstanceContext.GetValueOrElse("Id", -1).ToString());
				if(mbc != null)
				{
					GameEventManager.Inst.SpawnMysteryUnboxingPopup(mbc, "workshop");
					BackButtonClose();
				}
			}
			else if(mCurrentOwner.State == "PeakPlay")
			{
				var peakPlayPath = mTypeContext.GetValueOrElse("inPeakPlayList.0", string.Empty);
				if (!string.IsNullOrEmpty(peakPlayPath))
				{
					// All open UI is closed before the peak-play fleet is located.
					UIManager.Inst.CloseAll();
					RootView.Inst.LocatePeakFleet(peakPlayPath);
				}
			}
			else
			{
				var fleetShowType = mTypeContext.GetValueOrElse("fleetShowType", string.Empty);
				if ( mCurrentOwner.LocateFleet && !string.IsNullOrEmpty(fleetShowType) )
				{
					CloseAll();
					RootView.Inst.LocateMissionFleet(0, fleetShowType,"CRAFT:"+mTypeContext.GetValueOrElse("type", string.Empty), FindFleetTargetWorker.FleetLocationType.MissionKey);
				}
				else if(mCurrentState == "Core")
				{
					var coreData = mTypeContext.GetValueOrElse("type", string.Empty);
					GameEventManager.Inst.SpawnCoreExtractionDialog(coreData);
                    BackButtonClose();
				}
			}			
		}
		#endregion

		#region Toggle Button Events
		/// <summary>
		/// Cycles between panels: from stats or the mystery box back to the owner panel, and from
		/// the owner panel to the mystery box panel when the tag is MysteryBox, otherwise to stats.
		/// </summary>
		public void OnStatsDisplayPress()
		{
			// Click to return back owner panel
			if(mCurrentPanelMode == PanelMode.Stats || mCurrentPanelMode == PanelMode.MysteryBox)
			{
				SetDisplayMode(PanelMode.Owner);
			}
			else if(mTypeContext.GetValueOrElse("tag", string.Empty) == "MysteryBox")
			{
				SetDisplayMode(PanelMode.MysteryBox);
				
				if(mInitialisedStrongbox == false)
				{
					mInitialisedStrongbox = true;
					m_MysteryBoxPanel.Init(mTypeContext.GetValueOrElse("type", string.Empty));
				}
			}
			// Click to view stats
			else
			{
				SetDisplayMode(PanelMode.Stats);
			}
		}
		#endregion

		#region HullToken Button Events
		public void OnEquipTokenButtonPressed()
		{
			// Reads the hull type from part1Type.type of the bound context and opens the equip
			// dialog for it.
			Close();
			Context context = Context.Root.Get(m_PathComponent.FullContextPath);
			var hullName = context.GetValueOrElse("part1Type.type", string.Empty);
			GameEventManager.Inst.SpawnHullTokenEquipHullDialog(hullName);
		}
		#endregion

		#region Find Component Button Events
		public void OnFindPersistentComponentButtonPressed()
		{
			// Opens the find dialog for the bound item's type value.
			Close();
			Context context = Context.Root.Get(m_PathComponent.FullContextPath);
			var type = context.GetValueOrElse("type", string.Empty);
			GameEventManager.Inst.SpawnFindPersistentComponentDialog(type);
		}
		#endregion
	}
}
