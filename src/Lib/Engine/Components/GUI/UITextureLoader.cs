/*
 * Loads an image into a UITexture through a throttled load queue, shows a loading graphic while a
 * request is pending, and fades the texture in when it arrives. The owning component constructs it
 * with its GameObject and then calls Init, which uses the given loading object or attaches a copy
 * of a shared icon under the owner. A path requested before the loading graphic exists is
 * remembered and requested again once the graphic is ready. Only the latest path counts: a new
 * path cancels the pending request, and callbacks for other paths or after disposal are ignored.
 */
using System;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;

namespace Lib.Engine.Components.GUI
{
    public sealed class UITextureLoader : Disposable
    {
        #region Attributes
        const float FADE_TIME = 0.3f;
        /// <summary>
        /// The auto-sized loading icon is capped at this many pixels per side; smaller textures get
        /// LOADING_ICON_SIZE_PERCENT of their size instead.
        /// </summary>
        const int MAX_LOADING_SIZE = 75;
        const float LOADING_ICON_SIZE_PERCENT = 0.8f;

        GameObject mOwner;
        GameObject mLoadingGameObject = null;
        TweenAlpha mAlphaTween = null;
        UITexture mTexture = null;

        string mLoadedPath = string.Empty;
        Core.Data.ThrottledRequest mCurrentRequest;
        bool mLoading = true;

        static Core.Logging.Logger log = Core.Logging.Log.GetLoggerForClass(typeof(UITextureLoader));

        /// <summary>
        /// Also counts as disposed once the owner is destroyed, because Unity's null check is true
        /// for destroyed objects; the callbacks test this before they touch scene objects.
        /// </summary>
        public override bool IsDisposed
        {
            get
            {
                return base.IsDisposed || (mOwner == null);
            }
        }
        /// <summary>
        /// Setting it also shows or hides the loading graphic to match.
        /// </summary>
        public bool Loading
        {
            get
            {
                return mLoading;
            }
            set
            {
                mLoading = value;
                UpdateLoadingGraphic();
            }
        }
        #endregion

        /// <summary>
        /// The texture and the tween start disabled, so nothing shows until a load finishes or
        /// LoadImage resets the texture.
        /// </summary>
        public UITextureLoader(GameObject owner, GameObject loadingGameObject, TweenAlpha alphaTween, UITexture texture)
        {
            mOwner = owner;
            mLoadingGameObject = loadingGameObject;
            mAlphaTween = alphaTween;
            mTexture = texture;

            if (mTexture != null)
            {
                mTexture.enabled = false;
            }

            if (mAlphaTween != null)
            {
                mAlphaTween.enabled = false;
            }
        }

        /// <summary>
        /// A supplied loading object keeps its own size (manualSize true). Otherwise the manager's
        /// shared icon, or one loaded asynchronously, is copied under the owner and sized from the
        /// texture.
        /// </summary>
        public void Init()
        {
            if (mLoadingGameObject != null)
            {
                InitLoadingGraphic(true);
                UpdateLoadingGraphic();
            }
            else
            {
                GameObject loadingIcon = UIManagement.UIManager.Inst.LoadingIcon;
                if (loadingIcon != null)
                {
                    OnLoadingIconLoaded(loadingIcon);
                }
                else
                {
                    Core.Data.DataManager.Inst.Load("UIAssets/Prefabs/GenericComponents/SimpleLoadingIcon.prefab", OnLoadingIconLoaded);
                }
            }
        }

        /// <summary>
        /// Clears references first so IsDisposed turns true and pending callbacks return early,
        /// then cancels the outstanding request.
        /// </summary>
        public override void Dispose()
        {
            mOwner = null;
            mLoadingGameObject = null;
            mAlphaTween = null;
            mTexture = null;

            if (mCurrentRequest != null)
            {
                Core.Data.ThrottledDataLoader.Inst.CancelRequest(mCurrentRequest);
                mCurrentRequest = null;
            }

            base.Dispose();
        }

        #region Callbacks

