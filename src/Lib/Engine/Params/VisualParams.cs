/*
 * Serialized description of an entity's visual and the runtime lookups built from it. OnInit turns
 * the state and mesh-state lists into dictionaries, copies the hit mask's alpha into bytes and
 * prepares the effect groups, and the dictionary lookups depend on it having run. GetState maps a
 * label and skin to a Unity object name, and GetUpdateState picks a state from compiled
 * predicates. CreateInstance loads a state's display data through a MultiStageCallback whose final
 * stage builds the GfxDisplay and passes it to the caller.
 */
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.Entity;
using Lib.Engine.GameData;
using Lib.Engine.Graphics.Components;
using Lib.Engine.Graphics.Display;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Lib.Core.Utils;
using Lib.Engine.Graphics;
using Lib.Engine.Utils;

namespace Lib.Engine.Params
{
    public class VisualParams : EntityParams
    {
        /// <summary>
        /// Value is compiled by ProcessUpdateStates and, when it contains '[', also joined into the
        /// bind string.
        /// </summary>
        [Serializable] public struct NameStringCouple
        {
            public string Name;
            public string Value;
        }

        private static Logger log = Log.GetLoggerForClass(typeof(VisualParams));
        /// <summary>
        /// Name given to the MultiStageCallback of single-display states; container states pass
        /// ResourceName instead.
        /// </summary>
        private static string displayDebugName = "DisplayLoaded";

        /// <summary>
        /// Files Crunching
        /// </summary>
        [Header("DO NOT MODIFY THIS DATA MANUALLY")]
        [Space(13)]
        [Divider("grey", 3f, 1f, 4f)]
        public CrunchedDataParams CrunchedData;

        [Divider("grey", 3f, 1f, 4f)]
        [Space(13)]
        [ViewportName] public string Viewport;

        /// <summary>
        /// Flag for enabling/disabling dynamic batching on a module by module basis
        /// </summary>
        public bool DynamicBatching;

        public List<MeshParams> Meshes;
        public List<MeshStateParams> MeshStates;

        /// <summary>
        /// Maps a state label to its mesh; built by OnInit and null before then or when MeshStates
        /// is empty. A value is null when MeshName is empty or names no mesh, and the first entry
        /// for a label wins.
        /// </summary>
        [NonSerialized]
        public Dictionary<string, MeshParams> MeshStatesDict;

        /// <summary>
        /// Shares its name with the StateParams type, so the enum check in CreateInstance reaches
        /// the type through its full namespace.
        /// </summary>
        public List<StateParams> StateParams;

        [NonSerialized]
        public Dictionary<string, StateParams> StatesParamsDict;

        /// <summary>
        /// The key is the name of the state to transition to; the value is a predicate in string form.
        /// </summary>
        /// <seealso cref="Lib.Engine.GameData.ExpressionManager"/>
        public List<NameStringCouple> UpdateStates;

        public List<Dummy> Dummies;

        /// <summary>
        /// The order dictates the order that the groups are activated.
        /// </summary>
        public FxGroupsParams FxGroups;

        public Vector2 HotSpot;

        /// <summary>
        /// The visual's size; x and y offset its centre from the hot spot.
        /// </summary>
        public Rect Area;
        public Texture2D HitMaskTexture;
        /// <summary>
        /// Alpha of each hit-mask pixel, one byte each in GetPixels32 order, left to right and
        /// bottom row first, so pixel (x, y) sits at y * HitMaskWidth + x. Null until OnInit sees a
        /// texture.
        /// </summary>
        public byte[] HitMask { get { return mHitMask; } }
        public int HitMaskWidth { get { return mHitMaskWidth; } }
        public int HitMaskHeight { get { return mHitMaskHeight; } }

        /// <summary>
        /// Built by GetBindString on its first call with a non-null UpdateStates and not rebuilt
        /// afterwards.
        /// </summary>
        private string mBindString;
        private KeyValuePair<string, Func<IContext, bool>>[] mUpdateStates;

