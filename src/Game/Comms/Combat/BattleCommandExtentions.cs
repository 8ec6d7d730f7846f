/*
 * Extension methods that append orders for single units to a combat Command's unitCommands list.
 * Each call adds one new UnitCommand with unit set to the acting entity and one of move, attack,
 * primaryTarget or cancelAction filled in, so several calls can put many orders into one Command.
 */
using Lib.Core.Logging;

using game.combat.comms.client;

namespace Game.Comms.Combat
{
    public static class BattleCommandExtentions
    {
        public static void AddMoveCommand(this Command cmd, int entityId, float xPos, float yPos, float direction, bool strafe)
        {
            UnitCommand unitCommand = new UnitCommand();

            unitCommand.unit = entityId;
            unitCommand.move = new Move();
            unitCommand.move.strafe = strafe;
            unitCommand.move.x = xPos;
            unitCommand.move.y = yPos;
            // Passing positive infinity means "no facing": direction is left unset, and only x, y
            // and strafe are filled.
            if (!float.IsPositiveInfinity(direction))
            {
                unitCommand.move.direction = direction;
            }
            
            cmd.unitCommands.Add(unitCommand);
        }

        public static void AddAttackCommand(this Command cmd, int srcId, int targetId)
        {
            UnitCommand unitCommand = new UnitCommand();

            unitCommand.attack = new Attack();
            unitCommand.attack.target = targetId;
            unitCommand.unit = srcId;
            
            cmd.unitCommands.Add(unitCommand);
        }
        
        public static void AddPrimaryTargetCommand(this Command cmd, int srcId, int targetId)
        {
            UnitCommand unitCommand = new UnitCommand();

            unitCommand.primaryTarget = new PrimaryTarget();
            unitCommand.primaryTarget.target = targetId;
            unitCommand.unit = srcId;
            
            cmd.unitCommands.Add(unitCommand);
        }

        /// <summary>
        /// Fills a Move with a direction but no x or y; strafe defaults to true.
        /// </summary>
        public static void AddRotationCommand(this Command cmd, int entityId, float direction, bool strafe = true)
        {
            var unitCommand = new UnitCommand();

            unitCommand.unit = entityId;
            var m = new Move();
            m.direction = direction;
            m.strafe = strafe;
            unitCommand.move = m;
            cmd.unitCommands.Add(unitCommand);
        }

        public static void AddCancelCommand(this Command cmd, int entityId)
        {
            var unitCommand = new UnitCommand();
            unitCommand.cancelAction = new CancelAction();
            unitCommand.unit = entityId;
            cmd.unitCommands.Add(unitCommand);
        }

    }
}
