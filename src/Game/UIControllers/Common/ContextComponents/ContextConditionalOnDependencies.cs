/*
 * Toggles two groups of objects depending on whether all of an item's dependencies are available.
 * UpdateValue processes the bind string into a list of object ids and may swap that list for a
 * research item's dependsOn. It keeps only the ids whose object context has a tag. It then hands a
 * bind string of their cur values to a ContextBindDispatchComponent that it adds to the same game
 * object. OnSubBindsChanged is subscribed to that component's OnBindUpdate and rechecks the kept
 * contexts to decide which group is shown.
 */
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.Utils;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Game.UIControllers.Common.ContextComponents
{
    public class ContextConditionalOnDependencies : ContextBindComponent
    {
        [SerializeField] 
        private UnityEngine.Object[] m_ShowOnMissingDepends;
        [SerializeField]
        private UnityEngine.Object[] m_ShowOnAllDependsOk;

        [SerializeField] private string m_BindString = string.Empty;
        [SerializeField] private string m_SplitCharacter = ",";
        [SerializeField] private string m_Prefix = "/objects.";

        [Tooltip("If dependsOn is RES, use the dependencies of RES item")]
        [SerializeField] private bool m_UseResearchDepends = true;

        private ContextBindDispatchComponent mBindDispatch;
        /// <summary>
        /// Holds the dependency contexts found by the latest UpdateValue. It is cleared at the
        /// start of each update and read by OnSubBindsChanged.
        /// </summary>
        private List<Context> mContexts = new List<Context>();

        public string BindString
        {
            get { return m_BindString; }

            set
            {
                if (m_BindString == value)
                {
                    return;
                }

                m_BindString = value;
                ForceFullRebind();
            }
        }

        protected override void OnTaldevexDestroy()
        {
            base.OnTaldevexDestroy();

            if (mBindDispatch != null)
            {
                mBindDispatch.OnBindUpdate -= OnSubBindsChanged;
            }
        }

        public override string GetBindString()
        {
            return BindString;
        }

        protected override void UpdateValue(Context context)
        {
            mContexts.Clear();
            bool failure = false;
            string bind = context.Process(BindString, ref failure);
            // An empty or failed bind means there are no dependencies, so the dispatch bind is
            // cleared and the all-ok objects are shown.
            if (string.IsNullOrEmpty(bind) || failure)
            {
                if (mBindDispatch != null)
                {
                    mBindDispatch.SetBindString(string.Empty);
                }
				UIUtils.SetUnityObjectArrayActive(m_ShowOnMissingDepends, false);
				UIUtils.SetUnityObjectArrayActive(m_ShowOnAllDependsOk, true);
                return;
            }

            StringBuilder cb = new StringBuilder();
            StringBuilder sb = StringUtil.EmptyStringBuilder;
            string[] depends = bind.Split(m_SplitCharacter.ToCharArray(), System.StringSplitOptions.RemoveEmptyEntries);
            string tag = context.GetValueOrElse("tag", string.Empty);

            // Applies only when this item is neither a Tech nor a Blueprint. If the first
            // dependency is a Tech whose researchItem.type equals this item's type, that Tech's
            // dependsOn list replaces the list. That list is always split on commas, whatever
            // m_SplitCharacter is.
            if (tag != "Tech" && tag != "Blueprint" && depends.Length >= 1)
            {
                Context itemContext = ContextUtils.GetObjectContextFromStr(depends[0]);
                if (itemContext != null)
                {
                    string tagStr = itemContext.GetValueOrElse("tag", string.Empty);
                    if (m_UseResearchDepends &&
                        tagStr == "Tech" &&
                        itemContext.GetValueOrElse("researchItem.type", string.Empty) == context.GetValueOrElse("type", string.Empty))
                    {
                        depends = itemContext.GetValueOrElse("dependsOn", string.Empty).Split(new [] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
                    }
                }
            }

            for (int i = 0; i < depends.Length; ++i)
            {
                // Each id becomes m_Prefix plus the id, /objects. followed by the id by default.
                // Each kept entry adds a [path.cur] term, so the dispatch bind covers that value.
                string path = sb.Empty().Append(m_Prefix).Append(depends[i]).ToString();
                Context itemContext = Context.Root.Exists(path) as Context;
                string itemTag;
                if (itemContext != null && itemContext.TryGetValue("tag", out itemTag))
                {
                    mContexts.Add(itemContext);
                    cb.Append('[').Append(path).Append(".cur]");
                }
            }

            // The dispatch component is created lazily and subscribed once; the subscription is
            // removed in OnTaldevexDestroy.
            TryCreateBindDispatch();
            if (mBindDispatch != null)
            {
                mBindDispatch.SetBindString(cb.ToString());
            }
        }

        /// <summary>
        /// this != null is Unity's destroyed-object check, so nothing is added to a destroyed
        /// object. Because mBindDispatch is set here, the component is added and subscribed at most
        /// once.
        /// </summary>
        private void TryCreateBindDispatch()
        {
            if (mBindDispatch == null && this != null)
            {
                mBindDispatch = gameObject.AddComponent<ContextBindDispatchComponent>();
                mBindDispatch.SetDynamicBind(true);
                mBindDispatch.OnBindUpdate += OnSubBindsChanged;
            }
        }

        private void OnSubBindsChanged(Context subContext)
        {
            // With no dependency contexts nothing is toggled, so the objects keep their previous
            // state.
            if (mContexts == null || mContexts.Count == 0 || this == null)
            {
                return;
            }

            foreach (Context c in mContexts)
            {
                int cur;
                // A dependency counts as missing only when cur is present and zero or less. A
                // context without cur is treated as satisfied.
                if (c.TryGetValue("cur", out cur) && cur <= 0)
                {
					UIUtils.SetUnityObjectArrayActive(m_ShowOnMissingDepends, true);
					UIUtils.SetUnityObjectArrayActive(m_ShowOnAllDependsOk, false);
                    return;
                }
            }
            UIUtils.SetUnityObjectArrayActive(m_ShowOnMissingDepends, false);
            UIUtils.SetUnityObjectArrayActive(m_ShowOnAllDependsOk, true);
        }
    }
}
