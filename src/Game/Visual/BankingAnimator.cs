#if !NGUI
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Dest.Math;
using Lib.Core.Math;
using Lib.Core.Utils;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Fx;
using UnityEngine;


namespace Game.Visual
{
    public class BankingAnimator : Lib.Core.Process.Disposable
    {
        public class Instance : Lib.Core.SyviTia
        {
            public uint FxId;
            public Hermite2d Path;
            public float Progress;
            public float Speed = 1f;
        }

        FxPlacementParams mFxPlacementDescr;
        int mInstancesToCreate;
        float mTimeSpace;
        float mTimeToNextInstance;
        bool mNeedsNewInstance;
        float mSpeed = 1f;

        List<Instance> mInstances = new List<Instance>();

        public BankingAnimator(FxPlacementParams fxPlacement, float timeSpace, float speed)
        {
            mFxPlacementDescr = fxPlacement;
            mTimeSpace = timeSpace;
            mSpeed = speed;
        }

        public bool NeedsNewInstance
        {
            get { return mNeedsNewInstance; }
        }

        public override void Dispose()
        {
            //
            // delete any running fx
            //
            for (int i = 0; i < mInstances.Count; ++i)
            {
               if(mInstances[i].FxId != 0)
               {
                  Gfx.Inst.FxManager.DisposeFxObjectInternalId(mInstances[i].FxId);
               }
            }
            mInstances.Clear();

            base.Dispose();
        }


        public void StartNewInstances(int count)
        {
            mInstancesToCreate += count;
            mTimeToNextInstance = 0f;
        }

        public void AddInstace(Hermite2d path)
        {
            mNeedsNewInstance = false;

            Instance instance = new Instance
            {
                FxId = Gfx.Inst.FxManager.CreateFxObjectInternal(mFxPlacementDescr.Fx, 0, 0, FxObject.Flag.None),
                Path = path,
                Speed = mSpeed / path.GetLength()
            };

            mInstances.Add(instance);
        }



        public void Update()
        {
            if (mInstancesToCreate > 0)
            {
                mTimeToNextInstance -= TimeManager.GetDtScaled();
                if (mTimeToNextInstance < 0.0f)
                {
                    mTimeToNextInstance = mTimeSpace;

                    mInstancesToCreate--;
                    mNeedsNewInstance = true;
                }
            }
        }

        public void Render()
        {
            for (int i = 0; i < mInstances.Count; ++i)
            {
                Instance instance = mInstances[i];

                FxObject fxObject = Gfx.Inst.FxManager.GetFxObjectInternalId(instance.FxId);
                if (fxObject != null)
                {
                    Vector2 instancePos = instance.Path.Evaluate(instance.Progress);
                    fxObject.PosX = instancePos.x;
                    fxObject.PosY = instancePos.y;
                    fxObject.DirX = 0.0f;
                    fxObject.DirY = 0.0001f;

                }

                instance.Progress += TimeManager.GetDtScaled() * instance.Speed;
                if (instance.Progress > 1f)
                {
                    Gfx.Inst.FxManager.DisposeFxObjectInternalId(instance.FxId);
                    instance.FxId = 0;
                    mInstances.RemoveAt(i);
                    --i;
                }
            }
        }
    }
}
#endif
