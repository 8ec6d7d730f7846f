using Lib.Core.Components;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Game.UIControllers.Common.InstancedItems
{
    //This class can be used to wrap around widgets which will be enabled or disabled.
    //Usefully for situations where widgets are not bound to a single task.
    //The widget will be activated if the paths this component listens towards add up to a non zero value.
    public class TokenCounter : TaldevexBehaviour
    {
        private bool mUpdateBindsRequested;

        [SerializeField] private bool m_ControlVisibility;
        [SerializeField] private UILabel m_TokenCountLabel;
        [SerializeField] private string m_TokenCountPrefix = "x";

        [SerializeField] private ContextBindDispatchComponent m_BindDispatchComponent;

        private List<string> mBindStrings = new List<string>();

        public TokenCounter()
        {

        }
        public void Awake()
        {
            // Removing before adding keeps a second Awake from subscribing the handler twice,
            // which would run every update twice.
            m_BindDispatchComponent.OnBindUpdate -= HandleOnBindUpdate;
            m_BindDispatchComponent.OnBindUpdate += HandleOnBindUpdate;

            // Hide the specified widget by default.
            if (m_ControlVisibility)
            {
                gameObject.SetActive(false);
            }
        }

        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();
            m_BindDispatchComponent.OnBindUpdate -= HandleOnBindUpdate;
        }

        private void RequestUpdateBinds()
        {
            if (mUpdateBindsRequested)
            {
                return;
            }

            mUpdateBindsRequested = true;
            // Several Add or Remove calls in one frame collapse into a single rebuild of the bind
            // string on the next frame.
            Singleton<ThreadManager>.Inst.RunInMainThreadOnNextFrame(() =>
            {
                mUpdateBindsRequested = false;
                // The deferred call can run after the object has been destroyed; Unity's
                // overloaded null check catches that case.
                if (this == null)
                {
                    return;
                }
                UpdateBindString();
            });
        }

        //Thie method can be used to bind a new path the component. This newly binded path may contribute to the component's
        //control to the contained widget.
        public void AddContextPath(string path)
        {
            if (mBindStrings.Contains(path))
            {
                return;
            }
            // Each path is wrapped in square brackets when the bind string is built, so a path
            // that already has brackets would nest them.
            DebugUtils.Assert(path == null || path.IndexOf('[') == -1, "Paths must not be wrapped in Square Brackets");
            mBindStrings.Add(path);
            RequestUpdateBinds();
        }

        //This method can be used to unbind a path from the component, so it no longer contributes to the component's
        //control to the contained widget.
        public void RemoveContextPath(string path)
        {
            mBindStrings.Remove(path);
            RequestUpdateBinds();
        }

        public void Clear()
        {
            mBindStrings.Clear();
            // The bind string is set at once here, without waiting for the next frame, so the
            // empty string takes effect right away.
            m_BindDispatchComponent.SetBindString(string.Empty);
        }

        private void UpdateBindString()
        {
            // Every entry becomes "[path]", so paths "a" and "b" give "[a][b]".
            StringBuilder builder = StringUtil.EmptyStringBuilder;
            for (int i = 0; i < mBindStrings.Count; i++)
            {
                builder.Append('[').Append(mBindStrings[i]).Append(']');
            }
            m_BindDispatchComponent.SetBindString(builder.ToString());
        }

        private void HandleOnBindUpdate(Context context)
        {
            // With no bound paths the label and visibility are left as they were rather than
            // showing a zero.
            if (m_BindDispatchComponent.GetBindString() != string.Empty)
            {
                int totalCount = 0;
                for (int i = 0; i < mBindStrings.Count; i++)
                {
                    // Paths are read from the root context, not from the context passed in, and a
                    // missing path counts as 0.
                    totalCount += Context.Root.GetValueOrElse(mBindStrings[i], 0);
                }
                m_TokenCountLabel.text = m_TokenCountPrefix + totalCount.ToString();
                if (m_ControlVisibility)
                {
                    // Counts that add up to zero, such as 2 and -2, also hide the object.
                    gameObject.SetActive(totalCount != 0);
                }
            }
        }
    }
}
