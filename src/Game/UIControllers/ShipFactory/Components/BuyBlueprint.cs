/*
 * Lets the player buy all remaining pieces of a blueprint. Start collects every
 * BlueprintController under the base control, and Init picks one by its type id and points the
 * counter and cost button context paths at it. A click reads the completion coin cost: a positive
 * cost goes through a queued spend-confirmation dialog, and a zero or negative cost buys straight
 * away. Both purchase paths raise the static OnBuyAllBlueprintPieces event.
 */
using UnityEngine;

using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Game.Entity;
using Game.Controllers.Base;
using Game.UIControllers.SpendConfirmation;

namespace Game.UIControllers.ShipFactory.Components {
	public class BuyBlueprint : TaldevexBehaviour {
		protected const string BLUEPRINT_COST_CONTEXT = ".completeCost.Coins";
		
		[SerializeField]
		protected ContextPathComponent mRootContextPath;
		
		[SerializeField]
		private ContextPathComponent mBuyBlueprintButtonPath;
		
		[SerializeField]
		private ContextPathComponent mCounterPath;
		
		protected System.Collections.Generic.List<BlueprintController> mBlueprintControllers;
		
		protected BlueprintController mCurrentBlueprintController;
		
		public delegate void BuyAllBlueprintPieces();
		/// <summary>
		/// Static, so every subscriber hears purchases made from any instance.
		/// </summary>
		public static event BuyAllBlueprintPieces OnBuyAllBlueprintPieces;
		
		public string ObjectPath {
			get;
			set;
		}
		
		void Start() {
			InitControllers();
		}
		
		private void InitControllers() {
			// Filled only once. FindBlueprintController also calls this, so a lookup made before
			// Start still has the list.
			if(mBlueprintControllers == null) {
				mBlueprintControllers = new System.Collections.Generic.List<BlueprintController>();
				foreach(BlueprintController bpc in Singleton<RootView>.Inst.BaseControl.FindAllObjectsOf<BlueprintController>()) {
					mBlueprintControllers.Add(bpc);
				}
			}
		}
		
		public virtual void Init(string path) {
			Context blueprintController = Context.Root.Get(path);
			// Uses the context's type value as the id; when it is missing, the empty id usually
			// matches no controller and nothing changes.
			Init(path, blueprintController.GetValueOrElse("type", string.Empty));
		}
		
		public virtual void Init(string path, string id) {
			// If no controller matches, the previous controller and paths remain in place.
			BlueprintController bc = FindBlueprintController(id);
			if(bc != null) {
				this.mCurrentBlueprintController = bc;
				
				if(mRootContextPath != null) {
					mRootContextPath.Path = StringUtil.EmptyStringBuilder.Append('/').Append(bc.FullContextStr).ToString();
				}
				
				mCounterPath.Path = StringUtil.EmptyStringBuilder.Append('/').Append(bc.FullContextStr).ToString();
				// Example: a FullContextStr of "base.bp" gives the counter path "/base.bp" and the
				// button path "/base.bp.completeCost.Coins". The root path is optional and is
				// skipped when unassigned.
				mBuyBlueprintButtonPath.Path = StringUtil.EmptyStringBuilder.Append('/').Append(bc.FullContextStr).Append(BLUEPRINT_COST_CONTEXT).ToString();
			}
		}

		public virtual void Init(BlueprintController bc) {
			if (bc != null) {
				this.mCurrentBlueprintController = bc;
			}
		}

		/// <summary>
		/// Linear scan with an ordinal string comparison that returns the first controller whose
		/// TypeId equals id, or null.
		/// </summary>
		protected BlueprintController FindBlueprintController(string id) {
			if(mBlueprintControllers == null) {
				InitControllers();
			}

			for(int i=0; i<mBlueprintControllers.Count; i++) {
				if(mBlueprintControllers[i].TypeId == id) {
					return mBlueprintControllers[i];
				}
			}

			return null;
		}
		
		public virtual void OnBuyBlueprintPiecesClick() {	
			// Needs an earlier Init to have set the current controller; a missing cost value reads
			// as 0 and buys without confirmation.
			int cost = mCurrentBlueprintController.CurrentContext.GetValueOrElse("completeCost.Coins.cost", 0);
			if(cost > 0) {
				Singleton<UIManager>.Inst.QueueDialog(new global::Game.UIControllers.SpendConfirmation.InitData.SpendConfirmInitData(cost, Call.Make(OnBuyBlueprintConfirm), this.gameObject, "blueprint_complete"));
			} else {
				mCurrentBlueprintController.BuyBlueprint();
				if(OnBuyAllBlueprintPieces != null) {
					OnBuyAllBlueprintPieces();
				}
			}
		}

		private void OnBuyBlueprintConfirm() {
			mCurrentBlueprintController.BuyBlueprint();
			if(OnBuyAllBlueprintPieces != null) {
				OnBuyAllBlueprintPieces();
			}
		}
	}
}
