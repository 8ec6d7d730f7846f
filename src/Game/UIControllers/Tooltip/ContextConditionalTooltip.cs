/*
 * Desktop-only tooltip whose text is picked from context conditions, with Default as the fallback.
 * OnTooltip turns it on or off, borrowing the shared TooltipUIController from RootView. While it
 * is on, each result that reaches SetResult is processed against the context and sent to that
 * controller. SetupAdditionalBinds adds the bracketed condition strings to the binding so the text
 * can follow their keys. On tablets the component removes itself in Awake, and disabling or
 * destroying it clears any tooltip it is showing.
 */
namespace Game.UIControllers.Tooltip
{
    using Lib.Core.Logging;
    using Lib.Core.Utils;
    using Lib.Engine.Components;
    using Lib.Engine.GameData;
    using Lib.Engine.Graphics;
    using UnityEngine;

    [AddComponentMenu("Context/Context Conditional Tooltip")]
    public sealed class ContextConditionalTooltip : ContextConditionalComponent
    {
        static readonly Logger log = Log.GetLoggerForClass(typeof(ContextConditionalTooltip));

        [SerializeField]
        ContextConditionString[] Conditions;
        [SerializeField]
        string Default;

        /// <summary>
        /// mShowingTooltip and mTooltip change together: both are set when shown and both are
        /// cleared when hidden.
        /// </summary>
        bool mShowingTooltip = false;
        TooltipUIController mTooltip;

        protected override ContextCondition[] AllConditions
        { 
            get 
            {
                return Conditions;
            } 
        }

        protected override void Awake()
        {
            // base.Awake is not called here on any platform.
            if (Singleton<Gfx>.Inst.QualitySettings.IsAnyTabletPlatform())
            {
                Destroy(this);
            }
        }

        protected override void OnTaldevexDestroy()
        {
            HideTooltipIfVisible();
            base.OnTaldevexDestroy();
        }

        protected override void OnDisable()
        {
            HideTooltipIfVisible();
            base.OnDisable();
        }

        protected override object GetDefaultResult()
        {
            return Default;
        }

        /// <summary>
        /// State is cleared before ClearTooltip, so this component counts as hidden even if the
        /// controller has since moved to another caller, in which case ClearTooltip does nothing.
        /// </summary>
        void HideTooltipIfVisible()
        {
            if (mShowingTooltip && mTooltip != null)
            {
                mShowingTooltip = false;
                mTooltip.ClearTooltip(this);
                mTooltip = null;
            }
        }

        protected override System.Text.StringBuilder SetupAdditionalBinds (System.Text.StringBuilder builder)
        {
            if (Singleton<Gfx>.Inst.QualitySettings.IsAnyDesktopPlatform())
            {
				int conditionCount = Conditions.Length;
                for (int i = 0; i < conditionCount; i++)
                {
                    var conditionString = Conditions[i];
                    // Only strings containing both '[' and ']' are appended, so plain text adds no
                    // binds. With the conditions "Gold: [gold]" and "Locked", only the first is
                    // added.
                    if (conditionString.Value.Contains("[") && conditionString.Value.Contains("]"))
                    {
                        builder.Append(conditionString.Value);
                    }
                }
                if (Default.Contains("[") && Default.Contains("]"))
                {
                    builder.Append(Default);
                }
            }

            return base.SetupAdditionalBinds(builder);
        }

        protected override void SetResult(Context context, object value)
        {
            // only for PC &  Mac platforms
            if (Singleton<Gfx>.Inst.QualitySettings.IsAnyDesktopPlatform())
            {                
                DebugUtils.Assert(value is string, "SetResult: value is not a string: ", value == null ? "null" : value.GetType().FullName);

                // Results that arrive while the tooltip is hidden are dropped; OnTooltip calls
                // RefreshContext to produce a fresh result when the tooltip is next shown.
                if (mShowingTooltip && mTooltip != null)
                {
                    mTooltip.ShowTooltip(this, context.Process((string)value));
                }
            }
        }

        public void OnTooltip(bool show)
        {           
            if (mShowingTooltip != show)
            {               
                // If no controller is available, the call returns before mShowingTooltip changes,
                // so a later call with the same value tries again.
                TooltipUIController tooltip = mTooltip != null ? mTooltip : Singleton<global::Game.Entity.RootView>.Inst.Tooltip;
                if (tooltip == null)
                {
                    return;
                }

                mShowingTooltip = show;

                if (show)
                {                  
                    mTooltip = tooltip;
                    // Force a refresh if turned on
                    RefreshContext();
                }
                else
                {                   
                    // The controller ignores ClearTooltip unless this component is its current
                    // caller.
                    tooltip.ClearTooltip(this);
                    mTooltip = null;
                }
            }
        }

        /// <summary>
        /// The conditions are cloned as ContextConditionString, so this component owns its own
        /// copies.
        /// </summary>
        protected override void CopyFrom(ContextCondition[] otherConditions)
        {
            Conditions = CloneConditions<ContextConditionString>(otherConditions);
        }
    }
}
