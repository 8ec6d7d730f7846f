/*
 * Draws an off-screen indicator for one world position. Each RenderPips call tests that position
 * against the camera's visible area. While it is outside, the call creates a pip effect on first
 * use, plus a flag effect for flagships, through the global FxManager. The marker sits where the
 * line from the camera center to the target crosses a rectangle inset from the view edges, and is
 * converted to screen coordinates scaled by the aspect ratio, with Y flipped. Once the position is
 * back in view, or on Dispose, DeletePipEffect disposes both effects and zeroes their IDs, so the
 * next off-screen call creates them again.
 */
using UnityEngine;
using Lib.Core;
using Lib.Core.Data;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Core.Logging;
using Lib.Core.Math;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using Lib.Engine.Graphics.Fx;

namespace Game.Visual
{
    public class PipRenderer : Disposable 
    {
        public static string PLAYER_FLAGSHIP_FLAG = "fxsystem/pips/flag_blue";
        public static string ENEMY_FLAGSHIP_FLAG = "fxsystem/pips/flag_red";
        public static string ALIEN_FLAGSHIP_FLAG = "fxsystem/pips/flag_alien";
        public enum PipType
        {
            ENEMY,
            ENEMY_FLAGSHIP,
            PLAYER,
            PLAYER_FLAGSHIP
        }

        /// <summary>
        /// Internal FxManager IDs, where 0 means no effect exists. That value both triggers
        /// creation in RenderPips and guards disposal in DeletePipEffect.
        /// </summary>
        private uint mPipEffectID = 0;
        private uint mFlagEffectID = 0;
        private PipType mPipType = PipType.PLAYER;
        private bool mIsFlagship = false;
        /// <summary>
        /// Compared exactly against "Alien" to pick the alien pip and flag assets; any other value,
        /// including the empty default, selects the standard enemy assets.
        /// </summary>
        private string mFaction = string.Empty;
        public PipRenderer (PipType pipType, bool isFlagship = false, string faction = "")
        {
            mPipType = pipType;
            mIsFlagship = isFlagship;
            mFaction = faction;
        }

        /// <summary>
        /// Maps the pip type to an effect path. Only the two enemy types consult the faction, and
        /// the default branch is reached only by values outside the enum's members.
        /// </summary>
        private string GetPipString ()
        {
            switch (mPipType)
            {
				case PipType.ENEMY:
				{
					return (mFaction == "Alien") ? "fxsystem/pips/enemy_alien" : "fxsystem/pips/enemy_pip";
				}
				case PipType.ENEMY_FLAGSHIP:
				{
					return (mFaction == "Alien") ? "fxsystem/pips/enemy_flagship_alien" : "fxsystem/pips/enemy_flagship_pip";
				}
				case PipType.PLAYER:
				{
					return "fxsystem/pips/player_pip";
				}
				case PipType.PLAYER_FLAGSHIP:
				{
					return "fxsystem/pips/player_flagship_pip";
				}
                default:
                {
                    return "fxsystem/pips/player_pip";
                }
            }

        }

