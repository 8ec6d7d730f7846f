/*
 * Registers its game object in ScriptIDRegistry under a full name built from its own ID and the
 * nearest ScriptIDRoot found from this object upward. For example, root "HUD" and ID "button" give
 * "HUD.button", and the name is just the trimmed ID when there is no root or the root's name is
 * empty. The component subscribes to that root's OnNameChanged so that a rename re-runs the
 * remove, rename and add cycle. It unhooks and unregisters once destroyed or queued for delayed
 * disposal.
 */
using UnityEngine;
using Lib.Core.Components;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Lib.Engine.Script {
    public sealed class ScriptIDComponent : TaldevexBehaviour, IReceivesDelayedDisposeEnqueue {
        [SerializeField]
        private string _ScriptID = string.Empty;

        public override bool IsDisposed { get { return base.IsDisposed || mIsDisposed; } }

        public string ScriptID {
            get { return _ScriptID; }
            set {
                // The old entry is removed while mFullName still holds the old name, before the
                // new ID is stored.
                if(_ScriptID == value || IsDisposed) return;
                RemoveObject();
                _ScriptID = value;
                GenerateName();
                AddToRegistry();
            }
        }
        public string FullName { get { return mFullName; } }

        [SerializeField]
        private string DEBUG_FullName = string.Empty;

        private string mFullName;
        private bool mRegistered;

        private ScriptIDRoot mParent;
        private bool mIsDisposed;

        private void ClearParent() {
            if(mParent != null) mParent.OnNameChanged -= ForceRefresh;
            mParent = null;
        }

        [ContextMenu("Regenerate Name")]
        public void ForceRefresh() {
            RemoveObject();
            GenerateName();
            AddToRegistry();
        }

        private void Awake() {
            GenerateName();
            AddToRegistry();
        }

        /// <summary>
        /// Repeats the cycle at Start so the full name reflects the roots and hierarchy as they
        /// stand then, not only at Awake.
        /// </summary>
        private void Start() {
			ForceRefresh();
		}

        protected override void OnTaldevexDestroy() {
            mIsDisposed = true;
            ClearParent();
            RemoveObject();
            base.OnTaldevexDestroy();
        }

        private void GenerateName() {
            if(IsDisposed) return;
            ClearParent();
            _ScriptID = _ScriptID.Trim();

            ScriptIDRoot root = null;
            // The search starts at this object itself, so a ScriptIDRoot on the same object counts
            // as the root.
            for(Transform parent = this.transform; parent != null && root == null; root = parent.gameObject.GetComponent<ScriptIDRoot>(), parent = parent.parent) { }
            if(root != null) {
                mParent = root;
                mParent.OnNameChanged += ForceRefresh;
            }
            if(root == null || root.RootName.Length == 0) mFullName = _ScriptID;
            else mFullName = root.RootName + '.' + _ScriptID;

            DEBUG_FullName = mFullName;
        }

        /// <summary>
        /// Guarded by mRegistered, so repeated calls, as from both disposal paths, unregister at
        /// most once.
        /// </summary>
        private void RemoveObject() {
            if(!mRegistered || string.IsNullOrEmpty(mFullName)) return;
            mRegistered = false;
            Singleton<ScriptIDRegistry>.Inst.RemoveObject(mFullName, gameObject);
        }

        private void AddToRegistry() {
            if(string.IsNullOrEmpty(mFullName) || IsDisposed) return;
            if(mRegistered) RemoveObject();
            Singleton<ScriptIDRegistry>.Inst.AddToRegistry(mFullName, gameObject);
            mRegistered = true;
        }

        public void OnDelayedDisposeEnqueue() {
            mIsDisposed = true;
            ClearParent();
            RemoveObject();
        }
    }
}
