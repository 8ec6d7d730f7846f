/*
 * Singleton lookup from script names to game objects, filled and emptied by ScriptIDComponent and
 * ScriptIDRoot. Entries hold WeakReferences, so a registered object can still be collected;
 * GetObject drops the dead entries it meets, and the search methods skip them. A name missing from
 * the table can still be resolved by GetObject when it is a slash path under the first UIRoot.
 * That path is walked child by child, with case-insensitive names and any "(Clone)" suffix
 * ignored.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Lib.Core.Logging;
using Lib.Core.Utils;
using UnityEngine;

namespace Lib.Engine.Script {
    public sealed class ScriptIDRegistry : Singleton<ScriptIDRegistry> {
        private static readonly Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(ScriptIDRegistry));

        private Dictionary<string, WeakReference> mRegistry = new Dictionary<string, WeakReference>();

        public override void Dispose() {
            base.Dispose();
            mRegistry = null;
        }

        /// <summary>
        /// Removes the entry only when the stored target is this same object. So when A and then B
        /// register "HUD.ok", A's later removal finds B and leaves B's entry in place. An unknown
        /// name logs a warning and returns.
        /// </summary>
        public void RemoveObject(string fullName, GameObject gameObject) {
            if(string.IsNullOrEmpty(fullName)) return;

            WeakReference go;
            if(!mRegistry.TryGetValue(fullName, out go)) {
                log.Warn("RemoveObject: Object with ScriptID: \"", fullName, "\" has not been registered with ScriptIDComponent.");
                return;
            }

            GameObject reference = null;
            if(go != null && go.IsAlive) {
                reference = go.Target as GameObject;
            }

            if(reference != gameObject) return;

            mRegistry.Remove(fullName);
        }

        /// <summary>
        /// The last registration wins: any existing entry under the name is replaced.
        /// </summary>
        public void AddToRegistry(string fullName, GameObject gameObject) {
            if(string.IsNullOrEmpty(fullName)) return;
            WeakReference go;
            if(mRegistry.TryGetValue(fullName, out go)) {
                mRegistry.Remove(fullName);
            }
            mRegistry.Add(fullName, new WeakReference(gameObject));
        }

        /// <summary>
        /// Depth-first search that tests each child and then its whole subtree before moving to the
        /// next sibling. Names match case-insensitively after a trailing "(Clone)" is stripped, so
        /// "Button(Clone)" matches "button"; a child with no name compares as empty.
        /// </summary>
        private Transform FindChildRecursive(Transform obj, string targetName) {
            if(targetName == null) return null;
            int count = obj.childCount;
            for(int i = 0; i < count; ++i) {
                Transform t = obj.GetChild(i);
                if(t != null) {
                    string n = ComponentExtentions.GetNonEditorName(t);
                    if(n != null) {
                        if(n.EndsWith("(Clone)")) n = n.Substring(0, Mathf.Max(n.Length - 7, 0));
                    }
                    else {
                        n = string.Empty;
                    }
                    if(targetName.Equals(n, StringComparison.OrdinalIgnoreCase)) return t;

                    Transform finalT = FindChildRecursive(t, targetName);
                    if(finalT != null) return finalT;
                }
            }
            return null;
        }

        /// <summary>
        /// The first segment, "UI Root", stands for UIRoot.list[0] and is skipped. Each later
        /// segment must match a direct child, except that a "..." segment makes the next one a
        /// recursive search at any depth, so "UI Root/.../Ok" finds the first Ok anywhere beneath.
        /// Backslashes count as separators. Any segment that finds nothing leaves root null, and
        /// the method then returns null.
        /// </summary>
        private GameObject FindByPath(string scriptObjectID) {
            if(scriptObjectID.Contains("\\") || scriptObjectID.Contains("/")) {
                scriptObjectID = scriptObjectID.Replace('\\', '/');
                if(scriptObjectID.StartsWith("UI Root/") && UIRoot.list.Count > 0) {
                    log.Warn("Finding scriptable object by path: ", scriptObjectID);
                    string[] targets = scriptObjectID.Split('/');
                    Transform root = UIRoot.list[0].transform;
                    int count = targets.Length;
                    bool flagFoundByChildRecurse = false;
                    for(int i = 1; i < count && root != null; ++i) {
                        string targetName = targets[i];
                        if(targetName == "...") {
                            flagFoundByChildRecurse = true;
                            continue;
                        }
                        if(flagFoundByChildRecurse) {
                            flagFoundByChildRecurse = false;
                            root = FindChildRecursive(root, targetName);
                        }
                        else {
                            Transform target = null;
                            int childCount = root.childCount;
                            for(int j = 0; j < childCount; ++j) {
                                Transform t = root.GetChild(j);
                                if(t != null) {
                                    string n = ComponentExtentions.GetNonEditorName(t);
                                    if(n != null) {
                                        if(n.EndsWith("(Clone)")) n = n.Substring(0, Mathf.Max(n.Length - 7, 0));
                                        if(n.Equals(targetName, StringComparison.OrdinalIgnoreCase)) {
                                            target = t;
                                            break;
                                        }
                                    }
                                }
                            }
                            root = target;
                        }
                    }
                    if(root != null) return root.gameObject;
                }
            }
            return null;
        }

        /// <summary>
        /// The key is trimmed before lookup. A dead entry is removed and yields null without trying
        /// the path fallback, while a missing key falls back to FindByPath.
        /// </summary>
        public GameObject GetObject(string scriptObjectID) {
            if(string.IsNullOrEmpty(scriptObjectID)) return null;
            WeakReference go;
            if(mRegistry.TryGetValue(scriptObjectID.Trim(), out go) && go != null) {
                if(!go.IsAlive || go.Target == null) {
                    mRegistry.Remove(scriptObjectID);
                    return null;
                }
                return go.Target as GameObject;
            }
            return FindByPath(scriptObjectID);
        }

        /// <summary>
        /// Appends matches to foundObjects, creating the list if it is null, and never adds an
        /// object twice, so several searches can share one list.
        /// </summary>
        public List<GameObject> FindByRegex(Regex exp, List<GameObject> foundObjects = null) {
            if(foundObjects == null) foundObjects = new List<GameObject>();
            foreach(var kv in mRegistry) {
                if(exp.IsMatch(kv.Key) && kv.Value.IsAlive) {
                    var go = kv.Value.Target as GameObject;
                    if(go != null && !foundObjects.Contains(go)) foundObjects.Add(go);
                }
            }
            return foundObjects;
        }

        /// <summary>
        /// Works like FindByRegex but matches any key that contains str, ignoring case.
        /// </summary>
        public List<GameObject> FindByPartialSearch(string str, List<GameObject> foundObjects = null) {
            if(foundObjects == null) foundObjects = new List<GameObject>();
            foreach(var kv in mRegistry) {
                if(kv.Key.IndexOf(str, StringComparison.OrdinalIgnoreCase) >= 0) {
                    var go = kv.Value.Target as GameObject;
                    if(go != null && !foundObjects.Contains(go)) foundObjects.Add(go);
                }
            }
            return foundObjects;
        }

        /// <summary>
        /// Logs the entry count and then one line per entry, showing the object's hierarchy or
        /// "null" for a dead reference.
        /// </summary>
        public void LogRegisteredObjects() {
            var builder = new StringBuilder();
            builder.Append("Registered script ID objects: ").Append(mRegistry.Count).AppendLine();
            foreach(var kv in mRegistry) {
                builder.Append('\t').Append(kv.Key).Append(" = ");

                GameObject obj = null;
                if(kv.Value != null && kv.Value.IsAlive) obj = kv.Value.Target as GameObject;

                if(obj == null) builder.Append("null");
                else builder.AppendHierarchy(obj);
                builder.AppendLine();
            }
            log.Info(builder);
        }
    }
}
