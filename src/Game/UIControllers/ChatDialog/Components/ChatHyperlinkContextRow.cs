/*
 * Displays one option of the hyperlink menu and reports when it is chosen. Init resets the label
 * and stores the id, coords, message and args. It then formats the text at once, or waits for an
 * IHyperlinkInfoQuery; while waiting, the row stays in the loading state with its button disabled.
 * When the query is ready, args marked with RESPONSE_DATA_PREFIX are replaced by query results.
 * The text is then formatted through Context.Scratch and clamped to the camera's right edge, and
 * the background height follows the label. OnWidthChanged then lets the menu even out row widths,
 * and OnSelectOption raises OnSelectHyperlinkString only after loading ends.
 */
using System;
using System.Text;
using UnityEngine;
using Lib.Engine.GameData;
using Lib.Core;
using Lib.Core.Utils;
using Game.Controllers;
using Game.Entity;
using Lib.Core.Components;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.ChatDialog.Components.HyperlinkInfoQuery;

namespace Game.UIControllers.ChatDialog.Components
{
    public delegate void SelectHyperlinkStringDelegate(string id, string msg, string coords, string[] args);

    /// <summary>
    /// Handles display logic for row in a hyperlink popup menu.
    /// </summary>
	public sealed class ChatHyperlinkContextRow : TaldevexBehaviour
    {
        public event SelectHyperlinkStringDelegate OnSelectHyperlinkString;
        public event Action OnWidthChanged;

        /// <summary>
        /// An arg that starts with this and has no space is replaced by the query result, e.g.
        /// "ResponseData:name" becomes GetParam("name").
        /// </summary>
        public const string RESPONSE_DATA_PREFIX = "ResponseData:";
        [SerializeField] private UIWidget m_RootWidgit = null;
        [SerializeField] private UIWidget m_ResizeWidgit = null;
        [SerializeField] private UILabel m_Label = null;
        [SerializeField] private Collider m_RowCollider = null;
        [SerializeField] private float m_LabelPadding;
        [SerializeField] private MultiStateButton m_Button = null;
        [SerializeField] private GameObject m_LoadingRoot = null;
        [SerializeField] private GameObject m_ActiveRoot = null;
        /// <summary>
        /// Starts false, so the first SetLoading(true) in Init applies the loading visuals.
        /// </summary>
        bool mLoading;
        string mId;
        string mMessage;
        string[] mArgs;
        string mCoords;
        IHyperlinkInfoQuery mQueryCommand;
        /// <summary>
        /// -1 means the original label height has not been measured yet; the first Init records
        /// both values.
        /// </summary>
        int mOriginalTextHeight = -1;
        int mBackgroundHeightPadding = -1;

        public string Id { get { return mId; } }
        public string[] Args { get { return mArgs; } }
        public string Coords { get { return mCoords; } }
        public string Text
        {
            get { return m_Label.text; }
            set { m_Label.text = value; }
        }

        public int GetMaxWidth()
        {
            // The label's rendered width plus padding; the menu uses the largest of these for
            // every row.
            return (int)(m_Label.CalculateBounds().size.x + m_LabelPadding);
        }

        public void SetWidgitWidth(int width)
        {
            if (m_ResizeWidgit != null)
            {
                m_ResizeWidgit.width = width;
            }
        }

        public Collider Collision { get { return m_RowCollider; } }

        public void Init(string id, string coords, string msg, string[] args, IHyperlinkInfoQuery queryCommand)
        {
            Text = string.Empty;

            // compensate for the text/background height changing due to 
            // being reused after receving data
            if (mOriginalTextHeight == -1)
            {
                mOriginalTextHeight = m_Label.height;
                // Background padding is root height minus label height, e.g. 40 - 24 = 16, and is
                // kept for UpdateHeightAdjustment.
                mBackgroundHeightPadding = m_RootWidgit.height - m_Label.height;
            }
            else
            {
                // A reused row may have a taller label from wrapping in ClampLabelSize, so its
                // height is restored first.
                m_Label.height = mOriginalTextHeight;
            }
            // These undo the camera anchor and ResizeHeight mode that ClampLabelSize may have set
            // on an earlier use.
            m_Label.overflowMethod = UILabel.Overflow.ResizeFreely;
            m_Label.rightAnchor.target = null;
            m_Label.rightAnchor.targetCam = null;
            m_Label.ResetAnchors();

            SetLoading(true);
            // Drops the subscription to the previous query before mQueryCommand is replaced;
            // otherwise the old query could still update this row.
            UnregisterFromQueryCommand();

            mId = id;
            mCoords = coords;
            mMessage = msg;
            mArgs = args;
            mQueryCommand = queryCommand;

            if (mQueryCommand != null)
            {
                if (mQueryCommand.IsReady)
                {
                    // A query that is already ready is handled at once, which also raises
                    // OnWidthChanged.
                    HandleQueryCommand_OnReady();
                }
                else
                {
                    RegisterToQueryCommand();
                }
            }
            else
            {
                // Without a query the text is final now, and the menu refreshes widths after
                // LoadMessages.
                UpdateDisplayText();
            }
        }

