/*
 * Builds a HUD element from a prefab and animates its child bones with a keyframer driven by the
 * current view's HUD interpolators. Create loads and instantiates the prefab, takes its single
 * skinned mesh and maps every other direct child by name as an animation target. Each Update
 * resets a 32-texel color strip to white, lets the keyframer call ApplyKeyframerResult for each
 * target, then uploads the strip and binds it to the skin's shared material as _ColorTex, giving
 * each bone index its color.
 */
using System.Collections.Generic;
using Lib.Engine.Graphics;
using UnityEngine;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Engine.Graphics.Keyframer;

namespace Game.Visual
{
    public class HudMesh : Disposable, IKeyframeTarget
    {
        public HudMesh()
        {
        }

        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(HudMesh));

        static Vector3 sTempVec3 = new Vector3(0.0f, 0.0f, 0.0f);
        /// <summary>
        /// Half-turn about Y applied after every keyframed rotation.
        /// </summary>
        static Quaternion sRotFixup = Quaternion.Euler(0, 180, 0);

        public GameObject Root;
        public string Name;

        protected GfxKeyframer mKeyframer;

        public override void Dispose()
        {
            mSkin = null;
            // Destroys the instantiated prefab and releases the color texture and keyframer; the
            // skin is only dereferenced, since it sits on a child of the destroyed root.
            SafeDisposeGameObject(ref Root);
            SafeDispose(ref mColorsTexture);
            SafeDispose(ref mKeyframer);
            base.Dispose();
        }

        /// <summary>
        /// A null parameter returns an empty HudMesh with no root, targets or color texture; a
        /// failed prefab load logs an error and still gets the texture.
        /// </summary>
        public static HudMesh Create( CommonViewParams.SingleHudParams hudMeshParam )
        {
            HudMesh comp = new HudMesh();

            if (hudMeshParam != null)
            {
                // The prefab path is the mesh name with "_prefab.prefab" appended, so "Bar"
                // becomes "Bar_prefab.prefab".
                string meshPath = hudMeshParam.Mesh + "_prefab.prefab";
                var meshTemplate = Singleton<DataManager>.Inst.LoadFromResourcesImmediately(meshPath) as UnityEngine.Object;

                if (meshTemplate != null)
                {
                    comp.Root = GameObject.Instantiate(meshTemplate) as GameObject;
                    comp.Root.name = hudMeshParam.Name;
                    comp.Name = hudMeshParam.Name;

                    comp.Root.transform.localScale = new Vector3(hudMeshParam.Scale, hudMeshParam.Scale, hudMeshParam.Scale);

                    comp.mKeyframer = new GfxKeyframer (hudMeshParam.AnimationActive, Singleton<global::Game.Entity.RootView>.Inst.CurrentView.HudKeyframeInterpolators);

                    comp.Targets = new Dictionary<string, Transform>();
                    // Only direct children are scanned; nested transforms cannot become targets.
                    for (int i = 0; i < comp.Root.transform.childCount; ++i)
                    {
                        var child = comp.Root.transform.GetChild(i);
                        var skin = child.GetComponent("SkinnedMeshRenderer") as SkinnedMeshRenderer;
                        if (skin != null)
                        {
                            DebugUtils.Assert(comp.mSkin == null, "HudMesh ", hudMeshParam.Name, " contains more than one skin");
                            comp.mSkin = skin;
                            // Limits skinning to one bone influence per vertex.
                            comp.mSkin.quality = SkinQuality.Bone1;
                        }
                        else
                        {
                            // Dictionary.Add throws on a duplicate key, so child names must be
                            // unique.
                            comp.Targets.Add(child.name, child);
                        }
                    }

                    // Checked against 30 bones, fewer than the 32 color slots in the strip.
                    DebugUtils.Assert(comp.Targets.Values.Count <= 30, "HudMesh ", hudMeshParam.Name, " uses more than max number of bones: ", comp.Targets.Values.Count, ", max: ", 30);
                }
                else
                {
                    log.Error("Failed to load ", meshPath, ", got: ", meshTemplate);
                }

                comp.mColorsTexture = new GfxDynamicTexture(1, 32, false);
            }

            return comp;
        }

        /// <summary>
        /// Returns null for unknown names instead of throwing.
        /// </summary>
        public Transform GetBoneByName(string name)
        {
            if (Targets.ContainsKey(name))
            {
                return Targets[name];
            }
            else
            {
                return null;
            }
        }

        public void Update(float dt)
        {
            float ratio = (float)Singleton<Gfx>.Inst.RenderWidth / (float)Singleton<Gfx>.Inst.RenderHeight;
            // Scales edge-docked x positions with the aspect ratio: a 1920 by 1080 render gives a
            // ratio of 1.778 and a multiplier of about 1.333, while a ratio of 1.333333 leaves
            // positions unchanged.
            mEdgeDockMultiplier = ratio / 1.333333f;

            // Resets every slot to white before the keyframer runs, so only colors set this frame
            // survive.
            for (int i = 0; i < 32; i++)
            {
                mColorsTexture.Data[i] = Color.white;
            }

            if (mKeyframer != null && Root != null)
            {
                // Calls back into ApplyKeyframerResult for each animated target.
                mKeyframer.Update(this);
            }

            mColorsTexture.UploadData();
            // Point filtering keeps neighbouring bone colors from blending when sampled.
            mColorsTexture.CurrentTexture.filterMode = UnityEngine.FilterMode.Point;

            if (mSkin != null && mSkin.sharedMaterial != null)
            {
                mSkin.sharedMaterial.SetTexture("_ColorTex", mColorsTexture.CurrentTexture);
            }
        }

        private float mEdgeDockMultiplier = 1.0f;

        /// <summary>
        /// Only channels marked dirty are written, so untouched position, scale, rotation or color
        /// keep their values; an unknown target name is logged as a warning.
        /// </summary>
        public void ApplyKeyframerResult( GfxKeyframeTarget target, GfxKeyframer.Result result )
        {
            Transform bone;
            if (Targets.TryGetValue(target.TargetName, out bone))
            {
                if (result.PosDirty)
                {
                    if( target.EdgeDock )
                    {
                        // Only x of edge-docked targets is stretched, by the aspect multiplier
                        // computed in Update.
                        result.Pos.x *= mEdgeDockMultiplier;
                    }

                    bone.localPosition = result.Pos;
                }

                if (result.ScaleDirty)
                {
                    sTempVec3.Set(result.Scale, result.Scale, result.Scale);
                    bone.localScale = sTempVec3;
                }

                if (result.RotDirty)
                {
                    // The keyframe angle turns the bone about Z and is then combined with the
                    // fixed half-turn about Y.
                    bone.localRotation = Quaternion.AngleAxis(result.Rot, Vector3.forward) * sRotFixup;
                }

                if (result.ColorDirty)
                {
                    DebugUtils.Assert(target.BoneIndex >= 0 && target.BoneIndex < 32, "Invalid BoneIndex");
                    // The color lands in the texel at the bone's index and is uploaded at the end
                    // of Update.
                    mColorsTexture.Data[target.BoneIndex] = result.Color;
                }
            }
            else
            {
                log.Warn("Hud animation: unknown target: " + target.TargetName);
            }
        }


        private Dictionary<string, Transform> Targets;
        private GfxDynamicTexture mColorsTexture;
        private SkinnedMeshRenderer mSkin;
    }
}
