/*
 * Popup dialog for a single module. Awake hides the tween container by setting its alpha to zero.
 * Init binds the dialog's game object to the given context path, then initialises the embedded
 * details component with this dialog as its owner.
 */
using UnityEngine;
using Lib.Engine.UIManagement;

namespace Game.UIControllers.Construct.Components.Handheld
{
    public class HandheldConstructPopupDialog : DialogController
    {
        [SerializeField]
        private UIWidget mTweenContainer;

        [SerializeField]
        private HandheldConstructModuleDetails mConstructDetails;

        protected override void Awake()
        {
            base.Awake();
            if (mTweenContainer != null)
            {
                mTweenContainer.alpha = 0.0f;
            }
        }

        public void Init(string itemContext)
        {
            gameObject.SetContext(itemContext);
            mConstructDetails.Init(this);
        }
    }
}
