/*
 * Feeds a context-bound value into script naming. When the binding updates, ContextStr is
 * processed against the context, and the result becomes either the ScriptIDRoot's RootName (when
 * IsRoot is set) or the ScriptIDComponent's ScriptID. Each component is created on first use if
 * missing.
 */
using Lib.Engine.Components;
using UnityEngine;

namespace Lib.Engine.Script {
    public sealed class ScriptIDFromContextComponent : ContextBindComponent {
        [SerializeField]
        private string ContextStr = string.Empty;
        [SerializeField]
        private bool IsRoot;
        [SerializeField]
        private bool IncludeParents;

        public override string GetBindString() { return ContextStr; }

        private ScriptIDComponent mCachedScriptId;
        private ScriptIDRoot mCachedRootScriptId;

        private ScriptIDComponent ScriptIDCmp {
            get {
                if(mCachedScriptId == null) {
                    mCachedScriptId = gameObject.GetOrCreateComponent<ScriptIDComponent>();
                }
                return mCachedScriptId;
            }
        }
        /// <summary>
        /// IncludeParents is copied onto the root only when the root is first fetched or created.
        /// </summary>
        private ScriptIDRoot ScriptIDRoot {
            get {
                if(mCachedRootScriptId == null) {
                    mCachedRootScriptId = gameObject.GetOrCreateComponent<ScriptIDRoot>();
                    mCachedRootScriptId.IncludesParentsInPath = IncludeParents;
                }
                return mCachedRootScriptId;
            }
        }

        protected override void UpdateValue(GameData.Context context) {
            if(IsRoot) {
                ScriptIDRoot.RootName = context.Process(ContextStr);
            }
            else {
                ScriptIDCmp.ScriptID = context.Process(ContextStr);
            }
        }
    }
}
