/*
 * Builds a grid of test visuals from parameter data under its own entity layer, then spins each
 * one and cycles its mesh animation triggers on every update. Parameters come either from a
 * realtime source loaded by prefab name and set to reload often, or from an object passed in, and
 * CurrentParams picks between them. Reload clears the current instances and queues one entity load
 * per test with a callback, and OnInstanceLoaded attaches each visual to the layer when it
 * arrives. OnUpdate rebuilds when the parameters' UpdateIndex changes and clears everything while
 * they are disabled, and Dispose releases the instances, the parameter source and the layer.
 */
using System;
using System.Linq;
using Lib.Core.Data;
using Lib.Engine.Graphics;
using Lib.Engine.Entity;
using Lib.Core.Process;
using Lib.Engine.Graphics.Display3D;
using Lib.Engine.Params;
using UnityEngine;
using System.Collections.Generic;
using Lib.Core.Utils;
using Lib.Core.Logging;

namespace Game.Test
{
    public class VisualTest : Lib.Core.Process.Disposable
    {
        /// <summary>
        /// One per configured test entry; Instance stays null until its load reports back, and it
        /// is never filled for entries without a visual name.
        /// </summary>
        public class TestInstance
        {
            public global::Game.Params.VisualTestParams.Test Params;
            public Lib.Engine.Entity.Visual Instance;
            /// <summary>
            /// Accumulates RotationSpeed once per update, so the spin rate follows the frame rate
            /// rather than scaled time.
            /// </summary>
            public float Angle;
            /// <summary>
            /// Starting at 0 and -1 makes the first update that sees triggers fire at once and pick
            /// trigger index 0.
            /// </summary>
            public float TimeToAnimationTrigger = 0;
            public int CurrentAnimationTrigger = -1;
        }

        private RealtimeParameters<global::Game.Params.VisualTestParams> mVisualTestParams;
        private global::Game.Params.VisualTestParams mVisualTestParamsManual;
        private Layer mRootEntity;
        /// <summary>
        /// Compared with the parameters' UpdateIndex in OnUpdate; any change triggers a full
        /// rebuild.
        /// </summary>
        private int mLastUpdateIndex;
        private List<TestInstance> mTestInstances = new List<TestInstance>();
        private static readonly Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(VisualTest));

        public VisualTest(string prefabName, GfxRenderAction ra)
        {
            mVisualTestParams = new RealtimeParameters<global::Game.Params.VisualTestParams>(prefabName);
            mVisualTestParams.Data.Reload = ParamsBase.ReloadStyle.Often;
            // Seeding the index here keeps the first OnUpdate from rebuilding the grid that Reload
            // is about to build.
            mLastUpdateIndex = mVisualTestParams.Data.UpdateIndex;
            Init(ra);
            Reload();
        }

        public VisualTest(global::Game.Params.VisualTestParams vtp, GfxRenderAction ra)
        {
            // With this constructor mLastUpdateIndex stays 0, so the first OnUpdate rebuilds again
            // unless the supplied UpdateIndex is 0.
            mVisualTestParamsManual = vtp;
            Init(ra);
            Reload();
        }

        /// <summary>
        /// The manually supplied object, when present, wins over the realtime source.
        /// </summary>
        private global::Game.Params.VisualTestParams CurrentParams
        {
            get
            {
                if (mVisualTestParamsManual != null)
                    return mVisualTestParamsManual;
                return mVisualTestParams.Data;
            }
        }

        private void Init(GfxRenderAction ra)
        {
            // All test visuals hang under this layer, so they share its render action and can be
            // removed together.
            mRootEntity = new Layer("TestEntityLayer");
            mRootEntity.Init();
            mRootEntity.RenderAction = ra;
            Singleton<EntityManager>.Inst.EntityRoot.AddChild(mRootEntity);
        }

        public override void Dispose()
        {
            // Instances are disposed before the layer they are attached to, and the layer is
            // unlinked from the entity root before its own disposal.
            Clean();
            SafeDispose(ref mVisualTestParams);
            if (mRootEntity != null)
                mRootEntity.Unlink();
            SafeDispose(ref mRootEntity);
            base.Dispose();
        }

        private void Clean()
        {
            // Only visuals whose loads have finished hold an Instance; entries still pending are
            // simply dropped with the list.
            for (int i = 0; i < mTestInstances.Count; ++i)
            {
                TestInstance t = mTestInstances[i];
                if(t.Instance != null)
                    SafeDispose(ref t.Instance);
            }
            mTestInstances.Clear();
        }

        protected void OnInstanceLoaded(Lib.Engine.Entity.Entity entity, string skin, string url, Vector3 pos, TestInstance instance)
        {
            // The load callback can arrive after Dispose, when the layer is already gone.
            if (IsDisposed)
                return;

            // Non-visual entities are still initialised but are neither stored nor attached to the
            // layer.
            if (entity is Lib.Engine.Entity.Visual)
            {
                Lib.Engine.Entity.Visual v = entity as Lib.Engine.Entity.Visual;
                instance.Instance = v;
                v.Skin = skin;
                mRootEntity.AddChild(v);
                v.Pos3 = pos;
                v.Scale3 = new Vector3(CurrentParams.Scale, CurrentParams.Scale, CurrentParams.Scale);
            }

            entity.Init();
        }        

        private int GetNumberOfEnabledTests()
        {
            int numTests = 0;
            // Top-level Tests count whenever the parameters are enabled; a set adds its tests only
            // when that set is enabled, and the total is 0 when the parameters are disabled.
            if (CurrentParams.Enabled)
            {
                numTests += CurrentParams.Tests.Count;
                foreach (global::Game.Params.VisualTestParams.TestSet ts in CurrentParams.Sets)
                {
                    if (ts.Enabled)
                        numTests += ts.Tests.Count;
                }
            }
            return numTests;
        }

