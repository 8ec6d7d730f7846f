/*
 * Groups child displays built from container parameters and forwards most display operations to
 * them. InitDisplay creates a child for each non-null element entry, sizes each child to the
 * container and initializes it, optionally fits the container to its children, and finally
 * positions the children relative to the container's computed position. Color, visibility, scale,
 * depth, text, context, instance data and cache notifications are pushed to every child, so nested
 * containers carry them through the whole tree. The container owns its child list and disposes it.
 */
namespace Lib.Engine.Graphics.Display
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using Lib.Core.Utils;
    using Lib.Core.Logging;
    using Lib.Engine.Params;
    using Lib.Engine.GameData;

    /// <summary>
    /// GfxContainer is a basic container that can contain mulitple tgraphic displays.
    /// It also supports auto resizing by measuring its childrens.
    /// </summary>
    public class GfxContainer : GfxDisplay
    {
        #region Fields
        /// <summary>
        /// Passed unchanged to each child's display factory.
        /// </summary>
        protected string mViewport;
        protected List<GfxDisplay> mElements;

        protected ContainerParams mContainerParams;
        /// <summary>
        /// Set by ResizeToChildren; once it is true, every later InitDisplay also refits the
        /// container to its children.
        /// </summary>
        protected bool mDoResize;
        /// <summary>
        /// A value of -1 means no depth has been assigned; once Depth is set, children created
        /// afterwards also receive it as their parent depth.
        /// </summary>
        private float mDepth;
        #endregion

        #region Properties
        public List<GfxDisplay> Elements {
            get {
                return mElements;
            }
        }
        /// <summary>
        /// Reports only the size, at the origin; the container's own position stays in mArea.x and
        /// mArea.y for UpdateVisualPos.
        /// </summary>
        public override Rect Area {
            get {
                return new Rect(0, 0, mArea.width, mArea.height);
            }
        }
        public override bool ForceRefresh {
            set {
                for ( int i = 0; i < mElements.Count; ++i ) {
                    mElements[i].ForceRefresh = value;
                }
            }
        }
        #endregion

        #region Ctor/ Dtor
        public GfxContainer( ContainerParams containerParams, string viewport = null ) {
            mViewport = viewport;
            mContainerParams = containerParams;
            mArea = containerParams.Area;
            // The container's hotspot is later added to every child's indent.
            mHotSpot.Set(containerParams.HotSpot.x, containerParams.HotSpot.y);
            mElements = new List<GfxDisplay>();
            mDepth = -1.0f;
        }

        public override void OnLoadedFromCache() {
            base.OnLoadedFromCache();
            for ( int i = 0; i < mElements.Count; ++i ) {
                mElements[i].OnLoadedFromCache();
            }
        }

        public override void OnStoredInCache() {
            base.OnStoredInCache();
            for (int i = 0; i < mElements.Count; ++i) {
                mElements[i].OnStoredInCache();
            }
        }

        /// <summary>
        /// Disposes the children before dropping the list; after this, members that loop over the
        /// children must not be called.
        /// </summary>
        public override void Dispose() {
            for ( int i = 0; i < mElements.Count; ++i ) {
                mElements[i].Dispose();
            }
            mElements = null;
            base.Dispose();
        }
        #endregion

        #region Methods
        /// <summary>
        /// The order matters: children must exist before they are initialized, be initialized
        /// before they are measured, and be measured before positions are pushed to them.
        /// </summary>
        public override void InitDisplay() {
            // insert graphic containeres to this container
            if ( mContainerParams != null ) {

                // if we are cacheing animation timelines we need unquie names for these so 
                // we can retrive the cached data form AssetComponentStore.
                bool cacheTimelines = mContainerParams.CacheAnimationTimeline;
                // Counts how often each URL has appeared so repeated entries get distinct keys; it
                // is created and read only when timeline caching is on.
                var keyDic = cacheTimelines ? new Dictionary<string, int>() : null;

                for (int i = 0; i < mContainerParams.Elements.Count; ++i) {
                    var element = mContainerParams.Elements[i];

                    // create cachename here
                    string cacheName = null;
                    if ( cacheTimelines && element != null ) {
                        // need to add a number at the end of the name to make it unique
                        // since the anim timeline doesnt know that its in a container
                        string url = element.Url;
                        int num;
                        // For a URL not yet seen, TryGetValue leaves num at 0, so the first entry
                        // gets "url_0" and the second "url_1"; different URLs count independently.
                        if ( keyDic.TryGetValue( url, out num ) ) {
                            ++num;
                        }
                        keyDic[url] = num;

                        cacheName = url + "_" + num;
                    }
                    // Null entries create no child and use no cache number.
                    if (element != null) {
                        CreateChildElement(element, element.Indent, element.FrameSpeed, element.Value, element.StartingFrame, element.IsMirrored, cacheName );
                    }
                }
            }

            // push param values to available child elements
            for ( int i = 0; i < mElements.Count; ++i ) {
                // Children receive the container's current size before their own initialization; a
                // nested container, for example, sizes its own children from that area.
                InitChildElement( mElements[i] );
            }

            // Resize to fit all children
            if (mDoResize) {
                ResizeToChildren();
            }

            // set positions
            UpdateVisualPos();
        }
        #endregion

        #region Visibility
        public override Color32 Color {
            set {
                base.Color = value;
                for ( int i = 0; i < mElements.Count; ++i ) {
                    mElements[i].Color = value;
                }
            }
        }

        /// <summary>
        /// True only when every child reports loaded; an empty container counts as loaded.
        /// </summary>
        public override bool IsLoaded {
            get {
                for ( int i = 0; i < mElements.Count; ++i ) {
                    if ( mElements[i].IsLoaded == false ) {
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// The base step computes the container's own position; each child then takes that position
        /// as its origin and applies its own adjustment, hotspot and indent.
        /// </summary>
        protected override void UpdateVisualPos() {
            base.UpdateVisualPos();

            // update child elements aswell
            for ( int i = 0; i < mElements.Count; ++i ) {
                mElements[i].SetPosition(mArea.x, mArea.y);
            }
        }

        public override bool Visible {
            set {
                base.Visible = value;
                for ( int i = 0; i < mElements.Count; ++i ) {
                    mElements[i].Visible = value;
                }
            }
        }
        #endregion

        #region Size
        private void SetArea( float width, float height ) {
            mArea.width = width;
            mArea.height = height;
        }

        /// <summary>
        /// Every child gets the container's full size, not a share of it.
        /// </summary>
        public override void SetSize( float width, float height ) {
            SetArea( width, height );
            for ( int i = 0; i < mElements.Count; ++i ) {
                mElements[i].SetSize(mArea.width, mArea.height);
            }
        }

        /// <summary>
        /// Takes the largest child width and height as the container size, not the union of child
        /// rectangles; a child indented by 10 with width 50 still yields width 50.
        /// </summary>
        private void MeasureContainer() {
            float width = 0.0f;
            float height = 0.0f;
            float x = float.MaxValue;
            float y = float.MaxValue;
            foreach ( var display in mElements ) {
                width = Math.Max( display.Area.width, width );
                height = Math.Max( display.Area.height, height );
                x = Math.Min(display.Area.x, x);
                y = Math.Min(display.Area.y, y);
            }
            SetArea( width, height );
        }
        #endregion

        #region  Tools
        /// <summary>
        /// Nested containers are fitted first so their sizes are final before this container
        /// measures them; SetSize then pushes the measured size back down to all children.
        /// </summary>
        public void ResizeToChildren() {
            mDoResize = true;

            // resize children
            for ( int i = 0; i < mElements.Count; ++i ) {
                if ( mElements[i] as GfxContainer != null ) {
                    ( mElements[i] as GfxContainer ).ResizeToChildren();
                }
            }
            MeasureContainer();
            SetSize( mArea.width, mArea.height );
        }

        /// <summary>
        /// The size is set before InitDisplay because initialization may read it.
        /// </summary>
        public void InitChildElement( GfxDisplay dispElement ) {
            dispElement.SetSize(mArea.width, mArea.height);
            dispElement.InitDisplay();
        }

        public GfxDisplay CreateChildElement( ContainerElementParams element, Rect indent, float frameSpeed, string value, int startingFrame, bool mirrored, string cacheAnimTimelineKey ) {
            // use parent container hotspot for now, as we have not initialized anything yet
            GfxDisplay dispElement = element.DisplayParams.CreateDisplay( mViewport, mirrored );
            CreateChildElementBase( indent, dispElement, frameSpeed, value, HotSpot, startingFrame, cacheAnimTimelineKey );
            return dispElement;
        }

        private void CreateChildElementBase( Rect indent, GfxDisplay dispElement, float frameSpeed, string value, Vector2 hotSpot, int startingFrame, string cacheAnimTimelineKey ) {
            // position display elements in container
            indent.x += hotSpot.x;
            indent.y += hotSpot.y;
            dispElement.SetIndent( indent.x, indent.y, indent.width, indent.height );

            // set properties
            dispElement.SetText( value );
            // A negative starting frame leaves the child's default frame untouched.
            if ( startingFrame >= 0 ) {
                dispElement.StartingFrame = startingFrame;
            }

            if ( mDepth != -1.0f ) {
                dispElement.ParentDepth = mDepth;
            }
            mElements.Add( dispElement );

            // if we use the cached animation timeline, pass its key to the sprite
            if ( dispElement as GfxSprite != null && string.IsNullOrEmpty(cacheAnimTimelineKey) == false ) {
                var gfxSprite = ( dispElement as GfxSprite );
                if ( gfxSprite.Animator != null ) {
                    gfxSprite.CacheAnimationTimelineKey = cacheAnimTimelineKey;
                }
            }

        }
        #endregion

        public override void SetText( string value ) {
            mElements.ForEach( x => x.SetText( value ) );
        }

        public override void SetScale( float scale ) {
            base.SetScale( scale );
            for ( int i = 0; i < mElements.Count; ++i ) {
                mElements[i].SetScale( scale );
            }
        }

        public override void SetInstanceData(Vector4 id) {
            for (int i = 0; i < mElements.Count; ++i) {
                mElements[i].SetInstanceData( id );
            }
        }

        /// <summary>
        /// Returns the depth of the first sprite child in list order; with no sprite child it falls
        /// back to GfxDisplay's value of -1.
        /// </summary>
        public override float Depth {
            get {
                for (int i = 0; i < mElements.Count; ++i) {
                    if (mElements[i] as GfxSprite != null) {
                        return (mElements[i] as GfxSprite).Depth;
                    }
                }
                return base.Depth;
            }
            set {
                float depth = value;
                // Storing the value lets children created later inherit it in
                // CreateChildElementBase.
                mDepth = depth;
                base.Depth = depth;
                for (int i = 0; i < mElements.Count; ++i) {
                    mElements[i].ParentDepth = depth;
                }
            }
        }


        public override void SetContext(Context c) {
            for (int i = 0; i < mElements.Count; ++i) {
                mElements[i].SetContext(c);
            }
        }

        /// <summary>
        /// Only the children add entries; the container registers no key for itself.
        /// </summary>
        public override void CreateKeyframerMapping(ref Dictionary<string, GfxDisplay> mapping) {
            for (int i = 0; i < mElements.Count; ++i) {
                mElements[i].CreateKeyframerMapping(ref mapping);
            }
        }
    }
}
