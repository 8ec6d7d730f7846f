/*
 * Typed context nodes that keep a list of IBindable listeners and call UpdateBind on every
 * listener when the value changes to an unequal one. Add and RemoveBind keep the static
 * ContextNode.ActiveBinds count in step with the list. While a notification pass is running,
 * adding or removing a listener first copies the list, so the list being iterated is never changed
 * under the loop. The int, float and string subclasses compare with their own type's equality and
 * convert the value for TryGetValue. The object subclass uses Object.Equals.
 */
using System;
using System.Collections.Generic;
using Lib.Core.Utils;
using Lib.Core.Data;
using Lib.Core.Logging;

namespace Lib.Engine.GameData
{
    public class BoundContextNode<T> : ValueContextNode<T>, IBind {
        public BoundContextNode(string k, T v) : base(k, v) {}
        
        public override object Value {
            get {
                return mValue;
            }
            set {
                // Object.Equals handles nulls and boxed values. Assigning an equal value sends no
                // notification. The cast throws if value is not a T.
                if(!Object.Equals(value, mValue)) {
                    mValue = (T) value;
                    UpdateBind();
                }
            }
        }
        /// <summary>
        /// The key is ignored, because the node holds a single value.
        /// </summary>
        public override object GetRawValue(string key) {
            return mValue;
        }
        public override ContextNode Add(string k, IBindable b) {
            
            // A duplicate bind is ignored, so ActiveBinds grows only for new listeners.
            if(!mBindings.Contains(b)) {
                ContextNode.ActiveBinds++;
                // UpdateBind is iterating the old list, so the new bind goes into a fresh copy and
                // is not notified in the current pass. Clearing the flag lets later changes in the
                // same pass edit that copy directly.
                if(mUpdatingBind) {
                    mBindings = new List<IBindable>(mBindings);
                    mUpdatingBind = false;
                }
                mBindings.Add(b);
            }
           
            return this;
        }
        public void RemoveBind(IBindable b) {
            if(mBindings.Contains(b)) {
                ContextNode.ActiveBinds--;
                // Same copy-on-write as in Add, so the pass in progress still visits the removed
                // bind.
                if(mUpdatingBind) {
                    ContextNode.log.Warn("Removing binds while updating");
                    mBindings = new List<IBindable>(mBindings);
                    mBindings.Remove(b);
                    mUpdatingBind = false;
                } else {
                    mBindings.Remove(b);
                }   
            }
        }
        protected void UpdateBind() {
            // Holding the list in a local keeps this pass on the original list even if Add or
            // RemoveBind swaps mBindings.
            var bind_list = mBindings;
            mUpdatingBind = true;;
            try {
                bind_list.ForEach((x) => {
                    x.UpdateBind();
                });
            } finally {
                mUpdatingBind = false;
            }
            
        }
        public override void TriggerRebind() {
            // Every bind is dropped and subtracted from ActiveBinds before RecreateBinds runs. A
            // bind that registers again therefore lands in the new empty list and is counted once.
            var bind_list = mBindings;
            mBindings = new List<IBindable>();
            foreach(var b in bind_list) {
                ContextNode.ActiveBinds--;
                b.RecreateBinds();
            }
        }
        
        public override void Serialize(ISerializer serializer) {
            DebugUtils.Assert(false, "Serializing BoundContextNode not supported!");
        }
        
        /// <summary>
        /// True only from the start of UpdateBind until the first copy made by Add or RemoveBind.
        /// </summary>
        bool mUpdatingBind;
        List<IBindable> mBindings = new List<IBindable>();
    }

    //----------------------------------------------------------
    public class BoundIntContextNode : BoundContextNode<int> {
        public BoundIntContextNode(string k, int v) : base(k,v) { }

        public override bool TryGetValue(string key, out float value) {
            value = mValue;
            return true;
        }
        public override bool TryGetValue(string key, out int value) {
            value = mValue;
            return true;
        }
        public override bool TryGetValue(string key, out string value) {
            value = mValue.ToString();
            return true;
        }
        
        public override object Value {
            get {
                return mValue;
            }
            set {
                // Unboxing requires an exact int, so a boxed float or long throws here.
                int temp = (int)value;
                if(temp != mValue) {
                    mValue = temp;
                    UpdateBind();
                }
            }
        }
    }

    //----------------------------------------------------------
    public class BoundFloatContextNode : BoundContextNode<float> {
        public BoundFloatContextNode(string k, float v) : base(k,v) { }

        public override bool TryGetValue(string key, out float value) {
            value = mValue;
            return true;
        }
        public override bool TryGetValue(string key, out int value) {
            // Truncates toward zero: 2.9 becomes 2, and -2.9 becomes -2.
            value = (int)mValue;
            return true;
        }
        public override bool TryGetValue(string key, out string value) {
            // float.ToString formats with the current culture, so the decimal separator can differ
            // between machines.
            value = mValue.ToString();
            return true;
        }
        
        public override object Value {
            get {
                return mValue;
            }
            set {
                float temp = (float)value;
                if(temp != mValue) {
                    mValue = temp;
                    UpdateBind();
                }
            }
        }
        
    }

    //----------------------------------------------------------
    public class BoundStringContextNode : BoundContextNode<string> {
        public BoundStringContextNode(string k, string v) : base(k, v) { }
        
        public override bool TryGetValue(string key, out float value) {
            // Parses with the invariant culture: "1.5" gives 1.5, and "1,5" fails.
            return float.TryParse(mValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
        }
        public override bool TryGetValue(string key, out int value) {
            float temp;
            // Goes through float so that decimals and exponents are accepted: "3.7" gives 3, and
            // "1e3" gives 1000. Failure reports false and 0.
            if (float.TryParse(mValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out temp))
            {
                value = (int)temp;
                return true;
            }
            value = 0;
            return false;
        }
        public override bool TryGetValue(string key, out string value) {
            value = mValue;
            return true;
        }
        
        public override object Value {
            get {
                return mValue;
            }
            set {
                string temp = (string)value;
                // String != compares contents, so setting the same text, or null over null, sends
                // no notification.
                if(temp != mValue) {
                    mValue = temp;
                    UpdateBind();
                }
            }
        }
    }

    //----------------------------------------------------------
    public class BoundAnyContextNode : BoundContextNode<object> {
        /// <summary>
        /// Has no typed conversions and uses the base Object.Equals change check.
        /// </summary>
        public BoundAnyContextNode(string k, object v) : base(k, v) {}
    }
}
