/*
 * Supplies a name prefix for ScriptIDComponents and nested roots beneath it, and can register its
 * own object under that name. With IncludeParents the name is prefixed by the nearest ScriptIDRoot
 * above, not counting this object. So parent "Menu" and name "Options" give "Menu.Options", or
 * just "Options" when the parent's name is empty. The name is cached in mGeneratedName and rebuilt
 * lazily by the RootName getter after being nulled. Each change raises OnNameChanged, which
 * dependants subscribe to through ForceRefresh, so a rename cascades down nested roots and
 * components.
 */
using System;
using UnityEngine;
using Lib.Core.Components;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Lib.Engine.Script {
    public sealed class ScriptIDRoot : TaldevexBehaviour, IReceivesDelayedDisposeEnqueue {
        [SerializeField]
        private bool ShouldAddToRegistry = true;
        [SerializeField]
        private string ScriptIDName = string.Empty;
        [SerializeField]
        private bool IncludeParents;

        public event Action OnNameChanged;

        public override bool IsDisposed { get { return base.IsDisposed || mIsDisposed; } }
        public bool IncludesParentsInPath {
            get { return IncludeParents;}
            // Without registration the cached name is only invalidated; with it, the object is
            // moved to its regenerated name. Listeners are told either way.
            set {
                if(IncludeParents == value || IsDisposed) return;
                IncludeParents = value;
                if(!ShouldAddToRegistry) {
                    mGeneratedName = null;
                }
                else {
                    RemoveObject();
                    GenerateName();
                    AddToRegistry();
                }
                if(OnNameChanged != null) OnNameChanged();
            }
        }
        public string RootName {
            get {
                if(mGeneratedName == null) GenerateName();
                return mGeneratedName;
            }
            // RemoveObject reads RootName, so it must run while the cache still holds the old
            // name. Nulling the cache afterwards lets AddToRegistry regenerate the new one.
            set {
                if(ScriptIDName == value || IsDisposed) return;
                RemoveObject();
                ScriptIDName = value;
                mGeneratedName = null;
                AddToRegistry();
                if(OnNameChanged != null) OnNameChanged();
            }
        }

        [SerializeField]
        private string DEBUG_FullName = string.Empty;

        private string mGeneratedName;
        private bool mRegistered;

        private ScriptIDRoot mParent;
        private bool mIsDisposed;

        /// <summary>
        /// When the root is not registering, nothing happens here; the name is built on the first
        /// read of RootName.
        /// </summary>
        private void Awake() {
            if(!ShouldAddToRegistry) return;
            GenerateName();
            AddToRegistry();
        }

        protected override void OnTaldevexDestroy() {
            mIsDisposed = true;
            ClearParent();
            RemoveObject();
            base.OnTaldevexDestroy();
        }

        [ContextMenu("Regenerate Name")]
        public void ForceRefresh() {
            RemoveObject();
            mGeneratedName = null;
            AddToRegistry();
            if(OnNameChanged != null) OnNameChanged();
        }

        private void ClearParent() {
            if(mParent != null) {
                mParent.OnNameChanged -= ForceRefresh;
                mParent = null;
            }
        }

        private void GenerateName() {
            if(IsDisposed) return;
            ClearParent();
            ScriptIDName = ScriptIDName.Trim();
            if(IncludeParents) {
                ScriptIDRoot root = null;
                for(Transform parent = this.transform.parent; parent != null && root == null; root = parent.gameObject.GetComponent<ScriptIDRoot>(), parent = parent.parent) { }
                if(root != null) {
                    mGeneratedName = root.RootName;
                    if(mGeneratedName.Length == 0) {
                        mGeneratedName = ScriptIDName;
                    }
                    else {
                        mGeneratedName = mGeneratedName + '.' + ScriptIDName;
                    }
                    mParent = root;
                    mParent.OnNameChanged += ForceRefresh;
                }
                else {
                    mGeneratedName = ScriptIDName;
                }
            }
            else {
                mGeneratedName = ScriptIDName;
            }

            DEBUG_FullName = mGeneratedName;
        }

        /// <summary>
        /// Reading RootName here may rebuild the name if the cache was just cleared.
        /// </summary>
        private void RemoveObject() {
            if(!ShouldAddToRegistry) return;
            string name = RootName;
            if(!mRegistered || string.IsNullOrEmpty(name)) return;
            mRegistered = false;
            Singleton<ScriptIDRegistry>.Inst.RemoveObject(name, gameObject);
        }

        private void AddToRegistry() {
            if(!ShouldAddToRegistry || IsDisposed) return;
            string name = RootName;
            if(string.IsNullOrEmpty(name)) return;
            if(mRegistered) RemoveObject();
            Singleton<ScriptIDRegistry>.Inst.AddToRegistry(name, gameObject);
            mRegistered = true;
        }

        public void OnDelayedDisposeEnqueue() {
            mIsDisposed = true;
            ClearParent();
            RemoveObject();
        }
    }
}
