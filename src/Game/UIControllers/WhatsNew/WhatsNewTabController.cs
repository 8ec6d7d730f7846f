/*
 * Holds inspector-assigned references to the What's New tab's widgets: next and previous buttons,
 * image, loading graphic, selectable website field, play button, scrollbar and event time label.
 * Each is exposed through a getter-only property, so other code can read the references but not
 * reassign them; the class has no behaviour of its own.
 */
using Game.UIControllers.Common.MultiStateButton;
using Lib.Core.Components;
using UnityEngine;

namespace Game.UIControllers.WhatsNew
{
    class WhatsNewTabController : TaldevexBehaviour
    {
        [SerializeField] MultiStateButton mBtnNext;
        public MultiStateButton ButtonNext { get { return mBtnNext; } }

        [SerializeField] MultiStateButton mBtnPrev;
        public MultiStateButton ButtonPrev { get { return mBtnPrev; } }

        [SerializeField] UITexture mImage;
        public UITexture Image { get { return mImage; } }

        [SerializeField] GameObject m_LoadingGraphic;
        public GameObject LoadingGraphic { get { return m_LoadingGraphic; } }

        [SerializeField] UIInput m_WebsiteSelectableLabel;
        public UIInput WebsiteSelectableLabel { get { return m_WebsiteSelectableLabel; } }

        [SerializeField] GameObject m_PlayButton;
        public GameObject PlayButton { get { return m_PlayButton; } }

        [SerializeField] UIScrollBar mScrollbar;
        public UIScrollBar Scrollbar { get { return mScrollbar; } }

        [SerializeField] UILabel mEventTimeLabel;
        public UILabel EventTimeLabel { get { return mEventTimeLabel; } }
    }
}
