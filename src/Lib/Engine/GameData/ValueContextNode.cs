/*
 * Typed context nodes that hold a value with no listeners. Binding does not change such a node.
 * Add returns a new Bound node that carries the current value and the bind, and that returned node
 * is the one holding the bind. The typed subclasses supply conversions for TryGetValue and
 * serialize their value.
 */
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Core.Data;
using Lib.Core.Logging;

namespace Lib.Engine.GameData
{
    public abstract class ValueContextNode<T> : ContextNode {
        public ValueContextNode() { }
        public ValueContextNode(string k, T v) : base(k) {
            // Goes through the virtual Value setter, so a derived override runs here. For the
            // Bound nodes, that means a change check and an UpdateBind over the still-empty
            // listener list.
            Value = v;
        }
        
        public override object Value {
            get {
                return mValue;
            }
            set {
                // The cast throws if value is not a T.
                mValue = (T)value;
            }
        }

        public override object GetRawValue(string key) {
            return mValue;
        }
        
        /// <summary>
        /// A no-op, because these nodes hold no binds.
        /// </summary>
        public override void TriggerRebind() {}

        protected T mValue;
    }

    //----------------------------------------------------------
    public class ValueIntContextNode : ValueContextNode<int> {
        public ValueIntContextNode() {}
        public ValueIntContextNode(string k, int v) : base(k, v) {}
    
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
        public override ContextNode Add(string k, IBindable b) {
            // This node is left unchanged. The bound copy starts from the current value.
            BoundIntContextNode newVc = new BoundIntContextNode(k, mValue);
            newVc.Add(k, b);
            return newVc;
        }
        public override void Serialize(ISerializer serializer) {
            // The value is processed before the base data.
            mValue = serializer.SerializeInt(mValue);
            base.Serialize(serializer);
        }
    }

    //----------------------------------------------------------
    public class ValueFloatContextNode : ValueContextNode<float> {
        public ValueFloatContextNode() {}
        public ValueFloatContextNode(string k, float v) : base(k, v) {}

        public override bool TryGetValue(string key, out float value) {
            value = mValue;
            return true;
        }
        public override bool TryGetValue(string key, out int value) {
            // Truncates toward zero: 7.9 becomes 7.
            value = (int)mValue;
            return true;
        }
        public override bool TryGetValue(string key, out string value) {
            value = mValue.ToString();
            return true;
        }
        public override ContextNode Add(string k, IBindable b) {
            BoundFloatContextNode newVc = new BoundFloatContextNode(k, mValue);
            newVc.Add(k, b);
            return newVc;
        }
        public override void Serialize(ISerializer serializer) {
            mValue = serializer.SerializeFloat(mValue);
        }
    }

    //----------------------------------------------------------
    public class ValueStringContextNode : ValueContextNode<string> {
        public ValueStringContextNode() {}
        public ValueStringContextNode(string k, string v) : base(k, v) {}
        
        public override bool TryGetValue(string key, out float value) {
            // Parses with the invariant culture: "2.25" gives 2.25.
            return float.TryParse(mValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
        }
        public override bool TryGetValue(string key, out int value) {
            float temp;
            // Parses as a float, then truncates: "2.5" gives 2.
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
        public override ContextNode Add(string k, IBindable b) {
            BoundStringContextNode newVc = new BoundStringContextNode(k, mValue);
            newVc.Add(k, b);
            return newVc;
        }
        public override void Serialize(ISerializer serializer) {
            mValue = serializer.SerializeString(mValue);
        }
    }

    //----------------------------------------------------------
    public class ValueAnyContextNode : ValueContextNode<object> {
        public ValueAnyContextNode(string k, object v) : base(k, v) {}
        
        public override ContextNode Add(string k, IBindable b) {
            BoundAnyContextNode newVc = new BoundAnyContextNode(k, mValue);
            newVc.Add(k, b);
            return newVc;
        }
        
        public override void Serialize(ISerializer serializer) {
            // Asserts, because an arbitrary object has no serializer call.
            DebugUtils.Assert(false, "Serializing ValueAnyContextNode undefined!");
        }
    }
}
