namespace Game.UIControllers.Tooltip
{
    using Lib.Core.Utils;
    using Lib.Engine.UIManagement;
    using UnityEngine;

    /// <summary>
    /// One shared tooltip that follows the mouse while enabled; only the caller that last showed it
    /// can clear it.
    /// </summary>
    public class TooltipUIController : DialogController
    {
        [SerializeField]
        UITweener[] ShowTweens;
        [SerializeField]
        UITweener[] HideTweens;
        [SerializeField]
        UIWidget Background;
        [SerializeField]
        UILabel Text;

        Transform mTrans;
        object mTooltipCaller;
        Vector3 mSize = Vector3.one;
        Vector3 mPos = Vector3.zero;

        // Use this for initialization
        protected override void Awake()
        {
            base.Awake();
            // Starting disabled keeps Update from positioning the tooltip before anything shows
            // it.
            enabled = false;
            mTrans = transform;
            if (HideTweens != null)
            {
                foreach (var t in HideTweens)
                {
                    t.enabled = false;
                }
            }
            if (ShowTweens != null)
            {
                foreach (var t in ShowTweens)
                {
                    t.ResetToBeginning();
                    t.enabled = false;
                }
            }            
        }

        void PlayTween(bool show)
        {
            var toPlay = ShowTweens;
            var toDisable = HideTweens;

            if (!show)
            {
                toPlay = HideTweens;
                toDisable = ShowTweens;
            }

            if (toDisable != null)
            {
                for (int i = 0; i < toDisable.Length; ++i)
                {
                    toDisable[i].enabled = false;
                }
            }
            if (toPlay != null)
            {
                for (int i = 0; i < toPlay.Length; ++i)
                {
                    var t = toPlay[i];
                    t.ResetToBeginning();
                    t.PlayForward();
                }
            }
        }

        protected void Update()
        {
            mPos = Input.mousePosition;

            // Horizontal position: Keep the tooltip within screen's boundaries
            mPos.x = Mathf.Clamp01(mPos.x / Screen.width);

            // Vertical position: Keep the tooltip within screen's boundaries
            mPos.y = Mathf.Clamp01(mPos.y / Screen.height);

            // hh converts world units to pixels; for a 1080-pixel screen and camera size 1, hh is
            // 540.
            float cameraSize = UICamera.mainCamera.orthographicSize / mTrans.parent.lossyScale.y;
            float hh = Screen.height * 0.5f / cameraSize;

            // Calculate the size of the tooltip in relative coordinates (0-1)
            // It must take into account the offset of the background
            mSize = Background.localSize;
            // The background offset is added so a shifted background still stays fully on screen.
            mSize += Background.cachedTransform.localPosition;

            Vector2 relSize = new Vector2(hh * mSize.x / Screen.width, hh * mSize.y / Screen.height);

            // Clamp the position so that the widget's lower right corner is always within the tooltip area
            mPos.x = Mathf.Min(mPos.x, 1f - relSize.x);
            // y is kept at least the tooltip height because the anchor is the top edge and the
            // tooltip extends downward.
            mPos.y = Mathf.Max(mPos.y, relSize.y);

            // Convert the position back into world space, taking the panel's scale into account
            mTrans.position = UICamera.mainCamera.ViewportToWorldPoint(mPos);

            // Update the position, rounding it to whole numbers to make it nice and crisp
            mPos = mTrans.localPosition;
            mPos.x = Mathf.Round(mPos.x);
            mPos.y = Mathf.Round(mPos.y);

            mTrans.localPosition = mPos;
        }

        public void ShowTooltip(object caller, string message)
        {
            mTooltipCaller = caller;
            Text.text = message;
            if (!enabled)
            {               
                PlayTween(true);
                enabled = true;
                // Update runs at once so the first frame shown is already at the mouse.
                Update();
            }
        }

        public void ClearTooltip(object caller)
        {
            // A stale caller hiding after another took over cannot clear the new tooltip.
            if (mTooltipCaller != caller)
            {
                return;
            }

            mTooltipCaller = null;
            enabled = false;

            PlayTween(false);
        }
    }
}