        private void InstanciateTest(global::Game.Params.VisualTestParams.Test test, ref Vector3 pos, int numColumns, float spacing, ref int currentCol)
        {
            // The entry is registered and takes a grid cell even with an empty VisualName, so a
            // gap appears where no visual loads.
            TestInstance v = new TestInstance();
            v.Params = test;
            mTestInstances.Add(v);

            if (!string.IsNullOrEmpty(v.Params.VisualName))
            {
                string url = v.Params.VisualName + "/params.prefab";
                // pos is captured by value in the callback, so each visual keeps the cell position
                // it had when it was queued.
                Singleton<EntityManager>.Inst.LoadParams(
                    url,
                    Call<Lib.Engine.Entity.Entity>.Make<string, string, Vector3, TestInstance>(OnInstanceLoaded, v.Params.Skin, url, pos, v),
                    "Visual");
            }

            // Moves one cell right and wraps to a new row after numColumns cells; with 3 columns
            // and spacing 2 the cells go x 0, 2, 4, then back to x 0 at y 2.
            pos.x += spacing;
            ++currentCol;
            if (currentCol >= numColumns)
            {
                currentCol = 0;
                pos.x = 0;
                pos.y += spacing;
            }
        }

        public void Reload()
        {
            Clean();
            int numTests = GetNumberOfEnabledTests();
            if (numTests > 0)
            {
                // Rounding the square root gives a near-square grid: 10 tests give 3.16, so 3
                // columns and 4 rows; 7 tests give 2.65, also 3 columns.
                int numColumns = (int)Mathf.Round(Mathf.Sqrt(numTests));
                // Spacing grows with Scale so larger visuals keep the same relative gap.
                float spacing = CurrentParams.Spacing * CurrentParams.Scale;
                Vector3 pos = new Vector3(0, 0, 0);
                mTestInstances = new List<TestInstance>();

                int currentCol = 0;
                // Top-level tests are laid out first, then each enabled set in order, continuing
                // the same row and column counters.
                foreach (global::Game.Params.VisualTestParams.Test test in CurrentParams.Tests)
                {
                    InstanciateTest(test, ref pos, numColumns, spacing, ref currentCol);
                }

                foreach (global::Game.Params.VisualTestParams.TestSet ts in CurrentParams.Sets)
                {
                    if (ts.Enabled)
                    {
                        foreach(global::Game.Params.VisualTestParams.Test test in ts.Tests)
                            InstanciateTest(test, ref pos, numColumns, spacing, ref currentCol);
                    }
                }
            }
        }

        public void OnUpdate()
        {
            global::Game.Params.VisualTestParams vtp = CurrentParams;
            if (vtp != null)
            {
                float dt = TimeManager.GetDtScaled();

                // Read before the enabled check so the stored index always tracks the latest
                // parameters.
                bool reload = mLastUpdateIndex != vtp.UpdateIndex;
                mLastUpdateIndex = vtp.UpdateIndex;

                // Disabling clears every instance on each update; a reload while disabled then
                // builds nothing because the enabled count is 0.
                if (!vtp.Enabled)
                    Clean();

                if (reload)
                    Reload();

                if (vtp.Enabled)
                {
                    for (int i = 0; i < mTestInstances.Count; ++i)
                    {
                        TestInstance t = mTestInstances[i];
                        if (t.Instance != null)
                        {
                            float basicShipAngle = 0;
                            // For ship visuals the current game view's isometric angle, converted
                            // from radians to degrees, is subtracted from the X tilt.
                            if (t.Params.VisualName.Contains("/Ship/") && Singleton<global::Game.Entity.RootView>.Inst.CurrentView != null)
                            {
                                GameView gameView = Singleton<global::Game.Entity.RootView>.Inst.CurrentView as GameView;
                                if (gameView != null)
                                    basicShipAngle = gameView.Iso.ViewAngleRad * Mathf.Rad2Deg;
                            }

                            t.Angle += vtp.RotationSpeed;
                            // X tilt is 180 minus the ship offset plus CameraAngle; Z carries the
                            // accumulated spin.
                            t.Instance.Rot3 = Quaternion.Euler(180 - basicShipAngle + vtp.CameraAngle, 0, t.Angle);

                            if (t.Instance.CurrentDisplay3D is GfxMesh)
                            {
                                GfxMesh m = t.Instance.CurrentDisplay3D as GfxMesh;
                                if (m.HasAnimationTriggers)
                                {
                                    // Counts down in scaled time; on expiry it restarts at
                                    // TimeBetweenAnimations and steps to the next trigger.
                                    t.TimeToAnimationTrigger -= dt;
                                    if (t.TimeToAnimationTrigger <= 0)
                                    {
                                        t.TimeToAnimationTrigger = vtp.TimeBetweenAnimations;
                                        t.CurrentAnimationTrigger++;
                                        // Wraps the index: with 3 triggers the sequence runs 0, 1,
                                        // 2, 0.
                                        if (t.CurrentAnimationTrigger >= m.AnimationTriggers.Count)
                                            t.CurrentAnimationTrigger = 0;

                                        // The trigger name is taken by its position in the key
                                        // collection, and both the mesh animation and an effect
                                        // group of that name are started.
                                        string animTrigger = m.AnimationTriggers.Keys.ToList<string>()[t.CurrentAnimationTrigger];
                                        m.TriggerAnimation(animTrigger);
                                        t.Instance.CreateFxGroup(animTrigger, 1);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
