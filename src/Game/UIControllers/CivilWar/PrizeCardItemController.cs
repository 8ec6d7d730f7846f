/*
 * Shows one prize entry and opens an info popup when it is tapped. Init writes the quantity label
 * and prepares the reward context found at the component's context path. OnPrizeClick then reads
 * the completedItem entry under that path to decide which popup, if any, to spawn.
 */
using Lib.Core;
using Lib.Core.Components;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Analytics;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Game.Entity;
using Game.UIControllers.CivilWar.Leaderboard;
using Game.UIControllers.Common;
using Game.UIControllers.Common.BlueprintPopupDialog.Handheld;
using Game.UIControllers.Common.ResearchPopupDialog.Handheld;
using Game.Utils;
using UnityEngine;
using Game.Data;

namespace Game.UIControllers.CivilWar
{
	internal class PrizeCardItemController : TaldevexBehaviour
	{
		private static Logger log = Log.GetLoggerForClass(typeof(PrizeCardItemController));
		
		[SerializeField] private UITextureComponent UITextureComponent;
		[SerializeField] private UILabel QuantityLabel;
		[SerializeField] private ContextPathComponent mContextPath;

		private HandheldBlueprintPopupDialog mPopupDialog;
		private HandheldStatsPopupDialog mResearchPopupDialog;
		private HandheldBlueprintPopupDialog mBlueprintPopupDialog;

		public void Init( string quantity )
		{
			// The label is the quantity passed through FormatNumberPlacesStr, with " x " in front
			// of it.
			QuantityLabel.text = StringUtil.EmptyStringBuilder.Append( " x " ).Append(StringUtil.FormatNumberPlacesStr(quantity)).ToString();

			Context rewardContext = Context.Root.Get(mContextPath.Path);
			GameContextUtils.SetupCompleteItmeContext(rewardContext);
		}

		private static bool ShouldShowInfoDialog(string invCategory)
		{
			// The listed inventory categories get no popup. An empty or missing category is not in
			// the list, so it does get one.
			return invCategory != "Part" && invCategory != "Core" && invCategory != "Scrap" && invCategory !="Pattern"
				&& invCategory != "Coins" && invCategory != "Amber";
		}

		public void OnPrizeClick()
		{
			if (mContextPath.Path == null)
			{
				log.Error("Context is null, unable to spawn help");
				return;
			}
			
			// For example, path "reward.0" reads its item data from "reward.0.completedItem".
			string path = StringUtil.EmptyStringBuilder.Append(mContextPath.Path).Append(".completedItem").ToString();
			Context context = Context.Root.Get(path);

			string contextType = context.GetValueOrElse("type", string.Empty);
			string contextTag = context.GetValueOrElse("tag", string.Empty);
			string invCategory = context.GetValueOrElse("invCategory", string.Empty);
			
			if (ShouldShowInfoDialog(invCategory))
			{
				// Mystery boxes open their own info view, keyed by the item type. Every other item
				// gets the generic popup for the context path.
				if (contextTag == "MysteryBox")
				{
					Singleton<GameEventManager>.Inst.LoadMysteryBoxInfo(contextType, string.Empty, RootView.LAYER_PRIMARY_DIALOGS, 0);
				}
				else
				{
					Singleton<GameEventManager>.Inst.SpawnEventItemInfoPopup(path, RootView.LAYER_PRIMARY_DIALOGS, 0);
				}
			}
		}

		protected override void OnTaldevexDestroy()
		{
			base.OnTaldevexDestroy();
		}
	}
}
