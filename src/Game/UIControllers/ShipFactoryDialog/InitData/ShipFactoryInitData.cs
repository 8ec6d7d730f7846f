/*
 * Builds the init data that decides whether the ship factory dialog may open, and which ship or
 * hull type it opens on. The shared base refuses to open while the base is in combat and shows a
 * popup. It checks again once the prefab is ready, then reports a refit or new-ship UI event to
 * the script trigger system. The refit variant carries a ship id and marks itself invalid for a
 * ship that is not available. The new-ship variant resolves its hull type in PreInit, before
 * CanLoadDialog is asked. It tries the requested type, then the last hull used in the factory,
 * then a fixed fallback hull, then any buildable hull.
 */
namespace Game.UIControllers.ShipFactoryDialog.InitData
{
    using global::Game.Controllers;
    using global::Game.Controllers.Base;
    using global::Game.Entity;

    using Lib.Core.Process;
    using Lib.Core.Utils;
    using Lib.Core.Logging;
    using Lib.Engine.GameData;
    using Lib.Engine.UIManagement;

    using UnityEngine;

    /// <summary>
    /// Base class of init data for opening the Ship Factory Dialog
    /// </summary>
    public abstract class ShipFactoryInitData : DialogInitProperties
    {

        protected ShipFactoryInitData() { }

        /// <summary>
        /// Checks to make sure it's ok to open the dialog
        /// </summary>
        /// <returns>false if you can't open</returns>
        public override bool CanLoadDialog()
        {
            // Only this check shows the popup; the repeat in PrefabReadyShouldContinueLoad stops
            // silently.
            if (Singleton<RootView>.Inst.BaseInCombat)
            {
                Singleton<GameEventManager>.Inst.AddPopupDialog("buap", "/dialog.messagebox.buap", null, string.Empty, string.Empty, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab", RootView.LAYER_WARNING_DIALOGS, 0);
                return false;
            }

            return base.CanLoadDialog();
        }
        
        public override bool PrefabReadyShouldContinueLoad()
        {
            // Combat can begin while the prefab loads, so the check runs again before loading goes
            // on.
            if(Singleton<RootView>.Inst.BaseInCombat)
            {
                return false; 
            }

            return base.PrefabReadyShouldContinueLoad();
        }
        
        /// <summary>
        /// Sends the refit or new ship UI event to the script trigger system once the dialog is loaded
        /// </summary>
        /// <param name="controller"></param>
        public override void OnDialogLoaded(DialogController controller)
        {
            base.OnDialogLoaded(controller);

            BaseController baseControl = Singleton<RootView>.Inst.BaseControl;
            if (baseControl != null && baseControl.ScriptTriggerSystem != null)
            {
                // The event name follows IsRefit, which each subclass fixes as a constant.
                if (IsRefit)
                {
                    baseControl.ScriptTriggerSystem.OnUIEvent("Ship Factory Refit");
                }
                else
                {
                    baseControl.ScriptTriggerSystem.OnUIEvent("Ship Factory New");
                }
            }
        }

        /// <summary>
        /// Set to true if you are refitting an existing ship.  Used to set up the correct UI elements.
        /// </summary>
        public abstract bool IsRefit { get; }
    }

    /// <summary>
    /// Data used for refitting a ship
    /// </summary>
    public sealed class RefitShipInitData : ShipFactoryInitData
    {
        private static Logger log = Log.GetLoggerForClass(typeof(RefitShipInitData));

        public RefitShipInitData(BaseShipController controller)
        {
            mId = controller.Id;

            // The id is still stored, but mIsValid makes CanLoadDialog refuse, so no dialog opens
            // for this data.
            if (!controller.IsAvailableShip)
            {
                mIsValid = false;
                log.Remote("ERROR.RefitShipInitData.RefitShipInitData", "RefitShipInitData should not be created for a template hull");
            }
        }

        public override bool IsRefit
        {
            get { return true; }
        }

        public override bool CanLoadDialog()
        {
            return mIsValid && base.CanLoadDialog();
        }

        public string ShipId { get { return mId; } }

        private string mId;

        private bool mIsValid = true;
    }

    /// <summary>
    /// Data for new ship
    /// </summary>
    public sealed class EditNewShipInitData : ShipFactoryInitData
    {
        private static Logger log = Log.GetLoggerForClass(typeof(EditNewShipInitData));

        const string FALLBACK_HULL_CORVETTE = "HUL_REB_LBR_MET_02";

        /// <summary>
        /// Type of the hull to edit; defaults to an empty string.
        /// </summary>
        private string mShipType = string.Empty;

