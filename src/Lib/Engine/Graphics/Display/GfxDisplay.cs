/*
 * Base for positioned graphic elements. It keeps a position, hotspot, indent and resulting area,
 * plus color and visibility, and most of its virtual members are empty hooks for subclasses.
 * UpdateVisualPos recomputes the drawn position whenever SetPosition or SetIndent runs, combining
 * the caller's position, a keyframer adjustment, the hotspot and the indent. For keyframer
 * support, named displays are collected into a shared dictionary and later receive position
 * offsets.
 */
namespace Lib.Engine.Graphics.Display
{
    using UnityEngine;
    using Lib.Core;
    using Lib.Core.Math;
    using Lib.Core.Utils;
    using Lib.Core.Process;
    using Lib.Engine.Params;
    using Lib.Engine.Graphics.Keyframer;
    using Lib.Engine.GameData;

    using System.Collections.Generic;

    /// <summary>
    /// A basic graphical element. Contains align logic.
    /// </summary>
    public class GfxDisplay : Disposable {
        #region Fields
        /// <summary>
        /// Requested position including the keyframer adjustment; the drawn position lives in
        /// mArea.x and mArea.y.
        /// </summary>
        public float PosX;
        public float PosY;
        /// <summary>
        /// Offset from the last dirty keyframer result, added on every SetPosition.
        /// </summary>
        private float PosAdjustmentX;
        private float PosAdjustmentY;

        protected bool mVisible;
        protected Vector2 mHotSpot;
        protected Vector2 mIndent;
        protected Rect mArea;
        protected Color32 mColor = Color32Utils.White;
        #endregion

        #region Ctor / Init
        public GfxDisplay() {
            PosX = PosY = 0.0f;
            PosAdjustmentX = PosAdjustmentY = 0.0f;
            mHotSpot = new Vector2(0.0f, 0.0f);
            mIndent = new Vector2(0.0f, 0.0f);
            mArea = new Rect(0.0f, 0.0f, 0.0f, 0.0f);
            mVisible = true; // show when created!
        }
        #endregion

        #region Visibility
        public virtual Color32 Color {
            get {
                return mColor;
            } set {
                mColor = value;
            }
        }

        public virtual bool Visible {
            get {
                return mVisible;
            } set {
                mVisible = value;
            }
        }

        #endregion

        #region Properties
        public Vector2 HotSpot {
            get {
                return mHotSpot;
            }
        }
        public virtual FrameAnimator Animator {
            get {
                return null;
            }
        }
        #endregion

        public virtual void SetInstanceData(Vector4 id) {
        }
        #region Dispose
        public override void Dispose() {
            base.Dispose();
        }
        #endregion

        #region Methods
        public virtual void InitDisplay() {
        }

        public virtual Rect Area {
            get {
                return mArea;
            }
        }

        public virtual void SetScale( float scale ) {
        }

        public virtual void SetSize( float width, float height ) {
            mArea.width = width;
            mArea.height = height;
        }

        public virtual bool IsLoaded {
            get {
                return true;
            }
        }

        // HACK! ALERT!
        public void OverrideSize( float width, float height ) {
            // Bypasses the virtual SetSize, so overrides such as the container's forwarding to its
            // children do not run.
            mArea.width = width;
            mArea.height = height;
        }

        /// <summary>
        /// Example: SetPosition(100, 50) with adjustment (5, 0), hotspot (10, 10) and indent (2, 3)
        /// gives PosX = 105 and PosY = 50, then mArea at (97, 43).
        /// </summary>
        public void SetPosition(float x, float y) {
            PosX = x + PosAdjustmentX;
            PosY = y + PosAdjustmentY;

            UpdateVisualPos();
        }

        protected virtual void UpdateVisualPos() {
            mArea.x = PosX - mHotSpot.x + mIndent.x;
            mArea.y = PosY - mHotSpot.y + mIndent.y;
        }

        /// <summary>
        /// Only the offset is stored; w and h are ignored here.
        /// </summary>
        public virtual void SetIndent(float x, float y, float w, float h) {
            mIndent.x = x;
            mIndent.y = y;

            UpdateVisualPos();
        }

        public virtual void OnLoadedFromCache() {
            // Goes through the virtual Visible setter, so overrides such as the container's also
            // show or hide children.
            Visible = true;
        }

        public virtual void OnStoredInCache() {
            Visible = false;
        }

        public virtual bool ForceRefresh {
            set {
            }
        }

        public virtual int StartingFrame {
            set {
            }
        }
        public virtual float ParentDepth {
            set {
            }
        }

        /// <summary>
        /// -1 is the default for displays without depth; the container uses the same value to mean
        /// unset.
        /// </summary>
        public virtual float Depth {
            get {
                return -1.0f;
            }
            set {
            }
        }

        public virtual void SetFrameProgress( float progress ) {
        }

        public virtual void SetText(string value) {
        }

        public virtual void SetContext( Context c ) {
        }

        public virtual void CreateKeyframerMapping( ref Dictionary<string, GfxDisplay> mapping ) {
        }

        /// <summary>
        /// Creates the dictionary through ref on first use, so callers can start with null. A
        /// duplicate key triggers an assertion and the first target is kept.
        /// </summary>
        protected void AddKeyframmerMapping( ref Dictionary<string, GfxDisplay> mapping, string key, GfxDisplay target ) {
            if ( mapping == null ) {
                mapping = new Dictionary<string, GfxDisplay>();
            }
            bool contains = mapping.ContainsKey( key );
            DebugUtils.Assert(contains == false, "Keyframmer already contains the target key [", key, "]");
            if (contains == false) {
                mapping.Add( key, target );
            }
        }

        protected void CreateKeyframerMappingThis(string targetName, ref Dictionary<string, GfxDisplay> mapping) {
            if ( string.IsNullOrEmpty( targetName ) == false ) {
                AddKeyframmerMapping( ref mapping, targetName, this );
            }
        }

        /// <summary>
        /// Only stores the offset, which takes effect on the next SetPosition; a result that is not
        /// dirty keeps the previous offset.
        /// </summary>
        public void ApplyKeyframerResult(GfxKeyframer.Result result) {
            if ( result.PosDirty ) {
                PosAdjustmentX = result.Pos.x;
                PosAdjustmentY = result.Pos.y;
            }
        }
        #endregion

    }
}
