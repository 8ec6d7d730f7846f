/*
 * Holds one effect entry for a meta object: an id, either a placement descriptor or a
 * placement-parameter object, and flags for keeping the direction up and for marking a selection
 * effect. Which constructor is called decides which of the two placement fields is filled.
 */
using Game.Descriptor;
namespace Game.Entity.Meta
{
    public struct MetaFxInstance
    {
        public uint Id;
        /// <summary>
        /// Each constructor sets exactly one of this field and FxPlacementParams, and leaves the
        /// other null.
        /// </summary>
        public FxPlacementDescr FxPlacement;
		public FxPlacementParams FxPlacementParams;
        public bool DirectionAlwaysUp;
		public bool SelectionEffect;

		public MetaFxInstance(uint id, FxPlacementDescr fxDesc, bool alwaysUp, bool selectionEffect)
		{
			this.Id = id;
			this.FxPlacement = fxDesc;
			this.FxPlacementParams = null;
			this.DirectionAlwaysUp = alwaysUp;
			this.SelectionEffect = selectionEffect;
		}

		public MetaFxInstance(uint id, FxPlacementParams fxPlacementParams, bool alwaysUp, bool selectionEffect)
		{
			this.Id = id;
			this.FxPlacement = null;
			this.FxPlacementParams = fxPlacementParams;
			this.DirectionAlwaysUp = alwaysUp;
			this.SelectionEffect = selectionEffect;
		}
    }
}