        private void SetLoading(bool isLoading)
        {
            // Repeated calls with the same state do nothing, so the button and loading objects are
            // toggled only on a change.
            if (mLoading == isLoading)
            {
                return;
            }

            mLoading = isLoading;

            if (m_Button != null)
            {
                m_Button.ButtonEnabled = !isLoading;
            }

            if (m_LoadingRoot != null)
            {
                m_LoadingRoot.SetActive(isLoading);
            }

            if (m_ActiveRoot != null)
            {
                m_ActiveRoot.SetActive(!isLoading);
            }
        }

        private void UpdateDisplayText()
        {
            // Writes s0, s1, ... from mArgs into Context.Scratch so Process can substitute them
            // into the message; string.Format then puts the coords into {0}.
            if (mArgs != null)
            {
                var validateChars = new StringBuilder(2);
                validateChars.Append('s');
                var position = validateChars.Length;
                for (int i = 0; i < mArgs.Length; ++i)
                {
                    Context.Scratch[validateChars.AppendAndReset(i, position)] = mArgs[i];
                }
            }
            string text = string.Format(Context.Scratch.Process(mMessage), mCoords);

            Text = text;

            ClampLabelSize();

            SetLoading(false);
        }

        private void ClampLabelSize()
        {
            UICamera cam = UICamera.FindCameraForLayer(gameObject.layer);
            Camera uiCam = cam.cachedCamera;
            Transform trans = m_Label.transform;
            Vector3[] camSides = NGUITools.GetSides(uiCam, trans);
            Vector3[] sides = m_Label.GetSides(trans);

            // When the label's right side reaches or passes the camera's right side, the label is
            // anchored to the camera's right edge, inset by the padding, and switched to
            // ResizeHeight, so it wraps and grows taller rather than wider.
            if (camSides[2].x <= sides[2].x)
            {
                // text is running off the camera at the set size
                m_Label.overflowMethod = UILabel.Overflow.ResizeHeight;

                m_Label.rightAnchor.target = uiCam.transform;
                m_Label.rightAnchor.Set(1, -m_LabelPadding);
                m_Label.MarkAsChanged();
                m_Label.SetDirty();
                m_Label.ResetAnchors();
                m_Label.UpdateAnchors();
                m_Label.ProcessTextImmediately();
            }

            UpdateHeightAdjustment();
        }


        [ContextMenu("Adjust Background Height")]
        private void UpdateHeightAdjustment()
        {
            // The background follows the label, e.g. a wrapped label of 48 plus padding 16 gives
            // 64.
            m_RootWidgit.height = m_Label.height + mBackgroundHeightPadding;
        }

        /// <summary>
        /// Stops row from displaying information, for disabling the sidebar.
        /// </summary>
        public void Clear()
        {
            // Leaving the row loading disables its button, so a pooled row cannot be selected.
            UnregisterFromQueryCommand();
            mQueryCommand = null;
            SetLoading(true);
        }

        protected override void OnTaldevexDestroy()
        {
            Clear();
            base.OnTaldevexDestroy();
        }
      
        /// <summary>
        /// If previously not ready, register to get notification when it is.
        /// </summary>
        private void RegisterToQueryCommand()
        {
            if (mQueryCommand == null)
            {
                return;
            }
            UnregisterFromQueryCommand();
            mQueryCommand.OnReady += HandleQueryCommand_OnReady;
        }

        private void UnregisterFromQueryCommand()
        {
            if (mQueryCommand == null)
            {
                return;
            }
            mQueryCommand.OnReady -= HandleQueryCommand_OnReady;
        }

        private void HandleQueryCommand_OnReady()
        {
            // Ignores calls after Clear or before the query is ready.
            if (mQueryCommand == null || !mQueryCommand.IsReady)
            {
                return;
            }

            // replace saved arguments with arguments gotten from the query command
            if (mArgs != null)
            {
                for (int i = 0; i < mArgs.Length; ++i)
                {
                    if (mArgs[i].IndexOf(' ') == -1 && mArgs[i].StartsWith(RESPONSE_DATA_PREFIX))
                    {
                        var param = mArgs[i].Substring(RESPONSE_DATA_PREFIX.Length);
                        // The args array is rewritten in place, so the substituted values are what
                        // OnSelectOption reports.
                        mArgs[i] = mQueryCommand.GetParam(param);
                    }
                }
            }

            UpdateDisplayText();

            if (OnWidthChanged != null)
            {
                OnWidthChanged();
            }
        }

        public void OnSelectOption()
        {
            // Selection is ignored until the text is final.
            if (mLoading)
            {
                return;
            }

            if (OnSelectHyperlinkString != null)
            {
                OnSelectHyperlinkString(mId, m_Label.text, mCoords, mArgs);
            }
        }
	}
}
