/*
 * Raises OnLoadReady once per fade-in, on the first frame the card counts as visible in its panel.
 * mLoadRequested starts true, so nothing fires until OnFadeIn clears it; after that, Update polls
 * IsVisibleInPanel every frame. Setting LoadRequested to false re-arms it.
 */
using System;

namespace Game.UIControllers.Common.ScrollingCardDialog
{
    public class LoadingCardController : ScrollingCardController
    {    
        public static string INSTANCE_TYPE_STRING = "str";
        public static string INSTANCE_TYPE_OBJECT_CONTROLLER = "objc";

        private bool mLoadRequested = true;

        private string mInstanceTypeOverride = string.Empty;

        public event Action<LoadingCardController> OnLoadReady;

        public bool LoadRequested
        {
            get { return mLoadRequested; }
            set { mLoadRequested = value; }
        }

        protected virtual void Update()
        {
            if (!mLoadRequested && IsVisibleInPanel())
            {
                // Set before raising so that a handler can re-arm it by setting LoadRequested to
                // false.
                mLoadRequested = true;
                if (OnLoadReady != null)
                {
                    OnLoadReady(this);
                }
            }
        }

        public override void OnFadeIn()
        {
            base.OnFadeIn();
            mLoadRequested = false;
        }

        public string InstanceTypeOverride
        {
            set { this.mInstanceTypeOverride = value; }
            get { return mInstanceTypeOverride; }
        }

    }
}
