/*
 * A switch group of Blueprint entries that sets visibility from the game's current "loot" feature
 * version and each entry's discovery state, then forces a table reposition and a scroll reset.
 */
using UnityEngine;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Game.UIControllers.Common.ContextSwitch;
using Game.UIControllers.StoreDialog.Components.Blueprints;
using Game.Entity;

namespace Game.UIControllers.StoreDialog.Components.Blueprints
{
    public class BlueprintGroup : SwitchGroup
    {
        protected override void Start()
        {
            base.Start();
            // Requests a table reposition as soon as the group starts.
            mLayoutTable.repositionNow = true;
        }

        public bool ShowAllBlueprints(bool show)
        {
            // Counts the blueprints left visible.
            int i = 0;
            int curVersion = Singleton<RootView>.Inst.BaseControl.GameFeatures.GetVersion("loot");
            if (mSwitches != null && mSwitches.Count > 0)
            {
                for (int j = 0; j < mSwitches.Count; j++)
                {
                    Blueprint b = mSwitches[j] as Blueprint;
                    // The window is inclusive: LootVersion 2 with MaxLootVersion 4 qualifies at
                    // versions 2 to 4. Discovered blueprints qualify at any version.
                    if ((b.LootVersion <= curVersion && b.MaxLootVersion >= curVersion) || b.BlueprintDiscovered)
                    {
                        // With show false, only discovered and unfinished blueprints stay visible;
                        // with show true every qualifying blueprint is shown.
                        if (!show && (!b.BlueprintDiscovered || b.BlueprintFinished))
                        {
                            if (b.gameObject.activeSelf)
                            {
                                b.gameObject.SetActive(false);
                            }
                            continue;
                        }
                        else
                        {
                            b.gameObject.SetActive(true);
                            i++;
                            continue;
                        }
                    }
                    else
                    {
                        // Undiscovered blueprints outside the version window are always hidden.
                        if (b.gameObject.activeSelf)
                        {
                            b.gameObject.SetActive(false);
                        }
                    }
                }
            }
            // The reposition and scroll reset run even when no visibility changed.
            mLayoutTable.repositionNow = true;
            mScrollView.ResetPosition();
            // False when nothing is visible, which BlueprintCategoryManager uses to hide the whole
            // category.
            if (i == 0)
            {
                return false;
            }
            return true;
        }
    }
}
