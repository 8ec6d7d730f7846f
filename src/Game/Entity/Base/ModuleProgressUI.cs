/*
 * Draws a module's progress display: a text label plus effect objects placed at the module's
 * target position. Init creates the label and loads the module's status effect parameters, which
 * supply a bind string and an ordered list of conditions. UpdateProgressFx, run on visibility
 * changes and bind updates, picks the progress bar effect from the first matching condition. It
 * also picks an optional additional effect, rebuilding either only when its name changes. RenderFx
 * then moves every effect to the target and drives the bar's animation time from the current
 * process's progress. Every created effect id is kept in one list so all of them can be released
 * together.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Lib.Core;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.Graphics;
using Lib.Engine.Graphics.Display;
using Lib.Engine.Graphics.Fx;
using Lib.Engine.GameData;

using Game.Params;
using Game.Entity.Base;


namespace Game.Entity.Base
{
    public sealed class ModuleProgressUI : BindableObject
    {
        private static Logger log = Log.GetLoggerForClass(typeof(ModuleProgressUI));

        private Module mOwner;
        private GfxText mProgressLabel;
        /// <summary>
        /// Conditions are checked in order against the module control's context, and the first
        /// match decides the progress bar effect.
        /// </summary>
        private ModuleStatusFxParams.ConditionToProcessFx[] mProcessFxData;
        private uint mProgressBarFxId;
        private uint mAdditionalFxId;
        private string mAdditionalFxStr;
        private ModuleStatusFxParams.ProgressFx mCurrentProgressFxData;

        private string mBindString = String.Empty;
        /// <summary>
        /// Every effect id created here is kept so DisposeFx can release them all at once.
        /// </summary>
        private List<uint> mAllFx = new List<uint>();

        private bool mVisible = false;
        public bool Visible
        {
            get { return mVisible; }
            // Setting visibility re-evaluates the effects, which releases all of them when hidden.
            // The label shows only if ShowLabel is also set.
            set
            {
                mVisible = value;
                UpdateProgressFx();
                if (mProgressLabel != null)
                {
                    mProgressLabel.Visible = (mShowLabel && mVisible);
                }
            }
        }
        private bool mShowLabel = true;
        public bool ShowLabel { set {
                mShowLabel = value;
                if (mProgressLabel != null)
                {
                    mProgressLabel.Visible = (mShowLabel && mVisible);
                }
            }
        }

        protected override string ContextBindPath
        {
            get
            {
                // Binds resolve under the module control's full context path while the owner and
                // its control are alive, and otherwise under the base path.
                if (!mOwner.IsNullOrDisposed() && !mOwner.BaseModuleControl.IsNullOrDisposed())
                {
                    return mOwner.BaseModuleControl.FullContextStr;
                }
                return base.ContextBindPath;
            }
        }
        private float mWidth = 1.0f;

        public void Init(Module module)
        {
            this.mOwner = module;
            // On a first Init the conditions are not loaded yet, so this call mostly stores the
            // flag.
            this.Visible = false;

            if (mProgressLabel == null)
            {
                mProgressLabel = Lib.Core.Utils.Singleton<Lib.Engine.Graphics.Gfx>.Inst.CreateText(15, "ui1");
                if (mProgressLabel != null) {
                    mProgressLabel.Visible = (mShowLabel && mVisible);
                    mProgressLabel.Color = Color.white;
                    mProgressLabel.SetText(string.Empty);
                    mProgressLabel.SetSize(400, 30);
                    mProgressLabel.Alignment = GfxText.TextOptions.AlignCenter | GfxText.TextOptions.AlignBottomVertical;
                }
            }

            LoadFx();
        }

        public override void Dispose()
        {
            base.Dispose();

            Disposable.SafeDispose(ref mProgressLabel);
            DisposeFx();
        }

        private void LoadFx()
        {
            if (this.IsDisposed || mOwner.IsNullOrDisposed() || mOwner.BaseModuleControl.IsNullOrDisposed())
            {
                return;
            }
            // Existing effects are released first so reloading leaves no older effects behind.
            DisposeFx();

            ModuleStatusFxParams moduleStatusFxParams = mOwner == null ? null : mOwner.ModuleStatusIconEffects;
            if (moduleStatusFxParams != null)
            {
                mBindString = moduleStatusFxParams.ProgressFxBindString;
                mProcessFxData = moduleStatusFxParams.ProgressFxConditions;

                // Effects are evaluated immediately, then binds are rebuilt for the bind string
                // returned by GetBindString.
                UpdateProgressFx();
                RecreateBinds();
            }
            else
            {
                log.Error("Invalid Module FX Params: ", mOwner == null ? "null" : mOwner.Id);
            }
        }

        private void DisposeFx()
        {
            var fxmgr = Lib.Core.Utils.Singleton<Lib.Engine.Graphics.Gfx>.Inst.FxManager;
            foreach (var fxid in mAllFx)
            {
                fxmgr.DisposeFxObjectInternalId(fxid);
            }
            mAllFx.Clear();
            mAdditionalFxStr = string.Empty;
            // Resetting the current data lets a later matching condition with a named effect
            // create a fresh progress bar.
            mCurrentProgressFxData = new ModuleStatusFxParams.ProgressFx();
        }

        public void SetSize(Vector2 size)
        {
            // Label layout uses 85% of the given width, so a width of 200 gives 170.
            mWidth = size.x * 0.85f;
        }

        private void UpdateProgressFx()
        {
            if (this.IsDisposed || mOwner.IsNullOrDisposed() || mOwner.BaseModuleControl.IsNullOrDisposed() || mProcessFxData == null)
            {
                return;
            }

            // Hiding releases every effect rather than hiding it, and they are created again when
            // shown.
            if (!mVisible)
            {
                DisposeFx();
                return;
            }

            Context context = mOwner.BaseModuleControl.CurrentContext;

            // If no condition matches, the current effect data is kept and the bar stays as it is.
            ModuleStatusFxParams.ProgressFx progressFxData = mCurrentProgressFxData;
            int length = mProcessFxData.Length;
            for (int i = 0; i < length; i++)
            {
                if (mProcessFxData[i].Condition(context))
                {
                    progressFxData = mProcessFxData[i].FxData;
                    break;
                }
            }

            var fxmgr = Lib.Core.Utils.Singleton<Lib.Engine.Graphics.Gfx>.Inst.FxManager;
            var pos = mOwner.GetCTAFxTargetPos();

            // The bar is rebuilt only when the chosen effect name changes, not on every update.
            if (progressFxData.FxName != mCurrentProgressFxData.FxName)
            {
                mCurrentProgressFxData = progressFxData;

                fxmgr.DisposeFxObjectInternalId(mProgressBarFxId);
                mAllFx.Remove(mProgressBarFxId);
                mProgressBarFxId = fxmgr.CreateFxObjectInternal(mCurrentProgressFxData.FxName, pos.x, pos.y, FxObject.Flag.None);
                mAllFx.Add(mProgressBarFxId);

                FxObject progressBar = fxmgr.GetFxObjectInternalId(mProgressBarFxId);
                if (progressBar != null)
                {
                    // Update once to set everything up...
                    progressBar.Update(0.0001f, fxmgr);

                    // Then lock us down to the user's whims!
                    progressBar.Flags |= FxObject.Flag.UserSequencerTime;
                    progressBar.Flags |= FxObject.Flag.SpriteUseObjectTime;
                }
            }

            ModuleStatusFxParams moduleStatusFxParams = mOwner == null ? null : mOwner.ModuleStatusIconEffects;
            // The additional effect is chosen from the owner's own context, not the module
            // control's context used for the conditions. An empty result leaves no additional
            // effect.
            string newAdditionalFxStr = (moduleStatusFxParams == null ? string.Empty : moduleStatusFxParams.GetAdditionalProgressFx(mOwner.CurrentContext));
            if (newAdditionalFxStr != mAdditionalFxStr)
            {
                fxmgr.DisposeFxObjectInternalId(mAdditionalFxId);
                mAllFx.Remove(mAdditionalFxId);
                mAdditionalFxStr = newAdditionalFxStr;
                if (!string.IsNullOrEmpty(newAdditionalFxStr))
                {
                    mAdditionalFxId = fxmgr.CreateFxObjectInternal(mAdditionalFxStr, pos.x, pos.y, FxObject.Flag.None);
                    mAllFx.Add(mAdditionalFxId);
                }
            }
        }

        public void UpdateProgress(float progress, string timeStr, float cost)
        {
            if (mProgressLabel == null)
            {
                return;
            }
            // Visibility is recomputed from both flags whenever it differs from ShowLabel alone.
            if (mProgressLabel.Visible != mShowLabel)
            {
                mProgressLabel.Visible = (mShowLabel && mVisible);
            }
            if (mProgressLabel.Visible)
            {
                Vector3 targetPos = mOwner.GetCTAFxTargetPos();
                float TEXT_OFFSET_X = 100.0f;
                float scale = Singleton<RootView>.Inst.CurrentView.ConstantScreenSizeTextMultiplier;
                // The label is widened by 100 on each side and shifted to stay centered on the
                // target. With mWidth 170 it is 370 wide and starts 185 left of target x, and its
                // bottom sits 63 above the target.
                mProgressLabel.SetPosition(targetPos.x - (mWidth / 2.0f) - TEXT_OFFSET_X, targetPos.y - mProgressLabel.Area.height - 63);
                mProgressLabel.Scale = scale;
                mProgressLabel.SetSize(mWidth + 2.0f * TEXT_OFFSET_X, 30);
            }
        }

        public void RenderFx(float posX, float posY)
        {
            // Moves every effect to the owner's current target position and forces it into view at
            // full intensity.
            if (mOwner.IsNullOrDisposed() || mOwner.BaseModuleControl.IsNullOrDisposed())
            {
                return;
            }
            var fxmgr = Lib.Core.Utils.Singleton<Lib.Engine.Graphics.Gfx>.Inst.FxManager;
            Vector2 targetPos = mOwner.GetCTAFxTargetPos();
            for (int i = 0; i < mAllFx.Count; ++i)
            {
                FxObject fxObj = fxmgr.GetFxObjectInternalId(mAllFx[i]);
                if (fxObj != null)
                {
                    fxObj.InViewFrustum = true;
                    fxObj.Intensity = 1.0f;
                    fxObj.PosX = targetPos.x;
                    fxObj.PosY = targetPos.y;
                }
            }

            FxObject progressBar = fxmgr.GetFxObjectInternalId(mProgressBarFxId);
            // Because the bar runs on user sequencer time, its frame follows process progress:
            // progress 0.5 with AnimationTime 2 gives sequencer time 1.
            if (progressBar != null && mOwner.BaseModuleControl.CurrentProcess != null)
            {
                progressBar.SequencerTime = mOwner.BaseModuleControl.CurrentProcess.Progress * mCurrentProgressFxData.AnimationTime;
            }
        }

        protected override string GetBindString()
        {
            return mBindString;
        }

        /// <summary>
        /// Each bind update re-evaluates the conditions and the additional effect.
        /// </summary>
        public override void UpdateBind()
        {
            UpdateProgressFx();
        }
    }
}
