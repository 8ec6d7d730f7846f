/*
 * A hull table item that binds its path and script ID from its data when created. Two presses
 * within 0.4 seconds are sent to the owning table as a double click. Flagging it plays a single
 * pulse animation with an upgrade sound, and returning it hides and disables the animator so the
 * pulse does not carry over.
 */
using UnityEngine;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.Script;


namespace Game.UIControllers.HullSelector.Components
{
    public class DynamicHullItem : DynamicTaldevexTableToggleItem
    {
        public string DataPath
        {
            // Data is read as a string path, and any other type gives null.
            get { return Data as string; }
        }

        [SerializeField]
        private Animator m_Animator;
        [SerializeField]
        private ScriptIDComponent m_ScriptID;

        private float mLastClickTime = 0;

        protected override void OnCreate()
        {
            // The path and script ID are set before base.OnCreate so that the base setup can
            // already read them.
            PathComponent.Path = DataPath;
            mLastClickTime = 0;
            m_ScriptID.ScriptID = Id.ToString();

            base.OnCreate();

            InitVisualState();
        }

        protected override void OnReturn()
        {
            if (m_Animator != null)
            {
                m_Animator.gameObject.SetActive(false);
                m_Animator.enabled = false;
            }

            base.OnReturn();
        }

        private void InitVisualState()
        {
        }

        public override void OnPressed()
        {
            // For example, presses at 5.0s and 5.3s send the second one to OnItemDoubleClicked
            // instead of the normal press. Because mLastClickTime updates on every press, a third
            // press at 5.6s is also a double click.
            if (Time.time - mLastClickTime < 0.4f)
            {
                mTable.OnItemDoubleClicked(Data, Path);
            }
            else
            {
                base.OnPressed();
            }
            mLastClickTime = Time.time;
        }

        public override void FlagItem()
        {
            base.FlagItem();
            PlayUpgradeAnimation();
        }

        private void PlayUpgradeAnimation()
        {
            if (m_Animator != null)
            {
                m_Animator.gameObject.SetActive(true);
                m_Animator.enabled = true;
                m_Animator.Play("SinglePulseAnimation");
                Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uishipupgrade"));
            }
        }
    }
}
