/*
 * A floating label that shows a banked resource amount above a module, colored by the resource the
 * module produces. Init sets the text and color and restarts every tween. The label follows the
 * module each frame until all tweens have reported completion, then hides.
 */
using Lib.Core.Utils;
using Lib.Engine.UIManagement;
using Game.Entity.Base;
using Lib.Engine.Components;

namespace Game.UIControllers
{
    public class BankedResourceTextComponent : DialogController
    {
        [UnityEngine.SerializeField]
        private UILabel Text;

        [UnityEngine.SerializeField]
        private UITweener[] Animators;

        [UnityEngine.SerializeField]
        private EditorStringColorPair[] ResourceTypeToColor;

        [UnityEngine.SerializeField]
        private UnityEngine.Color DefaultColor;

        private int mFinishedAnimators = 0;
        /// <summary>
        /// Non-null while the label should track a module; cleared when the animations finish,
        /// which stops the position updates.
        /// </summary>
        private Module mModule;
    
        /// <summary>
        /// The color starts as DefaultColor and is replaced by the first ResourceTypeToColor entry
        /// whose key matches the module's produced-resource type. For example, with no entry for
        /// that type the default is kept.
        /// </summary>
        public void Init(Module module, int amount)
        {
            this.mModule = module;
            this.Show();
            // Resetting here lets a reused label count its tweens again from zero.
            this.mFinishedAnimators = 0;

            UnityEngine.Color color = this.DefaultColor;
            string resourceType;
            if (this.ResourceTypeToColor != null && this.ResourceTypeToColor.Length > 0 &&
                this.mModule != null && this.mModule.CurrentContext != null && 
                this.mModule.CurrentContext.TryGetValue("type." + global::Game.Config.NODE_PRODUCES, out resourceType) && !string.IsNullOrEmpty(resourceType))
            {
                for (int i = 0, len = ResourceTypeToColor.Length; i < len; ++i)
                {
                    if (this.ResourceTypeToColor[i].Key == resourceType)
                    {
                        color = this.ResourceTypeToColor[i].Value;
                        break;
                    }
                }
            }

            if (this.Text != null)
            {
                this.Text.text = StringUtil.FormatNumberPlacesStr(amount.ToString());
                this.Text.color = color;
            }

            if (this.Animators != null)
            {
                for (int i = 0, len = this.Animators.Length; i < len; ++i)
                {
                    this.Animators[i].ResetToBeginning();
                    this.Animators[i].PlayForward();
                }
            }

            // Places the label at once rather than waiting for the next frame.
            this.Update();
        }

        /// <summary>
        /// Each tween calls this once when it finishes. With three animators, the label hides on
        /// the third call.
        /// </summary>
        public void OnAnimatiatorComplete()
        {
            this.mFinishedAnimators += 1;
            if (this.mFinishedAnimators >= this.Animators.Length)
            {
                this.mModule = null;
                this.Hide();
            }
        }

        private void Update()
        {
            if (this.mModule != null)
            {
                Utils.NGUIHelper.AttachToWorldPosition(this.gameObject, this.mModule.ModuleCenterPointFromGridPosition());
            }
        }
    }
}
