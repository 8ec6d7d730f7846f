/*
 * A scrolling card for one blueprint object. Init always shows the discovered face, derives the
 * card id from the context path and gives that path to the child HandheldBlueprintItem. Setting
 * Controller also initialises the child with the controller cast to BlueprintController.
 * BlueprintFinished, BlueprintDiscovered and LootVersion are plain state kept for callers, and
 * FadeSpriteIn restarts the completed sprite's fade.
 */
using Game.Controllers;

using Game.Controllers.Base;
using Game.Controllers.Managers;
using Game.Entity;
using Game.UIControllers.Common.BlueprintPopupDialog.Mobile;
using Game.UIControllers.Common.ScrollingCardDialog;
using Game.UIControllers.ShipFactory;

using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;

using UnityEngine;

namespace Game.UIControllers.Blueprints.Components.Handheld {
    public class HandheldBlueprintItemCard : ScrollingCardController {
        [SerializeField]
        protected GameObject mUndiscoveredCard;

        [SerializeField]
        protected GameObject mDiscoveredCard;

        [SerializeField]
        protected HandheldBlueprintItem mBlueprint;

        [SerializeField]
        private UIWidget mCompletedSpriteTweenContainer;

        [SerializeField]
        private TweenAlpha mCompletedSpriteTweenAlpha;

        protected MobileBlueprintPopupDialog mPopupDialog;

        private bool mFinished;
        private bool mDiscovered;

        /// <summary>
        /// Starts at -1, and only changes through the LootVersion setter.
        /// </summary>
        private int mlootVersion = -1;

        public ObjectController Controller {
            get { return mController; }
            set {
                mController = value;

                // The cast yields null when the controller is not a BlueprintController, and that
                // null is passed on to the blueprint item.
                mBlueprint.Init(mController as BlueprintController);
            }
        }

        public bool BlueprintFinished {
            get { return mFinished; }
            set { mFinished = value; }
        }

        public bool BlueprintDiscovered {
            get { return mDiscovered; }
            set { mDiscovered = value; }
        }

        public int LootVersion {
            get { return mlootVersion; }
            set { mlootVersion = value; }
        }

        public GameObject UndiscoveredCard {
            get { return mUndiscoveredCard; }
            set { mUndiscoveredCard = value; }
        }

        public GameObject DiscoveredCard {
            get { return mDiscoveredCard; }
            set { mDiscoveredCard = value; }
        }

        public override void Init(int index, string contextPath) {
            base.Init(index, contextPath);
            DiscoveredCard.SetActive(true);
            UndiscoveredCard.SetActive(false);

            // Removes every "objects." from the path to form the id; for example, "objects.abc"
            // gives "abc".
            mCardId = contextPath.Replace("objects.", string.Empty);
            mBlueprint.ObjectPath = contextPath;
        }

        public void FadeSpriteIn() {
            if(mCompletedSpriteTweenContainer != null) {
                // The container is set to fully transparent before the tween restarts, so the
                // sprite starts hidden.
                mCompletedSpriteTweenContainer.alpha = 0.0f;
            }
            
            if(mCompletedSpriteTweenAlpha != null) {
				// Resets the tween to its start and plays it forward, so repeated calls replay the
				// whole fade.
				mCompletedSpriteTweenAlpha.ResetToBeginning();
				mCompletedSpriteTweenAlpha.PlayForward();
			}
        }
    }
}
