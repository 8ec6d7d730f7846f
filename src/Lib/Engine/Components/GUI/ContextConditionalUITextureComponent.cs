/*
 * Picks an image path and name from the conditions handled by the base conditional component and
 * loads that image into the UITexture. Loading goes through a lazily created UITextureLoader,
 * built from the TweenAlpha, the UITexture and the optional loading object. The loader is
 * initialised once and disposed on destroy. Conditions can be copied from other condition types,
 * and a string condition supplies only the image name.
 */
using System;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;

namespace Lib.Engine.Components.GUI
{
    /// <summary>
    /// Conditional component that loads an image at a particular path. 
    /// </summary>
    [RequireComponent(typeof(TweenAlpha))]
    [AddComponentMenu("Context/Context Conditional UI Texture Component")]
    [RequireComponent(typeof(UITexture))]
    public class ContextConditionalUITextureComponent : ContextConditionalComponent
    {
        #region Unity References

        [Serializable]
        public sealed class ContextConditionPathAndIcon : ContextCondition
        {
            public PathAndIcon Value;

            public override object ValueBoxed { get { return Value; } }

            /// <summary>
            /// A matching condition copies both path and name. A string condition replaces only
            /// ImageName and keeps the current ImagePath. Because PathAndIcon is a struct, Value is
            /// a copy, and later edits to the source do not reach it.
            /// </summary>
            public override void CopyFrom(ContextCondition other)
            {
                base.CopyFrom(other);
                ContextConditionPathAndIcon that = other as ContextConditionPathAndIcon;
                if (that != null)
                {
                    Value = that.Value;
                }

                ContextConditionString thatStr = other as ContextConditionString;
                if (thatStr != null)
                {
                    Value.ImageName = thatStr.Value;
                }
            }
        }

        [Serializable]
        public struct PathAndIcon
        {
            public string ImagePath;
            public string ImageName;
        }

        [SerializeField]
        private GameObject mLoadingGameObject;
        [SerializeField]
        private ContextConditionPathAndIcon[] Conditions;
        [SerializeField]
        private PathAndIcon Default;
        #endregion

        #region Private Variables
        private UITextureLoader mLoader;
        #endregion

        #region Override Methods
        /// <summary>
        /// Exposes this type's array to the base class, which reads it as ContextCondition[]
        /// through array covariance.
        /// </summary>
        protected override ContextCondition[] AllConditions { get { return Conditions; } }

        protected override object GetDefaultResult()
        {
            return Default;
        }

        protected override void CopyFrom(ContextCondition[] otherConditions)
        {
            Conditions = this.CloneConditions<ContextConditionPathAndIcon>(otherConditions);
        }
        #endregion

        #region Private Methods
        protected override void Awake()
        {
            // The loader is made before base.Awake runs, so anything base.Awake triggers finds it
            // ready.
            GetOrCreateLoader();
            base.Awake();
        }

        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
            Disposable.SafeDispose(ref mLoader);
        }

        /// <summary>
        /// Added in for lazily creating the image loader.
        /// Required for various positions in the lifecycle that call OnContextUpdated()
        /// </summary>
        /// <returns></returns>
        private UITextureLoader GetOrCreateLoader()
        {
            if (mLoader == null)
            {
                TweenAlpha tweenAlpha = GetComponent<TweenAlpha>();
                UITexture uiTex = GetComponent<UITexture>();
                mLoader = new UITextureLoader(gameObject, mLoadingGameObject, tweenAlpha, uiTex);
                mLoader.Init();
            }
            return mLoader;
        }

        protected override void SetResult(Context context, object value)
        {
            // SetResult expects the boxed PathAndIcon that ValueBoxed or GetDefaultResult returns.
            // Any other boxed type fails the unboxing cast below.
            DebugUtils.Assert(value is PathAndIcon, "Value is not a PathAndIcon");
            PathAndIcon pathAndIcon = (PathAndIcon)value;

            UITextureLoader loader = GetOrCreateLoader();
            // We could have assert things here to make sure that ImagePath and ImageName are not empty
            loader.LoadImageFromContext(context, pathAndIcon.ImagePath, pathAndIcon.ImageName);
        }
        #endregion
    }
}
