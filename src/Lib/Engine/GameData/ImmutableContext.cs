/*
 * Context maps, one plain and one with defaults, that can be locked. Once locked, adding, removing
 * and updating keys are refused with a logged report, and the call returns without changing
 * anything. The lock flag is serialized ahead of the base data, so it round-trips with the
 * context. Bind-node replacement calls the base AddNodeValue directly, so it still works on a
 * locked context.
 */
using Lib.Core.Logging;
using Lib.Core.Data;

namespace Lib.Engine.GameData
{
    public class ImmutableContextMap : ContextMap, IImmutableContext
    {
        /// <summary>
        /// Returns whether or not this context has already been locked.
        /// </summary>
        public bool IsLocked { get { return mLocked; } }

        /// <summary>
        /// Nothing here sets this back to false except Serialize restoring a saved false.
        /// </summary>
        private bool mLocked = false;

        public ImmutableContextMap()
        {
        }

        public ImmutableContextMap(string n) : base(n)
        {
        }

        /// <summary>
        /// Prevents any future changes to this context from occurring (future changes are ignored).
        /// </summary>
        public void Lock()
        {
            // There is no matching unlock call.
            mLocked = true;
        }

        public override void Serialize(ISerializer serializer)
        {
            // The flag is written and read before the base data, so both directions must keep this
            // order.
            this.mLocked = serializer.SerializeBool(this.mLocked);
            base.Serialize(serializer);
        }

        protected override void AddNodeValue(string key, ContextNode node)
        {
            if (this.mLocked)
            {
                log.Remote("ERROR.ImmutableContextMap.AddNodeValue"
                    , "Attempting to create new context value '", key
                    , "' when context is locked");
                return;
            }
            base.AddNodeValue(key, node);
        }

        protected override void RemoveKey(string key)
        {
            if (this.mLocked)
            {
                log.Remote("ERROR.ImmutableContextMap.RemoveKey"
                    , "Attempting to remove context key '", key
                    , "' when context is locked");
                return;
            }
            base.RemoveKey(key);
        }

        protected override bool TryUpdate(string property, object value)
        {
            if (this.mLocked)
            {
                log.Error("Attempted to update locked context key '", property, "' with value: ", value);
                log.Remote("ERROR.ImmutableContextMap.TryUpdate"
                    , "Attempting to update context key '", property
                    , "' when context is locked");
                // Reports true even though the value was left unchanged.
                return true;
            }
            return base.TryUpdate(property, value);
        }

        /// <summary>
        /// Calling base.AddNodeValue rather than this class's override skips the lock check.
        /// </summary>
        protected override void ReplaceWithBindNode(string key, ContextNode newNode)
        {
            // Allow override for ValueBindings on ImmutableContext
            base.AddNodeValue(key, newNode);
        }
    }

    public class ImmutableContextMapWithDefault : ContextMapWithDefault, IImmutableContext
    {
        /// <summary>
        /// Returns whether or not this context has already been locked.
        /// </summary>
        public bool IsLocked { get { return mLocked; } }

        /// <summary>
        /// Bind behavior is undefined on an immutable context and is therefore disabled
        /// </summary>
        public override bool RebindOnAdd { get { return false; } }

        private bool mLocked = false;

        public ImmutableContextMapWithDefault()
        {
        }

        public ImmutableContextMapWithDefault(string n) : base(n)
        {
        }

        /// <summary>
        /// Prevents any future changes to this context from occurring (future changes are ignored).
        /// </summary>
        public void Lock()
        {
            mLocked = true;
        }

        public override void Serialize(ISerializer serializer)
        {
            this.mLocked = serializer.SerializeBool(this.mLocked);
            base.Serialize(serializer);
        }

        protected override void AddNodeValue(string key, ContextNode node)
        {
            if (this.mLocked)
            {
                log.Remote("ERROR.ImmutableContextMap.AddNodeValue"
                    , "Attempting to create new context value '", key
                    , "' when context is locked");
                return;
            }
            base.AddNodeValue(key, node);
        }

        protected override void RemoveKey(string key)
        {
            if (this.mLocked)
            {
                log.Remote("ERROR.ImmutableContextMap.RemoveKey"
                    , "Attempting to remove context key '", key
                    , "' when context is locked");
                return;
            }
            base.RemoveKey(key);
        }

        protected override bool TryUpdate(string property, object value)
        {
            if (this.mLocked)
            {
                // A locked update is logged locally as well as remotely, unlike locked adds and
                // removes.
                log.Error("Attempted to update locked context key '", property, "' with value: ", value);
                log.Remote("ERROR.ImmutableContextMap.TryUpdate"
                    , "Attempting to update context key '", property
                    , "' when context is locked");
                return true;
            }
            return base.TryUpdate(property, value);
        }

        protected override void ReplaceWithBindNode(string key, ContextNode newNode)
        {
            // Allow override for ValueBindings on ImmutableContext, but binds will be fixed.
            base.AddNodeValue(key, newNode);
        }
    }
}
