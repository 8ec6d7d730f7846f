/*
 * Tracks which ship a base module is building, fed by property updates from the server, and keeps
 * persistent components reserved while a build or refit runs. OnBasePropertySet resolves a
 * "constructingId" to a ship controller. If that ship does not exist yet, it subscribes to
 * OnNewShipController and catches the ship when it appears. An id of zero releases the ship, and
 * the ship is disposed if a "conship" activity was cancelled first. The "pcu" event swaps the
 * reserved component set, which is released again on completion, on cancellation or in Dispose.
 * Ids from "hull." properties are collected for IsTemplateHull.
 */
using System.Collections.Generic;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game.Controllers.Base
{
    public class ShipFactoryController : ModuleController
    {
        /// <summary>
        /// Kept as a string so HandleOnNewShipController can compare it directly with a ship's Id;
        /// it stays "0" until a positive id arrives.
        /// </summary>
        private string mConstructingShipId = "0";
        private BaseShipController mCurrentConstructingShip;
        private bool mIsCurrentShipConstruct;
        /// <summary>
        /// Set once the first ship id, or a zero id, has been handled; after that, a ship resolved
        /// late in HandleOnNewShipController is marked as constructing whatever the refit flag
        /// says.
        /// </summary>
        private bool mFirstShipConstructIdSent;
        private bool mCancelledShipBuild;
        private List<string> mTemplateHullIds = new List<string>();
        /// <summary>
        /// Component ids currently reserved through PersistentComponentController; null whenever
        /// nothing is held.
        /// </summary>
        private string[] mReservedPersistentControllers;

        public override void Init(BaseController controller, string context, bool isPlacement)
        {
            base.Init(controller, context, isPlacement);
			// Default crafting context, kept until a "craftingRecipe" property replaces it.
			CurrentContext["crafting"] = "static.consumable";
			CurrentContext["craftingRecipe"] = string.Empty;
        }

        public override void Dispose()
        {
            // Unsubscribes in case a ship id was still waiting for its controller, then releases
            // any components still reserved.
            Controller.OnNewShipController -= HandleOnNewShipController;
            
            PersistentComponentController.ReserveComponents(mReservedPersistentControllers, false);
            mReservedPersistentControllers = null;

            base.Dispose();
        }

        public bool IsTemplateHull(string id)
        {
            // The list can hold duplicates, because every "hull." property appends its value.
            return mTemplateHullIds.Contains(id);
        }

        public override void OnBasePropertySet(string name, object value)
        {
            if (name == "craftingRecipe")
            {
                // For example, recipe "abc" becomes ">!/objects.abc".
                CurrentContext["crafting"] = ">!/objects." + value;
            }
            else if (name == "constructingId")
            {
                // The value is unboxed as int, so any other boxed type throws
                // InvalidCastException.
                if ((int) value > 0)
                {
                    mConstructingShipId = value.ToString();
                
                    BaseShipController baseShipController = Controller.FindObj<BaseShipController>(mConstructingShipId);
                    if (baseShipController != null)
                    {
                        mCurrentConstructingShip = baseShipController;
                        if (!mFirstShipConstructIdSent)
                        {
                            // Only the first resolved ship takes the refit flag; later ids leave
                            // IsConstructing as it is.
                            mCurrentConstructingShip.IsConstructing = mIsCurrentShipConstruct;
                            mFirstShipConstructIdSent = true;
                        }
                    }
                    else
                    {
                        // Removing before adding keeps a single subscription when several ids
                        // arrive before their ships exist.
                        Controller.OnNewShipController -= HandleOnNewShipController;
                        Controller.OnNewShipController += HandleOnNewShipController;
                    }
                }
                else if ((int) value == 0)
                {
                    if (mCurrentConstructingShip != null)
                    {
                        // A cancelled new build whose ship is still marked constructing is
                        // disposed; in every other case the ship only stops being marked as
                        // constructing.
                        if (mCancelledShipBuild && mCurrentConstructingShip.IsConstructing)
                        {
                            mCurrentConstructingShip.Dispose();
                            mCancelledShipBuild = false;
                        }
                        else
                        {
                            mCurrentConstructingShip.IsConstructing = false;
                        }

                        mCurrentConstructingShip = null;
                    }
                    // This is also set when no ship was tracked, so any ship resolved later is
                    // marked constructing regardless of the refit flag.
                    mFirstShipConstructIdSent = true;
                }
            }
            else if (name == "isConstructingRefit")
            {
                // A value of zero sets the flag to true and any other value sets it to false; the
                // flag only reaches the first resolved ship.
                mIsCurrentShipConstruct = (int) value == 0;
            }
            else if (name.StartsWith("hull."))
            {
                var shipId = value.ToString();
                // If the hull's controller already exists it is marked at once; otherwise only the
                // id is recorded.
                mTemplateHullIds.Add(shipId);

                BaseShipController hull = Controller.FindObj<BaseShipController>(shipId);
                if (hull != null)
                {
                    hull.SetAsHull();
                }
            }

            base.OnBasePropertySet(name, value);
        }

        public override bool DispatchEvent(string[] tokens)
        {
            // tokens[2] names the event; for "pcu", tokens[3] is an optional semicolon list, so
            // "a;;b" gives ["a","b"]. The event counts as handled even without that list.
            switch (tokens[2])
            {
                case "pcu":
                    if (tokens.Length > 3)
                    {
                        OnPersistentComponentUpdate(tokens[3].Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries));
                    }
                    return true;

                default:
                    return base.DispatchEvent(tokens);
            }
        }

        private void OnPersistentComponentUpdate(string[] componentIds)
        {            
            // The previous set (null on the first update) is released before the new one is
            // reserved, so ids that appear in both sets end up reserved again.
            PersistentComponentController.ReserveComponents(mReservedPersistentControllers, false);

            mReservedPersistentControllers = componentIds;

            PersistentComponentController.ReserveComponents(mReservedPersistentControllers, true);
        }

        private void HandleOnNewShipController(BaseShipController obj)
        {
            // Other ships are ignored and the handler stays subscribed until the awaited ship
            // arrives.
            if (mConstructingShipId != obj.Id)
            {
                return;
            }

            BaseShipController constructingShip = Controller.FindObj<BaseShipController>(mConstructingShipId);
            if (constructingShip != null)
            {
                mCurrentConstructingShip = constructingShip;
                if (!mFirstShipConstructIdSent)
                {
                    mCurrentConstructingShip.IsConstructing = mIsCurrentShipConstruct;
                    mFirstShipConstructIdSent = true;
                }
                else
                {
                    mCurrentConstructingShip.IsConstructing = true;
                }
            }

            // Unsubscribes only once the matching ship has arrived.
            Controller.OnNewShipController -= HandleOnNewShipController;
        }

        protected override void ResponseOnConstructionComplete(string id)
        {
            PersistentComponentController.ReserveComponents(mReservedPersistentControllers, false);
            mReservedPersistentControllers = null;

            base.ResponseOnConstructionComplete(id);
        }

        protected override void ResponseOnInstanceActivityCancelled(string name)
        {
            // Only a cancelled new build sets the flag; the next zero "constructingId" reads it to
            // decide whether to dispose the ship.
            if (name == "conship")
            {
                mCancelledShipBuild = true;
            }

            // Both new builds and refits release their reserved components when cancelled.
            if (name == "refitship" || name == "conship")
            {
                PersistentComponentController.ReserveComponents(mReservedPersistentControllers, false);
                mReservedPersistentControllers = null;
            }
            
            base.ResponseOnInstanceActivityCancelled(name);
        }

        public void EditNewHull(string hullType)
        {
            Comms.EditInst(Id, hullType);
        }
    }
}
