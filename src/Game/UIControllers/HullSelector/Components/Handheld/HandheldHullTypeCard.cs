/*
 * Fills one type card in the handheld hull selector. Init reads type.type from the card's context,
 * sets the description and asks the parent HandheldHullSelectorDialog how many ships of that type
 * the selected tab holds. UpdateContent repeats the count when the dialog refreshes its cards.
 */
using Game.Controllers.Base;
using Game.UIControllers.Common.ScrollingCardDialog;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.HullSelector.Components.Handheld
{
	public class HandheldHullTypeCard : ScrollingCardController
	{
        /// <summary>
        /// This is the one hull type whose card shows a fixed description string in place of the
        /// context's short description.
        /// </summary>
        private const string M_PATHFINDER_CORVETTE_TYPE = "HUL_REB_LBR_MET_01";

        [SerializeField]
		private UILabel mShipsAvailable;
        [SerializeField]
        private ContextLabelComponent mTypeDescription;

        private string mHullType;

        public string HullType
        {
            get { return mHullType; }
        }
		public override void Init(int index, string contextPath)
		{
			base.Init(index, contextPath);
            // The card id is the context path.
            mCardId = contextPath;
            string type;
            // If type.type is missing, type stays null, mHullType keeps its previous value and the
            // count below is skipped.
            if (mController.CurrentContext.TryGetValue<string>("type.type", out type))
            {
                mHullType = type;
            }
            if (mTypeDescription != null && mController.CurrentContext.TryGetValue<string>("type.type", out type))
            {
                if (type == M_PATHFINDER_CORVETTE_TYPE)
                {
                    mTypeDescription.SetText("[/s.stats_Hull_Corvette_Description]");
                }
                else
                {
                    mTypeDescription.SetText("[type.shortDescription]");
                }
            }
            // The parent must be a HandheldHullSelectorDialog here. The text is the count followed
            // by a bracketed ships key, which Context.Root.Process then expands.
            if (mShipsAvailable != null && !string.IsNullOrEmpty(type))
            {
                int count = (mParentDialogController as HandheldHullSelectorDialog).ShipsAvailableType(type);
                mShipsAvailable.text = Context.Root.Process(StringUtil.EmptyStringBuilder.Append(count.ToString()).Append(" [/s.unity_common_ships]").ToString());
            }
		}
		/// <summary>
		/// Unlike Init, this skips a parent of any other type instead of failing.
		/// </summary>
		public override void UpdateContent()
		{
            HandheldHullSelectorDialog dialog = mParentDialogController as HandheldHullSelectorDialog;
            if (mShipsAvailable != null && dialog != null)
            {
                // The count is looked up by mHullType.
                int count = dialog.ShipsAvailableType(mHullType);
                mShipsAvailable.text = Context.Root.Process(StringUtil.EmptyStringBuilder.Append(count.ToString()).Append(" [/s.unity_common_ships]").ToString());
            }
        }
    }
}
