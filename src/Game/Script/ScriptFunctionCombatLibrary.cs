/*
 * Maps script function names to setters and actions on the current combat view. Init registers
 * each handler, and every handler asks GetView for the view at the moment the script calls it
 * instead of keeping one. A handler whose view lookup returns null returns with no effect. The
 * eight control flags need a CombatTutorialView, while arc hiding and ship selection ask for a
 * CombatView.
 */
using Lib.Engine.Script;

namespace Game.Script
{
    /// <summary>
    /// Script library registered under the name "combat". The tutorial battle scripts switch the
    /// player's controls off and on through the script interfaces of the combat view, and select
    /// or unselect the player's ships.
    /// </summary>
    public sealed class ScriptFunctionCombatLibrary : ScriptFunctionLibrary
    {
        #region Constants
        public const string NAME = "combat";
        #endregion

        public override string Name { get { return NAME; } }

        public override void Init(ScriptInstance instance)
        {
            base.Init(instance);

            // Only the tutorial combat view takes these settings; the plain view refuses them.
            Register<bool>("setMovementDisabled", value => SetOnTutorialView(view => view.MovementDisabled = value));
            Register<bool>("setRotateDisabled", value => SetOnTutorialView(view => view.RotateDisabled = value));
            Register<bool>("setGroupSelectionDisabled", value => SetOnTutorialView(view => view.GroupSelectionDisabled = value));
            Register<bool>("setDragSelectDisabled", value => SetOnTutorialView(view => view.DragSelectDisabled = value));
            Register<bool>("setHideShipSelectionUI", value => SetOnTutorialView(view => view.HideShipSelectionUI = value));
            Register<bool>("setSelectAllDisabled", value => SetOnTutorialView(view => view.SelectAllDisabled = value));
            Register<bool>("setCombatNodeDragDisabled", value => SetOnTutorialView(view => view.CombatNodeDragDisabled = value));
            Register<bool>("setClearPrimaryTargetDisabled", value => SetOnTutorialView(view => view.ClearPrimaryTagetDisabled = value));
            // Arc hiding asks GetView for a CombatView rather than a CombatTutorialView, so it has
            // its own method instead of going through SetOnTutorialView.
            Register<bool>("setHideShipArcs", SetHideShipArcs);
            // These two take no script argument.
            Register("selectAllShips", SelectAllShips);
            Register("unselectAllShips", UnselectAllShips);
        }

        /// <summary>
        /// The lambda captures the script's value, and this method runs it only once a tutorial
        /// view is found. When GetView returns null the setter never runs.
        /// </summary>
        private void SetOnTutorialView(System.Action<CombatTutorialView> set)
        {
            var view = GetView<CombatTutorialView>();
            if (view == null) { return; }
            set(view);
        }

        private void SetHideShipArcs(bool hide)
        {
            var view = GetView<CombatView>();
            if (view == null) { return; }
            view.HideShipArcs = hide;
        }

        private void SelectAllShips()
        {
            var view = GetView<CombatView>();
            if (view == null) { return; }
            view.SelectAllShips(true);
        }

        private void UnselectAllShips()
        {
            var view = GetView<CombatView>();
            if (view == null) { return; }
            view.UnselectAllShips(true);
        }
    }
}