        private byte[] mHitMask = null;
        private int mHitMaskWidth;
        private int mHitMaskHeight;

        public MeshStateParams GetMeshStateParams(string state)
        {
            if (MeshStates != null)
                return MeshStates.Find(a => a.State == state);
            return null;
        }

        /// <summary>
        /// State label to mesh name, then mesh name to MeshParams. Returns null when Meshes is
        /// null, the state has no entry, or its MeshName is empty.
        /// </summary>
        public MeshParams GetMeshParamsForState(string state)
        {
            if (Meshes != null)
            {
                MeshStateParams msp = GetMeshStateParams(state);
                if (msp != null && !string.IsNullOrEmpty(msp.MeshName))
                    return Meshes.Find(a => a.Name == msp.MeshName);
            }

            return null;
        }

        public MeshParams GetMeshParamsForName(string meshName)
        {
            if (Meshes != null)
                return Meshes.Find(a => a.Name == meshName);

            return null;
        }

        public SkinParams GetMeshSkinParamsForState(string state, string skinName)
        {
            MeshParams msp = GetMeshParamsForState(state);
            if (msp != null)
                return msp.Skins.Find(a => a.SkinName == skinName);
            return null;
        }

        public SkinParams GetMeshSkinParamsForName(string meshName, string skinName)
        {
            MeshParams msp = GetMeshParamsForName(meshName);
            if (msp != null)
                return msp.Skins.Find(a => a.SkinName == skinName);
            return null;
        }

        public override void OnInit()
        {
            if (this.StateParams != null && this.StateParams.Count > 0)
            {
                StatesParamsDict = new Dictionary<string, StateParams>();
                foreach (var stateParams in this.StateParams)
                {
                    // A duplicate name is logged locally and remotely, then skipped, so the
                    // earlier entry stays.
                    if (StatesParamsDict.ContainsKey(stateParams.Name))
                    {
                        log.Info("Duplicate state key detected: ", stateParams.Name);
                        log.Remote("ERROR.VisualParams.OnAfterDeserialize", "Duplicate state key detected");
                    }
                    else
                    {
                        StatesParamsDict.Add(stateParams.Name, stateParams);
                    }
                }
            }

            if (MeshStates != null && MeshStates.Count > 0)
            {
                MeshStatesDict = new Dictionary<string, MeshParams>();
                for (int i = 0; i < MeshStates.Count; i++)
                {
                    // An empty MeshName stores null without searching. An unknown name is logged
                    // and also stored as null, which makes GetState return null for that label.
                    string meshName = MeshStates[i].MeshName;
                    MeshParams mesh = null;
                    if (!string.IsNullOrEmpty(meshName))
                    {
                        mesh = Meshes.Find(m => m.Name == meshName);
                        if (mesh == null)
                        {
                            log.Error("State [", MeshStates[i].State, "] links to MeshName [", meshName, "] which doesn't exist in ", ResourceName);
                        }
                    }

                    // A repeated State label is skipped silently, keeping its first mesh.
                    if (!MeshStatesDict.ContainsKey(MeshStates[i].State))
                        MeshStatesDict.Add(MeshStates[i].State, mesh);
                }
            }

            if (HitMaskTexture != null)
            {
                // Only the alpha channel is kept; a 64 by 32 texture gives 2048 bytes, each from 0
                // to 255.
                Color32[] color32 = HitMaskTexture.GetPixels32();
                mHitMask = new byte[color32.Length];
                for (int i = 0; i < color32.Length; i++)
                {
                    mHitMask[i] = color32[i].a;
                }

                mHitMaskWidth = HitMaskTexture.width;
                mHitMaskHeight = HitMaskTexture.height;
            }

            if (FxGroups != null)
            {
                FxGroups.Init (ResourceName);
            }
        }

        public StateParams GetStateParams(string key)
        {
            if (StatesParamsDict != null)
            {
                StateParams sp;
                if (StatesParamsDict.TryGetValue(key, out sp))
                    return sp;
            }

            return null;
        }

