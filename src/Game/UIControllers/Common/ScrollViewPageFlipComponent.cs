/*
 * Watches a vertically scrolled panel and, after each drag ends, measures how far the TopArea or
 * BottomArea widget has been pulled into view. Once either reaches PercOnScreenBeforeFlip, it asks
 * the controller to flip a page and carries out the ScrollViewFlipPageResponse that comes back.
 * Nothing happens until SetController has supplied a controller. The flip animation positions
 * PageFlipArea, disables the scroll view and springs it, and mFlippingPage blocks further checks
 * until it ends. OnPageFlipComplete then notifies the controller, re-enables scrolling and moves
 * the view back to TopArea while offsetting the clip region by the same amount.
 */
using Lib.Core.Logging;
using Lib.Core.Utils;
using UnityEngine;

namespace Game.UIControllers.Common
{
    public class ScrollViewPageFlipComponent : Lib.Core.Components.TaldevexBehaviour
    {
        private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(ScrollViewPageFlipComponent));

        [SerializeField]
        private UIPanel Panel;

        [SerializeField]
        private UIScrollView ScrollView;

        [SerializeField]
        private UIWidget TopArea;

        [SerializeField]
        private UIWidget BottomArea;

        public Transform MainArea;

        public Transform PageFlipArea;

        /// <summary>
        /// Fraction of an area's height that must be inside the panel before a flip; 1.0 requires
        /// the whole area to be visible.
        /// </summary>
        [SerializeField]
        private float PercOnScreenBeforeFlip = 1.0f;

        private IScrollViewPageFlipController mController;
        /// <summary>
        /// The scroll view's own panel, whose clip offset is adjusted after a flip; it may differ
        /// from Panel.
        /// </summary>
        private UIPanel mScrollPanel;
        /// <summary>
        /// True from the start of a flip animation until OnPageFlipComplete runs.
        /// </summary>
        private bool mFlippingPage;

        public void SetController(IScrollViewPageFlipController controller)
        {
            mController = controller;
        }

        void Start()
        {
            // Start also runs one check immediately, which only acts if SetController was called
            // before Start.
            ScrollView.onDragFinished += OnScrollBarFinished;
            mScrollPanel = ScrollView.GetComponent<UIPanel>();

            // Update the page flipping state in case we started out at a location where needing a page flip
            OnScrollBarFinished();
        }