        /// <summary>
        /// Adds a fresh copy of the icon prefab under the owner, so each loader has its own
        /// instance.
        /// </summary>
        void OnLoadingIconLoaded(object obj)
        {
            if (IsDisposed) { return; }
            mLoadingGameObject = NGUITools.AddChild(mOwner, (GameObject)obj);
            InitLoadingGraphic();
            UpdateLoadingGraphic();
        }

        void InitLoadingGraphic(bool manualSize = false)
        {
            if (mLoadingGameObject == null)
            {
                return;
            }

            UISprite sprite = mLoadingGameObject.GetComponent<UISprite>();

            if (sprite != null && mTexture != null)
            {
                if (!manualSize)
                {
                    // Each axis is 80% of the texture size, raised to the sprite's minimum, or 75
                    // when the texture is 75 or larger; the smaller axis wins. A 50x200 texture
                    // with minimum 10 gives min(40, 75) = 40, so the icon is 40x40.
                    int size = Mathf.Min(mTexture.width < MAX_LOADING_SIZE ?
                        ((int)(mTexture.width * LOADING_ICON_SIZE_PERCENT) < sprite.minWidth ?
                        sprite.minWidth : (int)(mTexture.width * LOADING_ICON_SIZE_PERCENT)
                        ) : MAX_LOADING_SIZE,

                        mTexture.height < MAX_LOADING_SIZE ?
                        ((int)(mTexture.height * LOADING_ICON_SIZE_PERCENT) < sprite.minHeight ?
                        sprite.minHeight : (int)(mTexture.height * LOADING_ICON_SIZE_PERCENT)
                        ) : MAX_LOADING_SIZE);

                    sprite.width = sprite.height = size;
                }

                sprite.depth = mTexture.depth;
            }


            // mLoadedPath is cleared first because LoadImage skips a path equal to mLoadedPath,
            // and the deferred request would otherwise never be sent.
            if (Loading && !string.IsNullOrEmpty(mLoadedPath))
            {
                string tmp = mLoadedPath;
                mLoadedPath = string.Empty;
                LoadImage(tmp);
            }            
        }

        private void UpdateLoadingGraphic()
        {
            if (mLoadingGameObject != null)
            {
                mLoadingGameObject.SetActive(mLoading);
            }
        }

        #endregion
        #region Context Loading

        /// <summary>
        /// Builds a path under GameAssets/UIComponents/ and runs it through context.Process. A
        /// bracketed imagePath is read as a context key whose value is the folder. Any other
        /// imagePath is a literal folder, and it is left out when empty. "blank" in either
        /// argument, or both arguments empty, loads the empty sprite.
        /// </summary>
        public void LoadImageFromContext(Context context, string imagePath, string imageName)
        {
            if ((string.IsNullOrEmpty(imagePath) && string.IsNullOrEmpty(imageName)) || imagePath.Equals("blank", StringComparison.OrdinalIgnoreCase) || imageName.Equals("blank", StringComparison.OrdinalIgnoreCase))
            {
                LoadImage(string.Empty);
                return;
            }

            // If image path is a key into the context, process the actual image path
            if (imagePath.StartsWith("[") && imagePath.EndsWith("]") && imagePath.IndexOf('[') == imagePath.LastIndexOf('['))
            {
                // Only a single bracket pair counts as a key; "[a][b]" has two '[' and is treated
                // as a literal folder.
                string context_image_path;
                if (context.TryGetValue(ContextUtils.RemoveContextStringBrackets(imagePath), out context_image_path) && !string.IsNullOrEmpty(context_image_path))
                {
                    // With context key rootPath set to "items/sword" and imageName "icon.png", the
                    // request becomes GameAssets/UIComponents/items/sword/icon.png after
                    // processing.
                    LoadImage(context.Process(StringUtil.EmptyStringBuilder.Append("GameAssets/UIComponents/").Append(context_image_path).Append("/").Append(imageName).ToString()));
                }
                else if (mTexture != null)
                {
                    // A missing or empty key clears the texture instead of loading anything.
                    ClearTexture();
                }
            }
            // Otherwise use the full path
            else
            {
                if (string.IsNullOrEmpty(imagePath))
                {
                    LoadImage(context.Process(StringUtil.EmptyStringBuilder.Append("GameAssets/UIComponents/").Append(imageName).ToString()));
                }
                else
                {
                    LoadImage(context.Process(StringUtil.EmptyStringBuilder.Append("GameAssets/UIComponents/").Append(imagePath).Append("/").Append(imageName).ToString()));
                }
            }
        }

