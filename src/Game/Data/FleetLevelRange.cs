/*
 * Holds a player fleet level range and target offsets, four integers that pass through a
 * serializer.
 */
namespace Game.Data
{
    using Lib.Core.Data;

    public class FleetLevelRange : ISerializable
    {
        public int playerFleetMinLevel { get; set; }

        public int playerFleetMaxLevel { get; set; }

        public int targetMinOffset { get; set; }

        public int targetMaxOffset { get; set; }

        public FleetLevelRange()
        {
        }

        /// <summary>
        /// Each field is replaced by what the serializer returns, and the fields go in this fixed
        /// order, so any reader must keep the same order.
        /// </summary>
        public void Serialize(ISerializer serializer)
        {
            this.playerFleetMinLevel = serializer.SerializeInt(this.playerFleetMinLevel);
            this.playerFleetMaxLevel = serializer.SerializeInt(this.playerFleetMaxLevel);
            this.targetMinOffset = serializer.SerializeInt(this.targetMinOffset);
            this.targetMaxOffset = serializer.SerializeInt(this.targetMaxOffset);
        }
    }
}
