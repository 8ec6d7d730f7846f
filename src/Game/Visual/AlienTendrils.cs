#if !NGUI
using System;
using Lib.Core.Process;
using Lib.Engine.Graphics;


namespace Game.Visual
{
    using Lib.Engine.Params;
    using UnityEngine;


    internal class AlienTendrils : Lib.Core.Process.Disposable
    {
        private Lib.Engine.Graphics.Display.GfxShape[] mShapes;
        private BeamWeaponParams mDesc;

        public AlienTendrils()
        {
        }

        public event Action OnDescriptorLoaded;
        public Lib.Engine.Graphics.Display.GfxShape[] Shapes { get { return this.mShapes; } }
        public BeamWeaponParams Descriptor { get { return this.mDesc; } }

        public void Init()
        {
            GameFactory.Inst.CreateBeamWeapon("alientendrils/descriptor.txt", Call<BeamWeaponParams>.Make(this.OnDescrLoaded));
        }

        public override void Dispose()
        {
            Lib.Core.Process.Disposable.SafeDispose<Lib.Engine.Graphics.Display.GfxShape>(ref this.mShapes);
            base.Dispose();
        }

        private void OnDescrLoaded(BeamWeaponParams desc)
        {
            if (this.IsDisposed)
                return;
            this.mDesc = desc;
            Lib.Core.Process.Disposable.SafeDispose<Lib.Engine.Graphics.Display.GfxShape>(ref this.mShapes);
            ShapeParams[] shapes = this.mDesc.Shapes;
            int length = shapes.Length;
            this.mShapes = new Lib.Engine.Graphics.Display.GfxShape[length];
            for (int index = 0; index < length; ++index)
            {
                ShapeParams shapeParams = shapes[index];
                this.mShapes[index] = new Lib.Engine.Graphics.Display.GfxShape();
                this.mShapes[index].Init(shapeParams, this.mDesc.Viewport, 0);
            }
            if (this.OnDescriptorLoaded == null)
                return;
            this.OnDescriptorLoaded();
        }

        public void CloneTendrils(AlienTendrils cloneTarget)
        {
            if (this.IsDisposed)
                return;
            this.mDesc = cloneTarget.Descriptor;
            Lib.Core.Process.Disposable.SafeDispose<Lib.Engine.Graphics.Display.GfxShape>(ref this.mShapes);
            int length = cloneTarget.Descriptor.Shapes.Length;
            this.mShapes = new Lib.Engine.Graphics.Display.GfxShape[length];
            for (int index = 0; index < length; ++index)
                this.mShapes[index] = cloneTarget.mShapes[index].Clone();
        }

        public void SetPositions(Vector2 point1, Vector2 point2)
        {
            for (int index = 0; index < this.mShapes.Length; ++index)
                this.mShapes[index].SetLine(point1, point2);
        }

        public void UpdateAnimations(float dt)
        {
            for (int index = 0; index < this.mShapes.Length; ++index)
            {
                this.mShapes[index].UVScaleOffset(1f, 1f, 0.5f, 0.0f);
                this.mShapes[index].Update(dt);
            }
        }
    }
}
#endif