        public void RenderPips(float posX, float posY)
        {

            FxManager mFxManager = Singleton<Gfx>.Inst.FxManager;

            CombatView view = (CombatView)Singleton<global::Game.Entity.RootView>.Inst.CurrentView;
            // Inset in world units between the view edge and the line the marker is placed on,
            // growing with camera zoom; at zoom 2 it is 60*2+45 = 165 on a tablet and 145
            // elsewhere.
            float offScreenLength = 0.0f;
            if (Singleton<Gfx>.Inst.QualitySettings.CurrentDevice == com.belvora.net.proto.DeviceTypes.TABLET)
            {
                offScreenLength = 60 * view.ScrollCamera.GetZoom() + 45.0f;
            }
            else
            {
                offScreenLength = 60 * view.ScrollCamera.GetZoom() + 25.0f;
            }
            
            // Visible world area of the main orthographic camera; orthographicSize 500 on a
            // 1920x1080 screen gives 1000 high and about 1777.8 wide.
            float offScreenRectHeight = Camera.main.orthographicSize * 2;
            float offScreenRectWidth = offScreenRectHeight * Screen.width / Screen.height;
            // Half-extents of the inner rectangle on whose border the marker is placed, that is,
            // half the visible size minus the inset.
            float offScreenDisplayHeight = (offScreenRectHeight / 2f - offScreenLength);
            float offScreenDisplayWidth = (offScreenRectWidth / 2f - offScreenLength);
            Vector2 cameraCenter = Camera.main.transform.position.ToVector2();
            Vector2 enemyPos = new Vector2(posX, posY);
            Vector2 line = enemyPos - cameraCenter;

            Vector2 offScreenLineBottomLeft = new Vector2(cameraCenter.x - offScreenDisplayWidth, cameraCenter.y - offScreenDisplayHeight);

            // The inset added back to the corner cancels out, so this rect is exactly the camera's
            // visible area: its x is cameraCenter.x - (W/2 - L) - L = cameraCenter.x - W/2.
            // Targets inside it get no pip.
            Rect rect = new Rect(offScreenLineBottomLeft.x - offScreenLength, offScreenLineBottomLeft.y - offScreenLength, offScreenRectWidth, offScreenRectHeight);
           
            if (!rect.IsInside(enemyPos))
            {
                // Effects are created once per off-screen stretch; later calls reuse the IDs until
                // DeletePipEffect zeroes them.
                if (mPipEffectID == 0)
                {
                    mPipEffectID = mFxManager.CreateFxObjectInternal(GetPipString(), 0, 0);	
                    // The flag follows mIsFlagship rather than the pip type: only ENEMY_FLAGSHIP
                    // picks an enemy or alien flag, and every other type with isFlagship set gets
                    // the player flag.
                    if (mIsFlagship)
                    {
                        if (mPipType == PipType.ENEMY_FLAGSHIP)
                        {
                            if (mFaction == "Alien")
                            {
                                mFlagEffectID = mFxManager.CreateFxObjectInternal(ALIEN_FLAGSHIP_FLAG, 0, 0);				
                            }
                            else
                            {
                                mFlagEffectID = mFxManager.CreateFxObjectInternal(ENEMY_FLAGSHIP_FLAG, 0, 0);				
                            }
                        }
                        else
                        {
                            mFlagEffectID = mFxManager.CreateFxObjectInternal(PLAYER_FLAGSHIP_FLAG, 0, 0);				                            
                        }
                    }
                }                

                // Lookups may return null. A null flag on a flagship is skipped when positions are
                // set below.
                Lib.Engine.Graphics.Fx.FxObject pipEffect = mFxManager.GetFxObjectInternalId(mPipEffectID);
                FxObject flagEffect = null;
                if (mIsFlagship )
                {
                    flagEffect = mFxManager.GetFxObjectInternalId(mFlagEffectID);
                }

                if (pipEffect != null)
                {							
                    Vector2 offScreenLineTopRight = new Vector2(cameraCenter.x + offScreenDisplayWidth, cameraCenter.y + offScreenDisplayHeight);
                    Vector2 offScreenLineBottomRight = new Vector2(cameraCenter.x + offScreenDisplayWidth, cameraCenter.y - offScreenDisplayHeight);
                    Vector2 offScreenLineTopLeft = new Vector2(cameraCenter.x - offScreenDisplayWidth, cameraCenter.y + offScreenDisplayHeight);
                    Vector2 offScreenLineMarkerEnd = enemyPos;
                    Vector2 rightLine = offScreenLineTopRight - offScreenLineBottomRight;
                    Vector2 leftLine = offScreenLineTopLeft - offScreenLineBottomLeft;
                    Vector2 bottomLine = offScreenLineBottomRight - offScreenLineBottomLeft;
                    Vector2 upLine = offScreenLineTopRight - offScreenLineTopLeft;
                    // Each test treats result.x as the fraction along the camera-to-target line
                    // and result.y as the fraction along the edge, and both must lie strictly
                    // between 0 and 1 for a hit. Edges are tried right, left, bottom, top, and the
                    // first hit wins; if none hits, the marker stays at the target position.
                    Vector2 result;
                    IntersectUtils.LineLineIntersectVectors(cameraCenter, line, offScreenLineBottomRight, rightLine, out result);
                    if (result.x > 0 && result.x < 1 && result.y > 0 && result.y < 1)
                    {
                        offScreenLineMarkerEnd = cameraCenter + result.x * line;
                    }
                    else
                    {
                        IntersectUtils.LineLineIntersectVectors(cameraCenter, line, offScreenLineBottomLeft, leftLine, out result);
                        if (result.x > 0 && result.x < 1 && result.y > 0 && result.y < 1)
                        {
                            offScreenLineMarkerEnd = cameraCenter + result.x * line;
                        }
                        else
                        {
                            IntersectUtils.LineLineIntersectVectors(cameraCenter, line, offScreenLineBottomLeft, bottomLine, out result);
                            if (result.x > 0 && result.x < 1 && result.y > 0 && result.y < 1)
                            {
                                offScreenLineMarkerEnd = cameraCenter + result.x * line;
                            }
                            else
                            {
                                IntersectUtils.LineLineIntersectVectors(cameraCenter, line, offScreenLineTopLeft, upLine, out result);
                                if (result.x > 0 && result.x < 1 && result.y > 0 && result.y < 1)
                                {
                                    offScreenLineMarkerEnd = cameraCenter + result.x * line;
                                }
                             }
                            
                        }
                    }
                    // Viewport coordinates in 0..1 are remapped to -aspect..aspect horizontally
                    // and 1..-1 vertically; viewport (0.75, 0.25) with aspect 1.78 gives PosX 0.89
                    // and PosY 0.5.
                    Vector3 viewportPoint = Camera.main.WorldToViewportPoint(offScreenLineMarkerEnd);
                    pipEffect.PosX = ((viewportPoint.x * 2f) - 1f) * Camera.main.aspect;
                    pipEffect.PosY = -(viewportPoint.y * 2f - 1f);

                    // The flag is placed at exactly the pip's screen position.
                    if (mIsFlagship && flagEffect != null)
                    {
                        flagEffect.PosX = ((viewportPoint.x * 2f) - 1f) * Camera.main.aspect;
                        flagEffect.PosY = -(viewportPoint.y * 2f - 1f);
                    }
                    // Only the direction toward the target is passed on, scaled to a tiny length,
                    // with Y negated to match the flipped screen Y above.
                    line = line.normalized * 0.0000001f;
                    pipEffect.DirX = line.x;
                    pipEffect.DirY = -line.y;
                }
            }
            else
            {
                // Back in view, both effects are disposed, so a later off-screen call starts
                // fresh.
                DeletePipEffect();
            }
        }   

        public override void Dispose()
        {
            DeletePipEffect();
        }

        /// <summary>
        /// Calling this again does nothing more, because each ID is zeroed right after its effect
        /// is disposed.
        /// </summary>
        public void DeletePipEffect()
        {
            if (mPipEffectID != 0)
            {
                Singleton<Gfx>.Inst.FxManager.DisposeFxObjectInternalId(mPipEffectID);
                mPipEffectID = 0;
            }

            if (mFlagEffectID != 0)
            {
                Singleton<Gfx>.Inst.FxManager.DisposeFxObjectInternalId(mFlagEffectID);
                mFlagEffectID = 0;
            }
        }
    }
}
