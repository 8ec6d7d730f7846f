/*
 * Switches the TabControllerComponent on the same game object to a tab chosen by string
 * conditions, with m_DefaultTab as the fallback. The overrides give the
 * ContextConditionalComponent base its conditions and default, and SetResult applies whatever tab
 * name it receives.
 */
using System;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Logger = Lib.Core.Logging.Logger;
using UnityEngine;

namespace Game.UIControllers.Common.ContextComponents
{
    [RequireComponent(typeof (TabControllerComponent))]
    [AddComponentMenu("Context/Context Conditional Tab")]
    public class ContextConditionalTab : ContextConditionalComponent
    {
        private static Logger log = Log.GetLoggerForClass(typeof (ContextConditionalTab));

        [SerializeField] private ContextConditionString[] m_Conditions;
        [SerializeField] private string m_DefaultTab;

        private TabControllerComponent mTabController;

        protected override ContextCondition[] AllConditions
        {
            get { return m_Conditions;}
        }

        protected override object GetDefaultResult()
        {
            return m_DefaultTab;
        }

        protected override void SetResult(Context context, object value)
        {
            DebugUtils.Assert(value is string, "Value is not a string");

            // The tab controller is looked up on the first result and cached for later calls.
            if (mTabController == null)
            {
                mTabController = GetComponent<TabControllerComponent>();
                if (mTabController == null)
                {
                    log.Error("Unable to find TabControllerComponent on game object: ", StringUtil.EmptyStringBuilder.AppendHierarchy(this.gameObject, '/').ToString());
                }
            }

			string newTab = value.ToString();
			// An empty or null tab name leaves the current tab unchanged.
			if (!String.IsNullOrEmpty(newTab)) 
			{
				mTabController.SetTab(newTab);
			}
        }

        protected override void CopyFrom(ContextCondition[] otherConditions)
        {
            // The clones are made as ContextConditionString to match the type of m_Conditions.
            m_Conditions = CloneConditions<ContextConditionString>(otherConditions);
        }
    }
}
