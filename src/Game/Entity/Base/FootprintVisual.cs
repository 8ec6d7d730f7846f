/*
 * Draws the placement footprint as a display whose state label encodes size and legality, plus any
 * effects configured for that state. Changes to visibility, size or color call UpdateState, which
 * picks the label from CurrentState. On each state change all effects are disposed and recreated
 * from the FootprintParams placements. Render moves the live effects along with the drawn
 * position.
 */
using UnityEngine;
using System.Collections.Generic;

using Lib.Core.Process;
using Lib.Core.Data;
using Lib.Core.Math;
using Lib.Core.Utils;

using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using Lib.Engine.Graphics.Fx;
using Lib.Engine.Entity;

using Assets.Game.Src.Game.Params;

namespace Game.Entity.Base 
{
	public class FootprintVisual : Lib.Engine.Entity.Visual
	{
		private bool mVisible = true;
		/// <summary>
		/// Set by Dispose. If the display finishes loading afterwards, OnDisplayLoad releases it at
		/// once.
		/// </summary>
		private bool mDropped = false;
		private Vector2 mBuildingSize = Vector2.one;
		private Color32 mColor;
		private Call<FootprintVisual> mOnVisualLoaded;

        protected List<FxVisualInstance> mEffects = new List<FxVisualInstance>();

		public FootprintVisual () {}
		
		public override void Dispose ()
		{
			mDropped = true;
			DisposeAllEffects (mEffects);
			base.Dispose ();
		}

        public bool Visible {
            get { return mVisible; }
            set
            {
                mVisible = value;
                UpdateState();
            }
        }

		public Vector2 BuildingSize {
			set
			{
				mBuildingSize = value;
				UpdateState();
			}
		}

		public void SetColor(Color32 color)
		{
			mColor = color;
			UpdateState();
		}
		
		protected override void OnDisplayLoad (GfxDisplay disp, string dispUrl )
		{
			base.OnDisplayLoad (disp, dispUrl);

			if (mDropped) {
				DisposeVisual(ref disp); //need to dispose here if marked as dropped during load. for gfx control.
				Dispose ();
				return;
			}
			
			// Color, size and visibility may have been set before the display existed, so they are
			// reapplied here.
			SetColor (mColor);
			UpdateState();

		}

		protected override void OnStateChanged(string label)
		{
            DisposeAllEffects(mEffects);
			FootprintParams footprintParams = mParams as FootprintParams;
			if (footprintParams != null) {
				if (footprintParams.FxPlacements != null && footprintParams.FxPlacements.Length > 0) {
					EffectsCreateForState (label, footprintParams.FxPlacements, mEffects);
				}
			}
			base.OnStateChanged (label);
		}

        public void EffectsCreateForState(string stateName, FxPlacementParams[] placements, List<FxVisualInstance> collection)
        {
            if ((IsHidden == false) && (placements != null))
            {
                FxManager manager = Gfx.Inst.FxManager;

                foreach (FxPlacementParams fxPlacement in placements)
                {
                    // Placements whose State is "default" are created for every state, in addition
                    // to those matching the new label. An id of 0 means creation failed and is not
                    // tracked, and nothing is created while the visual is hidden.
                    bool isDefault = (fxPlacement.State == "default");
                    if (isDefault || (fxPlacement.State == stateName))
                    {
                        uint fxId = manager.CreateFxObjectInternal(fxPlacement.Fx, fxPlacement.Offset.x, fxPlacement.Offset.y, FxObject.Flag.None);
                        if (fxId != 0)
                        {
                            collection.Add(new FxVisualInstance(fxId, fxPlacement));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Disposes each effect by id through the FxManager and then empties the list, so a second
        /// call finds nothing to dispose.
        /// </summary>
        protected void DisposeAllEffects(List<FxVisualInstance> collection)
        {          
            if (collection.Count == 0)
            {
                return;
            }
            FxManager manager = Gfx.Inst.FxManager;
            foreach (FxVisualInstance fxVisInst in collection)
            {
                manager.DisposeFxObjectInternalId(fxVisInst.Id);
            }
            
            collection.Clear();
        }


		/// <summary>
		/// Legality is read from the color: only exact pure green counts as legal, and any other
		/// color adds the _invalid suffix. For example, a visible red 2x1 footprint gives
		/// "2x1_invalid". A hidden footprint, or a size other than 1x1, 1x2, 2x1 or 2x2, gives
		/// "blank".
		/// </summary>
		public override string CurrentState { 
			get
			{
				string label = "blank";
				if (mVisible) {
					bool legal = (mColor.r == 0 && mColor.g == 255 && mColor.b == 0);
					string legalext = (legal) ? string.Empty : "_invalid";
					if( mBuildingSize.x == 1.0f && mBuildingSize.y == 1.0f )
					{
						label = "1x1" + legalext;
					}
					if( mBuildingSize.x == 1.0f && mBuildingSize.y == 2.0f )
					{
						label = "1x2" + legalext;
					}
					if( mBuildingSize.x == 2.0f && mBuildingSize.y == 1.0f )
					{
						label = "2x1" + legalext;
					}
					if( mBuildingSize.x == 2.0f && mBuildingSize.y == 2.0f )
					{
						label = "2x2" + legalext;
					}
				}
				return label;
			}
		} 

		public override void Render (float posX, float posY )
		{
			base.Render (posX, posY);
			
			UpdateEffects (posX,posY, mEffects);
		}
		
        /// <summary>
        /// Each effect is moved to the render position plus its placement offset, takes the
        /// placement's scale as intensity and is marked as inside the view frustum. Ids the manager
        /// no longer resolves are skipped.
        /// </summary>
        protected virtual void UpdateEffects(float posX, float posY, List<FxVisualInstance> collection)
        {
            int count = collection.Count;
            if (collection.Count > 0)
            {
                FxManager fxm = Gfx.Inst.FxManager;
                for (int i = 0; i < count; ++i)
                {
                    FxVisualInstance fxvi = collection[i];
                    FxPlacementParams fxPlacement = fxvi.FxPlacement;
                    var fxobj = fxm.GetFxObjectInternalId(fxvi.Id);
                    if (fxobj != null)
                    {
                        fxobj.InViewFrustum = true;
                        if (fxPlacement != null)
                        {
                            fxobj.PosX = posX + fxPlacement.Offset.x;
                            fxobj.PosY = posY + fxPlacement.Offset.y;
                            fxobj.Intensity = fxPlacement.Scale;
                        }
                    }
                }
            }
        }
	}
}
