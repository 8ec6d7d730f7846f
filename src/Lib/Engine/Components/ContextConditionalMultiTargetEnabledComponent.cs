/*
 * Switches a set of Unity objects on or off from context conditions. Each condition lists target
 * objects. The chosen list is enabled, and every other object named in any condition or in the
 * default is disabled. UniqueObjects builds that full set lazily, from the conditions and then the
 * default, without duplicates. A null or empty result disables the whole set.
 */
using System.Collections.Generic;
using System.Linq;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;
using Object = UnityEngine.Object;


namespace Lib.Engine.Components
{
    [AddComponentMenu("Context/Context Conditional Multi-Target Enabled")]
    public class ContextConditionalMultiTargetEnabledComponent : ContextConditionalComponent
    {
        [SerializeField]
        private ContextConditionTargets[] Conditions = null;

        [SerializeField]
        private Object[] Default = null;

        /// <summary>
        /// This is the union of all condition targets and default objects. It is built on first
        /// read and kept afterwards.
        /// </summary>
        private List<Object> mUniqueObjects;

        private List<Object> UniqueObjects
        {
            get
            {
                if (mUniqueObjects == null)
                {
                    mUniqueObjects = new List<Object>();

                    foreach (ContextConditionTargets condition in Conditions)
                    {
                        foreach (Object o in condition.Targets)
                        {
                            // An object shared by several conditions, or by a condition and the
                            // default, appears only once.
                            if (!mUniqueObjects.Contains(o))
                            {
                                mUniqueObjects.Add(o);
                            }
                        }
                    }

                    foreach (Object o in Default)
                    {
                        if (!mUniqueObjects.Contains(o))
                        {
                            mUniqueObjects.Add(o);
                        }
                    }
                }

                return mUniqueObjects;
            }
        }

        protected override ContextCondition[] AllConditions
        {
            get { return Conditions; }
        }

        protected override void Awake()
        {
            base.Awake();
        }

        protected override object GetDefaultResult()
        {
            return Default;
        }

        protected override void SetResult(Context context, object value)
        {
            DebugUtils.Assert(value is Object[], "Expected UnityEngine.Object[] type got: ",
                value == null ? "null" : value.GetType().FullName);

            Object[] newObjects = (Object[]) value;
            // Example: conditions list {A,B} and {B,C}, and the result is {B,C}. B and C are
            // enabled first. Then A, the only object in the set that is not in the result, is
            // disabled.
            if (newObjects != null && newObjects.Length > 0)
            {
                foreach (Object newObj in newObjects)
                {
                    EnableUnityEngineObject(newObj, true);
                }

                foreach (Object obj in UniqueObjects)
                {
                    if (!newObjects.Contains(obj))
                    {
                        EnableUnityEngineObject(obj, false);
                    }
                }
            }
            else
            {
                // With a null or empty result nothing is enabled, and every object in the set is
                // disabled.
                foreach (Object obj in UniqueObjects)
                {
                    EnableUnityEngineObject(obj, false);
                }
            }
        }

        protected override void CopyFrom(ContextCondition[] otherConditions)
        {
            Conditions = CloneConditions<ContextConditionTargets>(otherConditions);
        }
    }
}