        private void OnScrollBarFinished()
        {
            if (mFlippingPage)
            {
                return;
            }

            if (mController == null)
            {
                return;
            }

            Vector3[] panelCorners = Panel.worldCorners;
            Vector3[] topCorners = TopArea.worldCorners;
            Vector3[] bottomCorners = BottomArea.worldCorners;

            // NGUI worldCorners run bottom-left, top-left, top-right, bottom-right, so index 0
            // holds a bottom edge and index 1 a top edge. With TopArea spanning y 1.0 to 1.2 and
            // the panel's top at 1.1, percOnScreenTop is 0.1 / 0.2 = 0.5.
            float percOnScreenTop = (panelCorners[1].y - topCorners[0].y) / (topCorners[1].y - topCorners[0].y);
            // Mirrors the top case from below: BottomArea spanning y -1.2 to -1.0 with the panel's
            // bottom at -1.1 gives 1 - 0.1 / 0.2 = 0.5.
            float percOnScreenBottom = 1.0f - (panelCorners[0].y - bottomCorners[0].y) / (bottomCorners[1].y - bottomCorners[0].y);

            ScrollViewFlipPageResponse returnReponse = ScrollViewFlipPageResponse.ReturnToNormal;
            // The top is tested first, so if both areas pass the threshold the top flip wins.
            if (percOnScreenTop >= PercOnScreenBeforeFlip)
            {
                if (PageFlipArea != null)
                {
                    // Panel height plus TopArea height; with a panel 2 high, an area 0.2 high and
                    // the area's bottom at 1.0, PageFlipArea is placed at y 3.2.
                    float deltaY = Mathf.Abs(panelCorners[1].y - panelCorners[0].y);
                    deltaY += Mathf.Abs(topCorners[1].y - topCorners[0].y);

                    // Repurpose the area to act as the top Area
                    Vector3 pos = PageFlipArea.transform.position;
                    pos.y = topCorners[0].y + deltaY;
                    PageFlipArea.transform.position = pos;

                    PageFlipArea.gameObject.SetActive(true);
                }

                // The controller is passed false for the top area and true for the bottom area,
                // and its answer decides what the switch below does.
                returnReponse = mController.OnFlipPage(false);
            }
            else if (percOnScreenBottom >= PercOnScreenBeforeFlip)
            {
                if (PageFlipArea != null)
                {
                    // Repurpose the area to act as the bottom Area
                    Vector3 pos = PageFlipArea.transform.position;
                    pos.y = bottomCorners[0].y;
                    PageFlipArea.transform.position = pos;

                    PageFlipArea.gameObject.SetActive(true);
                }

                returnReponse = mController.OnFlipPage(true);
            }

            switch (returnReponse)
            {
                case ScrollViewFlipPageResponse.ReturnToNormal:
                    {
                        // Return back to the top and re-align the clip offset
                        if (PageFlipArea != null)
                        {
                            PageFlipArea.gameObject.SetActive(false);
                        }

                        // Springs the scroll view toward TopArea's position with a fixed strength
                        // of 13, whether or not a flip was requested.
                        SpringPanel.Begin(ScrollView.gameObject, TopArea.transform.position, 13f);
                        break;
                    }
                case ScrollViewFlipPageResponse.ReturnToNormalImmediate:
                    {
                        if (PageFlipArea != null)
                        {
                            PageFlipArea.gameObject.SetActive(false);
                        }

                        // Same target as ReturnToNormal, but set directly so no spring runs.
                        ScrollView.gameObject.transform.localPosition = TopArea.transform.position;
                        break;
                    }
                case ScrollViewFlipPageResponse.DoFlipAnimation:
                    {
                        if (PageFlipArea != null)
                        {
                            // Without PageFlipArea this response does nothing, leaving the view
                            // where the drag left it.
                            mFlippingPage = true;
                            ScrollView.enabled = false;

                            // Setup post position animation
                            Vector3 pos = MainArea.transform.position;
                            // Shifts MainArea's y by the gap between the panel's top edge and
                            // PageFlipArea, then converts the result into the scroll view parent's
                            // local space for the spring.
                            pos.y = pos.y - PageFlipArea.transform.position.y + panelCorners[1].y;

                            // Configure the spring
                            var spring = SpringPanel.Begin(ScrollView.gameObject, ScrollView.transform.parent.InverseTransformPoint(pos), 13f);
                            // The flip only ends through this callback; until it fires, drag ends
                            // are ignored.
                            spring.onFinished = OnPageFlipComplete;
                        }
                        break;
                    }
                default:
                    {
                        DebugUtils.Break("Unknown response type: ", returnReponse);
                        break;
                    }
            }
        }

        private void OnPageFlipComplete()
        {
            // Cleared first so that a drag ending after this point can trigger a new check.
            mFlippingPage = false;
            if (mController != null)
            {
                mController.OnFlipComplete();
            }

            if (PageFlipArea != null)
            {
                PageFlipArea.gameObject.SetActive(false);
            }

            ScrollView.enabled = true;

            // Calculate the object displacement
            Vector3 currPos = ScrollView.transform.localPosition;
            Vector3 topPos = TopArea.transform.position;
            // Distance the scroll view will jump when it is reset onto TopArea's position.
            Vector3 delta = topPos - currPos; // calculates the offset

            // Align to the top the new container with respect to the panel
            ScrollView.transform.localPosition = topPos;

            // Tweak panel's clip offset accordingly (to account for the change in the localposition)
            Vector2 tweak = mScrollPanel.clipOffset;
            // Moving the transform by delta and the clip offset by minus delta keeps the clipping
            // window fixed on screen while the content shifts by delta; for example, a delta of
            // (0, -300) raises the clip offset's y by 300.
            tweak.x -= delta.x;
            tweak.y -= delta.y;
            mScrollPanel.clipOffset = tweak;
            // Brings the scrollbars in line with the new offset.
            ScrollView.UpdateScrollbars(false);
        }
    }
}
