/*
 * Fires a script trigger when the inherited context conditions choose a result. The chosen string,
 * either a matching condition value or Default, is processed against the context and passed to the
 * ScriptTriggerSystem of RootView's BaseControl. With DisposeOnTrigger set, the component then
 * destroys itself, so it fires only once.
 */
using System;
using System.Text;
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.Components;
using UnityEngine;
using Lib.Engine.GameData;
using Game.Entity;

namespace Game.UIControllers.Common
{
    [AddComponentMenu("Context/Context Conditional Script Trigger")]
	public class ContextConditionalScriptTrigger : ContextConditionalComponent 
	{
        [SerializeField]
        private ContextConditionString[] Conditions = null;
        [SerializeField]
        private string Default = null;
        [SerializeField]
        private bool DisposeOnTrigger = true;

        protected override ContextCondition[] AllConditions
        {
            get
            {
                return Conditions;
            }
        }

	    protected override object GetDefaultResult()
        {
            return Default;
        }

        /// <summary>
        /// Condition values and Default that contain bracketed bindings are appended to the bind
        /// text, so their bound values also become part of what the base class binds to.
        /// </summary>
        protected override StringBuilder SetupAdditionalBinds(StringBuilder builder )
        {
            for (int i = 0, count = Conditions.Length; i < count; ++i)
            {
                var condition = Conditions[i];
                if (condition.Value.Contains("[") && condition.Value.Contains("]"))
                {
                    builder.Append(condition.Value);
                }
            }

            if( Default.Contains("[") && Default.Contains("]") )
            {
                builder.Append(Default);
            }
            return base.SetupAdditionalBinds(builder);
        }

	    protected override void SetResult( Context context, object value )     
	    {
            DebugUtils.Assert(value is string, "Expected string type got: ", ((value == null) ? "null" : value.GetType().FullName));

	        // An empty result, or a value that processes to empty text, fires nothing. The
	        // component is destroyed only after a trigger is actually sent, so it stays in place
	        // when no trigger system exists.
	        if (String.IsNullOrEmpty(value as string))
                return;
            
            string trigger = context.Process((string) value);

            if (String.IsNullOrEmpty(trigger))
                return;

            if (Singleton<RootView>.Inst.BaseControl != null && Singleton<RootView>.Inst.BaseControl.ScriptTriggerSystem != null)
            {
                Singleton<RootView>.Inst.BaseControl.ScriptTriggerSystem.Trigger(trigger);
                if (DisposeOnTrigger)
                {
                    NGUITools.Destroy(this);
                }
            }
        }

        protected override void CopyFrom(ContextCondition[] otherConditions)
        {
            Conditions = this.CloneConditions<ContextConditionString>(otherConditions);
        }
	} // ContextConditionalScriptTrigger
}
