/*
 * Places the combat camera at the start of a battle. DoWork waits until the combat controller and
 * combat view exist, all ships are loaded and the scroll camera is set. It then picks one of four
 * handlers based on two things: whether the battle is still in its initial or countdown state, and
 * whether it is fleet against base or fleet against fleet. Countdown handlers frame the space
 * between the two sides or pan toward the outpost; later handlers jump to a ship or the outpost. A
 * handler returns Running when the entity it needs is not ready yet.
 */
using Game.Controllers;
using Game.Controllers.Combat;
using Game.Entity;
using Game.Entity.Base;
using Game.Entity.Combat;
using Game.Workers.ViewSwitch.Combat;
using Lib.Core.Utils;
using Lib.Core.Worker;
using Lib.Engine.Entity;
using UnityEngine;

namespace Game.Workers.ViewSwitch.Default
{
    public sealed class DefaultCombatViewSwitchWorker : CombatViewWorker
    {
        public DefaultCombatViewSwitchWorker()
        {

        }

        public override WorkResult DoWork()
        {

            CombatController combatController = Singleton<RootView>.Inst.CombatControl;
            CombatView view = Singleton<RootView>.Inst.CurrentView as CombatView;

            if (combatController == null || view == null || view.AllShipsLoaded == false ||
                view.ScrollCamera == null)
            {
                return WorkResult.Running;
            }

            // Initial and CountDown both count as before the battle; every other state uses the
            // in-battle handlers.
            if (combatController.CurrentState == CombatState.Initial ||
                combatController.CurrentState == CombatState.CountDown)
            {
                if (combatController.BattleType != CombatType.Fleet2Base)
                {
                    return ProcessCountdownFvF(view, combatController);
                }
                else
                {
                    return ProcessCountdownFvB(view, combatController);
                }
            }
            else
            {
                if (combatController.BattleType != CombatType.Fleet2Base)
                {
                    return ProcessFvF(view, combatController);
                }
                else
                {
                    return ProcessFvB(view, combatController);
                }
            }
        }


        private WorkResult ProcessFvF(CombatView view, CombatController combatController)
        {
            var ships = view.Ships;
            var coords = view.Iso;

            //see if this is player a spectator, or they have a ship in battle.
            //in the case of assisting an ally, we need to find that ships
            for (int i = 0; i < ships.Count; i++)
            {
                // A spectator jumps to the first ship in the list, and a participant jumps to
                // their first own ship. The ship's starting position is converted from server to
                // iso coordinates. If no ship qualifies, the worker keeps waiting.
                if (combatController.IsPlayerSpectator() || ships[i].ShipController.IsPlayerOwnShip)
                {
                    //let the view know where our first ship is
                    view.ScrollCamera.JumpTo(coords.serverToIsoCoords(ships[i].ShipController.InitPosition));
                    return WorkResult.Completed;
                }
            }

            return WorkResult.Running;
        }
     
        private WorkResult ProcessCountdownFvB(CombatView view, CombatController combatController)
        {
            // During countdown, fleet against base always uses the pan behaviour.
            return ProcessFvBPan(view, combatController);
        }
        
        private WorkResult ProcessCountdownFvF(CombatView view, CombatController combatController)
        {
            // Stays at zero when neither side has ships.
            Vector2 combined = Vector2.zero;
            int numPlayerShips = view.NumPlayerShips;
            int numEnemyShips = view.NumEnemyShips;

            if (numPlayerShips > 0 && numEnemyShips > 0)
            {
                combined = (view.PlayerCenterPoint + view.EnemyCenterPoint) / 2f;
            }
            else if (numPlayerShips > 0)
            {
                combined = view.PlayerCenterPoint;
            }
            else if (numEnemyShips > 0)
            {
                combined = view.EnemyCenterPoint;
            }

            // Moves 70% of the way from the player's centre toward the combined point. With the
            // player centre at (0,0) and the enemy centre at (10,0), the combined point is (5,0)
            // and the target is (3.5,0). With only player ships, the target is the player centre
            // itself.
            Vector2 target = (combined - view.PlayerCenterPoint) * 0.7f + view.PlayerCenterPoint;
            view.ScrollCamera.JumpTo(target);

            return WorkResult.Completed;
        }


        private WorkResult ProcessFvBPan(CombatView view, CombatController combatController)
        {
            // Takes the first outpost module controller; the pan waits until that controller has
            // an entity in the view.
            CombatOutpostModuleController controller = combatController.FindFirstObj<CombatOutpostModuleController>();

            Lib.Engine.Entity.Entity entity = view.GetEntityFromController(controller);
            if (entity != null)
            {
                if (view.NumPlayerShips > 0)
                {
                    Vector2 center = view.NumPlayerShips > 0 ? view.PlayerCenterPoint : view.EnemyCenterPoint;
                    Vector2 targetPos = (entity.Pos + center) / 2;
                    // With player ships present, the pan runs from the player centre to the point
                    // halfway between the outpost and that centre, with arguments 0.5 and 5.
                    view.PanToCenterPoint(view.PlayerCenterPoint, targetPos, 0.5f, 5f);
                }
                else
                {
                    // With no player ships, the pan runs from the outpost toward the enemy centre
                    // instead, with arguments 0.75 and 9.
                    view.PanToCenterPoint(entity.Pos, view.EnemyCenterPoint, 0.75f, 9f);
                }
                return WorkResult.Completed;
            }

            return WorkResult.Running;
        }


        private WorkResult ProcessFvB(CombatView view, CombatController combatController)
        {
            CombatOutpostModuleController controller = combatController.FindFirstObj<CombatOutpostModuleController>();

            // With no outpost controller and ships on both sides, the battle is framed as fleet
            // against fleet.
            if (controller == null && view.NumPlayerShips > 0 && view.NumEnemyShips > 0)
            {
                return ProcessFvF(view, combatController);
            }

            Lib.Engine.Entity.Entity entity = view.GetEntityFromController(controller);
            if (entity != null)
            {
                if (view.NumPlayerShips > 0)
                {
                    // When player ships are present, the camera is framed between the two sides as
                    // during countdown, even though an outpost exists.
                    return ProcessCountdownFvF(view, combatController);
                }
                else
                {
                    // With no player ships, the camera scrolls straight to the outpost entity.
                    view.ScrollToBaseObject(entity as BaseObject, 0f);
                }
                return WorkResult.Completed;
            }

            return WorkResult.Running;
        }
    }
}