        /// <summary>
        /// Without mesh states, returns the label if it is a known state and "BLANK" otherwise.
        /// With mesh states, the label picks a mesh and the skin picks that mesh's UnityObjectName.
        /// For example, if skin "gold" is missing, an error is logged and the skin named "" is
        /// used. The result is null if that skin is also absent, the label is unknown, or the mesh
        /// is null or has no skins.
        /// </summary>
        public string GetState(string label, string skin)
        {
            if (MeshStatesDict == null)
            {
                StateParams sp = GetStateParams(label);
                if (sp == null)
                {
                    return "BLANK";
                }
                else
                {
                    return label;
                }
            }
            else
            {
                MeshParams mesh;
                if (MeshStatesDict.TryGetValue(label, out mesh))
                {
                    if (mesh != null && mesh.Skins.Count > 0)
                    {
                        SkinParams skinParam = mesh.Skins.Find(s=>s.SkinName == skin);

                        if (skinParam == null)
                        {
                            log.Error("Trying to access skin [", skin, "] for state [" + label + "] which doesn't exist, " + ResourceName);
                            skinParam = mesh.Skins.Find(s => s.SkinName == string.Empty);
                        }

                        if (skinParam != null)
                        {
                            return skinParam.UnityObjectName;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Joins, with no separator, every predicate that contains '['. For example, "[hp]&lt;5",
        /// "true" and "[lvl]&gt;2" give "[hp]&lt;5[lvl]&gt;2". A null list returns an empty string
        /// without caching, and once a string is cached, later list edits are not seen.
        /// </summary>
        public string GetBindString()
        {
            if (UpdateStates == null)
            {
                return string.Empty;
            }

            if (mBindString == null)
            {
                StringBuilder builder = StringUtil.EmptyStringBuilder;
                for (int i = 0, count = UpdateStates.Count; i < count; ++i)
                {
                    string scriptString = UpdateStates[i].Value;
                    if (scriptString.IndexOf('[') != -1)
                    {
                        builder.Append(UpdateStates[i].Value);
                    }
                }
                mBindString = builder.ToString();
            }
            return mBindString;
        }

        /// <summary>
        /// Returns the Name of the first compiled predicate, in list order, that holds for the
        /// context; if none holds, returns the visual's normal state.
        /// </summary>
        public string GetUpdateState(IContext context)
        {
            if (mUpdateStates == null)
            {
                ProcessUpdateStates();
            }

            foreach (var state in mUpdateStates)
            {
                if (state.Value(context)) return state.Key;
            }

            return Visual.STATE_NORMAL;
        }

        /// <summary>
        /// Pairs each Name with the predicate ExpressionManager.Lookup returns for its text,
        /// keeping list order. A null list gives an empty array.
        /// </summary>
        private void ProcessUpdateStates()
        {
            if (UpdateStates != null)
            {
                int count = UpdateStates.Count;
                mUpdateStates = new KeyValuePair<string, Func<IContext, bool>>[count];
                for (int i = 0; i < count; ++i)
                {
                    var item = UpdateStates[i];
                    mUpdateStates[i] = new KeyValuePair<string, Func<IContext, bool>>(item.Name, Singleton<ExpressionManager>.Inst.Lookup(item.Value));
                }
            }
            else
            {
                mUpdateStates = new KeyValuePair<string, Func<IContext, bool>>[0];
            }
        }

        /// <summary>
        /// Starts loading a state's display and reports the result through call; does nothing if
        /// the callback's target is already disposed. A missing state asserts, then falls back to
        /// the state named "normal".
        /// </summary>
        public void CreateInstance(string state, Call<GfxDisplay> call)
        {
            if (call.IsCallbackTargetDisposed())
            {
                return;
            }

            StateParams stateParams = GetStateParams(state);

            if (stateParams == null)
            {
                DebugUtils.Assert(stateParams != null, "Module ", ResourceName, " is missing state ", state);
                stateParams = GetStateParams("normal");
            }

            // On low-memory devices, container elements marked DisableOnLowEndDevice are dropped.
            bool disableForLowEndDevice = (Singleton<GfxQualitySettings>.Inst.MemoryLevel == GfxQualitySettings.Level.Low);

            if (stateParams.Type == global::Lib.Engine.Params.StateParams.StateType.Container)
            {
                // ContainerLoaded receives stateParams and call as the final stage; the using
                // block disposes mcall once every element is registered.
                using (MultiStageCallback mcall = MultiStageCallback.Create(ResourceName, ContainerLoaded, stateParams, call))
                {
                    List<KeyValuePair<MultiStageCallback, ContainerElementParams>> pendingElements =
                        new List<KeyValuePair<MultiStageCallback, ContainerElementParams>>();

                    DebugUtils.Assert(stateParams.Container.Elements != null, "Module ", ResourceName, " has null stateParams.Container.Elements for state ", state);
                    for (int i = 0; i < stateParams.Container.Elements.Count; ++i)
                    {
                        ContainerElementParams element = stateParams.Container.Elements[i];
                        DebugUtils.Assert(element != null, "Module ", ResourceName, " has null element in the container of state ", state, ", index ", i);

                        if (element.DisableOnLowEndDevice && disableForLowEndDevice)
                        {
                            // Removes the element from the shared container list itself, so later
                            // instances never see it; i-- keeps the loop on the element that
                            // slides into this index.
                            stateParams.Container.Elements.RemoveAt(i--);
                        }
                        else
                        {
                            DebugUtils.Assert(element.DisplayParams != null, "Module ", ResourceName, " has null element in the container of state ", state, ", index ", i, " element.DisplayParams");

                            var elementCall = mcall.CreateChildCall(element.DisplayParams.Url);
                            pendingElements.Add(new KeyValuePair<MultiStageCallback, ContainerElementParams>(elementCall, element));
                        }
                    }

                    // Load callbacks are attached only after the first pass has created a child
                    // call for every kept element.
                    foreach (var kvp in pendingElements)
                    {
                        ContainerElementParams element = kvp.Value;
                        MultiStageCallback elementCall = kvp.Key;

                        element.DisplayParams.AddOnLoaded(Call<AtlasParams>.Make<MultiStageCallback>(OnDisplayDataLoaded, elementCall));

                        element.DisplayParams.Init();
                    }
                }
            }
            else
            {
                // A single-display state follows the same scheme with one child call and
                // DisplayLoaded as the final stage.
                using (MultiStageCallback mcall = MultiStageCallback.Create(displayDebugName, DisplayLoaded, stateParams, call))
                {
                    DebugUtils.Assert(stateParams.Display != null, "Module ", ResourceName, " has null stateParams.Display for state ", state);
                    var elementCall = mcall.CreateChildCall(stateParams.Display.Url);

                    stateParams.Display.AddOnLoaded(Call<AtlasParams>.Make<MultiStageCallback>(OnDisplayDataLoaded, elementCall));

                    stateParams.Display.Init();
                }
            }
        }

        /// <summary>
        /// Final stage for container states: builds the container's display, runs InitDisplay and
        /// passes it on, unless the caller's target was disposed while loading.
        /// </summary>
        private void ContainerLoaded(StateParams stateParams, Call<GfxDisplay> call)
        {
            if (call.IsCallbackTargetDisposed())
            {
                return;
            }

            GfxDisplay display = stateParams.Container.CreateDisplay(null, false);
            display.InitDisplay();
            call.Process(display);
        }

        private void DisplayLoaded(StateParams stateParams, Call<GfxDisplay> call)
        {
            if (call.IsCallbackTargetDisposed())
            {
                return;
            }

            GfxDisplay display = stateParams.Display.CreateDisplay(null, false);
            display.InitDisplay();
            call.Process(display);
        }

        /// <summary>
        /// The loaded atlas data is not read; the only work is disposing this element's child call,
        /// which SafeDispose takes by ref.
        /// </summary>
        private void OnDisplayDataLoaded(AtlasParams atlasParams, MultiStageCallback callback)
        {
            Disposable.SafeDispose(ref callback);
        }
    }
}
