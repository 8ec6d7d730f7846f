/*
 * Groups entities under one node and can, on request, add itself to the Gfx layer list, with a
 * flag so Dispose only removes layers that were added. The layer never counts as a hit itself.
 * When it has a render action and RootView has a current controller, FindAt first turns screen
 * coordinates into game coordinates using that action's camera. Init gives a layer whose Id is
 * "dialog" a full-screen area.
 */
using Lib.Core.Utils;
using Lib.Engine.Graphics;
using UnityEngine;

namespace Lib.Engine.Entity
{
    /// <summary>
    /// Purely an organizational entity that is used to
    /// group together entities for means of depth control
    /// and a common scale. 
    /// </summary>
    public class Layer : Entity
    {
        /// <summary>
        /// Set only by RegisterForGfxUpdate, so RemoveLayerGfx is called only for layers that were
        /// added.
        /// </summary>
        bool mRegisteredForGfxUpdate;
        /// <summary>
        /// Its Camera component drives the coordinate conversion in FindAt; while null, coordinates
        /// pass through unchanged.
        /// </summary>
        protected GfxRenderAction mRenderAction;

        public Layer() { }

        public Layer(string name, bool registerForGfxUpdate = false)
        {
            // The Id is set before registering, so Gfx already sees the named layer.
            Id = name;
            if( registerForGfxUpdate )
            {
                RegisterForGfxUpdate();
            }
        }

        public GfxRenderAction RenderAction
        {
            get { return mRenderAction;  }
            set{ mRenderAction  = value; }
        }

        public override string ToString()
        {
            // A null or empty Id prints "<noname>".
            return "LayerName: " + (string.IsNullOrEmpty(Id) ? "<noname>" : Id);
        }

        public override void Init()
        {
            base.Init();
            // UpdateSize runs after the base Init.
            UpdateSize();
        }

        public void RegisterForGfxUpdate()
        {
            Gfx.Inst.AddLayerGfx(this);
            mRegisteredForGfxUpdate = true;
        }

        public override void Dispose()
        {
            if( mRegisteredForGfxUpdate )
            {
                Gfx.Inst.RemoveLayerGfx(this);
            }
            base.Dispose();
        }

        public override Entity FindThisAt(Vector2 pos)
        {
            // Returning null means the layer itself is never given as the hit.
            return null;
        }

        private void UpdateSize()
        {
            if (Id == "dialog")
            {
                // Screen size is read only when Init runs; this method does not track later
                // resizes.
                Area = new Rect(0, 0, Screen.width, Screen.height);
            }
        }

        public override Entity FindAt(float x, float y)
        {
            // Without a render action or a current controller, the raw x and y are handed to the
            // base unchanged.
            if (mRenderAction != null
                && Lib.Core.Utils.Singleton<Game.Entity.RootView>.Inst.CurrentController != null)
            {
                float positionX, positionY;
                // The results come back in the out variables and replace x and y before the base
                // search.
                Lib.Core.Utils.Singleton<Game.Entity.RootView>.Inst.CurrentView.ScreenToGamePos(x, y, mRenderAction.GetComponent<Camera>(), out positionX, out positionY);
                x = positionX;
                y = positionY;
            }
            return base.FindAt(x, y);
        }
    }
}