        /// <summary>
        /// An empty path or "blank" maps to the empty sprite. Asking again for the current path
        /// does nothing, even while that load is still pending.
        /// </summary>
        public void LoadImage(string path)
        {
            if (string.IsNullOrEmpty(path) || path.Equals("blank", StringComparison.OrdinalIgnoreCase))
            {
                path = "UIAssets/Textures/emptysprite.png";
            }

            if (path != mLoadedPath)
            {
                mLoadedPath = path;
                Loading = true;

                // With no loading graphic yet, the request waits; InitLoadingGraphic sends it
                // again using mLoadedPath.
                if (mLoadingGameObject == null)
                {
                    return;
                }

                // Shows an empty, fully opaque texture and rewinds the fade before the new request
                // starts.
                if (mTexture != null)
                {
                    if (mAlphaTween != null)
                    {
                        mAlphaTween.ResetToBeginning();
                    }
                    mTexture.mainTexture = null;
                    mTexture.material = null;
                    mTexture.alpha = 1f;
                    mTexture.enabled = true;
                }

                // Only one request is kept at a time, so the previous one is cancelled.
                if (mCurrentRequest != null)
                {
                    Core.Data.ThrottledDataLoader.Inst.CancelRequest(mCurrentRequest);
                }

                mCurrentRequest = Core.Data.ThrottledDataLoader.Inst.AddToLoadQueue(path, OnTextureLoad);
            }
        }

        void OnTextureLoad(object obj, string path)
        {
            if (IsDisposed) { return; }

            // A late result for a path that has since been replaced is logged and dropped.
            if (path != mLoadedPath)
            {
                log.Info("UITextureComponent incorrect item loaded.  Attempted to load: ", path, ".  Correct path is: ", mLoadedPath);
                return;
            }

            // The queue can return either a Texture or a Material; a Material goes through
            // SetMaterial.
            Texture t = obj as Texture;
            Material m = obj as Material;

            Core.Utils.DebugUtils.Assert((t != null || m != null), "Texture loaded from " + mLoadedPath + " is null");

            if (t != null)
            {
                SetTexture(t);
            }
            else if (m != null)
            {
                SetMaterial(m);
            }
            
            mCurrentRequest = null;
        }

        void SetMaterial(Material m)
        {
            // The keyword is global and affects every shader that checks it, not only this
            // texture's material.
            Shader.EnableKeyword("USE_ALPHA_TEXTURES");
            mTexture.material = m;

            FinishedLoading();
        }

        void SetTexture(Texture t)
        {
            mTexture.mainTexture = t;

            FinishedLoading();
        }

        /// <summary>
        /// With a tween, the texture restarts at alpha 0 and fades to 1 over FADE_TIME; without one
        /// it appears at full alpha at once.
        /// </summary>
        void FinishedLoading()
        {
            Loading = false;
            if (mAlphaTween != null)
            {

                mAlphaTween.from = 0f;
                mAlphaTween.to = 1f;
                mAlphaTween.duration = FADE_TIME;
                mAlphaTween.ResetToBeginning();
                mTexture.alpha = 0f;
                mTexture.enabled = true;
                mAlphaTween.PlayForward();
            }
            else
            {
                mTexture.enabled = true;
                mTexture.alpha = 1f;
            }
        }

        /// <summary>
        /// Hides the texture and the loading graphic and forgets the path, so the next LoadImage of
        /// any path, including the previous one, starts a new request.
        /// </summary>
        public void ClearTexture()
        {
            mLoadedPath = string.Empty;
            if (mCurrentRequest != null)
            {
                Core.Data.ThrottledDataLoader.Inst.CancelRequest(mCurrentRequest);
                mCurrentRequest = null;
            }
            Loading = false;
            mTexture.mainTexture = null;
            mTexture.material = null;
            mTexture.enabled = false;
        }
        #endregion
    }
}
