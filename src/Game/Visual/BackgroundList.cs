#if !NGUI
using System;
using System.Collections.Generic;
using Dest.Math;
using Game.Params;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Graphics;
using Lib.Engine.GameData;
using Lib.Engine.Graphics.Display;


namespace Game.Visual
{
    using Lib.Engine.Params;
    using UnityEngine;

    public class BackgroundList : Lib.Core.Process.Disposable
    {
        public class BackgroundInfo : Lib.Core.SyviTia
        {
            public GfxMeshAtlasInstanceBackground backgroundInstance;
            public BackgroundViewportParams ViewportParams;
            public GfxViewport viewportBackgroundGame;
            public GfxViewport viewportBackground;
            public Camera mBackgroundCamera;
        }

        public List<BackgroundInfo> Backgrounds;
        public bool IsPlanet;

        public CommonView View;

        public BackgroundList(CommonView view, int count, bool isPlanet)
        {
            View = view;
            IsPlanet = isPlanet;
            Backgrounds = new List<BackgroundInfo>();
            for (int i = 0; i < count; ++i)
            {
                Backgrounds.Add(new BackgroundInfo());
            }
        }

        public override void Dispose()
        {
            for (int i = 0; i < Backgrounds.Count; ++i)
            {
                BackgroundInfo info = Backgrounds[i];
                if (info.backgroundInstance != null)
                {

                    info.viewportBackground.RemoveMeshAtlasInstance(info.backgroundInstance);
                    info.backgroundInstance.Dispose();
                    info.backgroundInstance = null;
                }
                if (info.viewportBackgroundGame != null)
                {
                    Gfx.Inst.DeRegisterViewport(info.viewportBackgroundGame);
                }
                if (info.viewportBackground != null)
                {
                    Gfx.Inst.DeRegisterViewport(info.viewportBackground);
                }
            }

            Backgrounds = null;
            View = null;
            base.Dispose();
        }

        public void InitGfx(int index, BackgroundViewportParams backgroundViewport,
                            GfxRenderAction ra,
                            Camera backgroundCamera,
                            string viewportName, string dynamicViewportName,
                            CommonView.CullingLayer cl)
        {
            GfxViewport viewportDynamicBackground = null;

            if (!String.IsNullOrEmpty(dynamicViewportName))
            {
                viewportDynamicBackground = Gfx.Inst.GetViewport(dynamicViewportName) ??
                                              ra.CreateViewport(dynamicViewportName, (int) cl, 0, 0, null, true);
            }

            GfxViewport viewportBackground = Gfx.Inst.GetViewport(viewportName) ??
                                              ra.CreateViewport(viewportName, (int) cl, 0, 0, null, false);
            Backgrounds[index].viewportBackground = viewportBackground;
            Backgrounds[index].viewportBackgroundGame = viewportDynamicBackground;
            Backgrounds[index].mBackgroundCamera = backgroundCamera;
            Backgrounds[index].ViewportParams = backgroundViewport;

            if (backgroundViewport != null)
            {
                if (backgroundViewport.MeshParams != null)
                {
                    var atlasName = backgroundViewport.Atlas;
                    if (atlasName != null)
                    {
                        AtlasLoader.Load(atlasName, Call<AtlasFrameParams>.Make(OnAtlasLoaded, atlasName, index,
                                                                                viewportBackground));
                    }
                }
            }
        }

        private void OnAtlasLoaded(AtlasFrameParams descr, string atlasName, int index,
                                   GfxViewport viewportBackground)
        {
            if (Backgrounds == null)
            {
                return;
            }
            GfxAtlasBase atlasBase = new GfxAtlasBase(descr, atlasName);
            GfxTextureAtlas atlas = Gfx.Inst.GetTextureAtlas(atlasName, atlasBase);

            var backgroundViewport = Backgrounds[index].ViewportParams;

            GfxMeshAtlasInstanceBackground instance = new GfxMeshAtlasInstanceBackground(atlas, backgroundViewport);
            instance.Init(backgroundViewport);
            viewportBackground.AddMeshAtlasInstance(instance);
            Backgrounds[index].backgroundInstance = instance;
        }

        public void Update(float dt, Camera gameCamera)
        {
            for (int i = 0; i < Backgrounds.Count; ++i)
            {
                var info = Backgrounds[i];
                if (info.backgroundInstance != null)
                {
                    info.backgroundInstance.Update(dt, info.mBackgroundCamera, gameCamera,
                                                     info.ViewportParams.AnimatedTextureCount,
                                                     info.ViewportParams.AnimatedTextureSpeed);
                }
            }
        }

        public bool IsLoaded()
        {
            int count = 0;
            foreach(var info in Backgrounds)
            {
                if (info == null || info.backgroundInstance == null || info.backgroundInstance.TextureAtlas == null || !info.backgroundInstance.TextureAtlas.IsTextureLoaded)
                {
                    return false;
                }
                ++count;
            }
            return true;
        }
    }
}
#endif