        public EditNewShipInitData() : base()
        {
        }

        public override bool IsRefit
        {
            get { return false; }
        }

        public string ShipType
        {
            get { return mShipType; }
            set { mShipType = value; }
        }

        /// <summary>
        /// PreInit does ALL of the conditional ship type validation, including falling back on the
        /// player's previous hull.
        /// </summary>
        public override void PreInit()
        {
            base.PreInit();
            
            Context objectContext = Context.Root.Get("objects");
            // An empty type and an unbuildable type both fall through to the same search, and that
            // search overwrites mShipType.
            if (string.IsNullOrEmpty(mShipType))
            {
                FindDefaultShipType( objectContext );
            }
            else if( !CanBuildShipType( objectContext, mShipType ) )
            {
                FindDefaultShipType( objectContext );
            }
        }

        private bool CanBuildShipType(Context objectContext, string hull)
        {
            // A missing "RES_" entry, or an empty "platforms" value, puts no platform limit on the
            // hull. A non-empty value is a plain substring test against the current platform
            // type's name.
            var resource = objectContext.Exists("RES_" + hull) as Context;
            if (resource != null)
            {
                string platforms = resource.GetValueOrElse("platforms", string.Empty);
                if (!string.IsNullOrEmpty(platforms) && !platforms.Contains(Singleton<RootView>.Inst.PlatformComms.PlatformType.ToString()))
                {
                    return false;
                }
            }

            var hullContext = objectContext.Exists(hull) as Context;
            // A hull needs its own object context and its "cb" value equal to exactly 1. A missing
            // hull, or any other value, is unbuildable.
            if (hullContext != null) return (hullContext.GetValueOrElse("cb", 0) == 1);
            return false;
        }

        private void FindDefaultShipType(Context objectContext)
        {
            mShipType = string.Empty;
            var factoryController = Singleton<RootView>.Inst.BaseControl.ShipFactory;
            if (factoryController.IsAlive())
            {
                // If the factory controller is not alive, or holds no lastHullId, the search goes
                // straight to FindFallbackShipType.
                string lastHullId = factoryController.CurrentContext.GetValueOrElse("lastHullId", string.Empty);
                if (!string.IsNullOrEmpty(lastHullId))
                {
                    //the last hull constructed/refit id may either be a hull id 
                    //or a hull object id
                    if (!string.IsNullOrEmpty(lastHullId))
                    {
                        // A value that passes the buildable check is used as is, as a hull type.
                        if (CanBuildShipType(objectContext, lastHullId))
                        {
                            //cause it must be a hull id
                            mShipType = lastHullId;
                            return;
                        }
                        else if (System.Text.RegularExpressions.Regex.IsMatch(lastHullId, @"^\d+$")) //INT given
                        {
                            var shipController = Singleton<RootView>.Inst.BaseControl.FindObj<BaseShipController>( lastHullId );
                            if ( shipController.IsAlive() )
                            {
                                string hull = shipController.CurrentContext.GetValueOrElse( "type.type", string.Empty );
                                if (!string.IsNullOrEmpty(hull) && CanBuildShipType(objectContext, hull))
                                {
                                    mShipType = hull;
                                    return;
                                }
                            }
                        }
                    }
                }
            }
            // This line is reached whenever neither reading of lastHullId gives a buildable hull.
            FindFallbackShipType(objectContext);
        }

        private void FindFallbackShipType(Context objectContext)
        {

            mShipType = string.Empty;
            // The fixed hull is tried first; the full hull list is searched only when it is not
            // buildable.
            if (CanBuildShipType(objectContext, FALLBACK_HULL_CORVETTE ) )
            {
                mShipType = FALLBACK_HULL_CORVETTE;
            }
            else
            {
                var allHulls = Singleton<RootView>.Inst.HullList();
                // The loop does not stop at a match, so mShipType ends as the last buildable hull
                // in the list. It stays empty if none is buildable.
                foreach (var hull in allHulls)
                {
                    if (CanBuildShipType(objectContext, hull))
                    {
                        mShipType = hull;
                    }
                } 
            }
            

        }

        public override bool CanLoadDialog()
        {
            // An empty type here means every step in PreInit failed to find a buildable hull, so
            // the dialog is refused and the failure logged.
            if ( string.IsNullOrEmpty(mShipType ) )
            {
                log.Remote("ERROR.EditNewShipInitData.CanLoadDialog", "Unable to find a valid ship to edit.");
                return false;
            }

            return base.CanLoadDialog();
        }
    }
}
