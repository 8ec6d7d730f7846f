namespace Game.UIControllers.ModuleCTA
{
    using global::Game.Controllers.Base;
    using global::Game.Entity;
    using global::Game.Entity.Base;
    using global::Game.UIControllers.Breadcrumb.InitData;
    using global::Game.Utils;
    using Lib.Core.Process;
    using Lib.Core.Utils;
    using Lib.Engine.Graphics;
    using Lib.Engine.UIManagement;
    using System;
    using UnityEngine;

    /// <summary>
    /// Implements a module breadcrumb, this dialog represents one module breadcrumb icon
    /// <para>
    /// Process CTAs have a diffferent scale that comes from the transparent texture over each collect
    /// button, we need to know the difference between module CTA type because of this.
    /// </para>
    /// </summary>
    public class BreadcrumbDialogController : DialogController, IPropertyInitialisableDialog<BreadcrumbDialogInitData>
    {
        [SerializeField] private UIWidget BreadcrumbIcon;
        [SerializeField] private UISprite IconVisual;

        private Module mModule;
        private float mInitialWidth;
        private float mInitialHeight;

        private bool mHidden;
        private bool mIsProcessCTA;

        private float mProcessScaleMod = 2.1f; // Scale modifier for a CTA process.
        private float mCTAScaleMod = 1.6f; // Scale modifier for a generic CTA.

        public void InitDialog(BreadcrumbDialogInitData data)
        {
            // Any missing piece (no base view, a disposed module, no context or a non-module
            // controller) closes the dialog before mModule is set, so Update and the module
            // subscriptions never run for it.
            if (Singleton<RootView>.Inst.BaseControl == null || data.ModuleEntity == null ||
                data.ModuleEntity.IsDisposed || data.ModuleEntity.CurrentContext == null ||
                !(data.ModuleEntity.Controller is ModuleController))
            {
                this.Close();
                return;
            }

            this.mIsProcessCTA = data.IsProcessCTA;

            // Save type name for debug purpose
            string typeName;
            if (data.ModuleEntity.CurrentContext.TryGetValue("type.type", out typeName) && !string.IsNullOrEmpty(typeName))
            {
                this.gameObject.name = StringUtil.EmptyStringBuilder.Append("CTABreadcrumb:").Append(typeName).ToString();
            }

            this.mModule = data.ModuleEntity;
            // The prefab size is captured once here. Update always scales from these values, so
            // repeated calls never compound the resizing.
            this.mInitialWidth = this.BreadcrumbIcon.width;
            this.mInitialHeight = this.BreadcrumbIcon.height;
            this.IconVisual.alpha = 0; // Initially transparent with visual not loaded

            // Create visual context path
            string contextPath = data.Key;
            // A "p_" prefix is dropped, so a key "p_collect" gives the context
            // "/emptyQueue.collect".
            if (contextPath.StartsWith("p_"))
            {
                contextPath = contextPath.Remove(0, 2);
            }

            string context = StringUtil.EmptyStringBuilder.Append("/emptyQueue").Append(".").Append(contextPath).ToString();
            this.gameObject.SetContext(context);

            // Input initial position
            this.Update();

            // Visibility is defined by its parent
            var createHidden = data.CreateHidden;
            this.UIManagerHide(createHidden);
            this.mHidden = createHidden;
            this.UpdateIconDisplay();

            this.RegisterToModule();
        }

        protected override void OnTaldevexDestroy()
        {
            // Handlers are removed only from a live module, and the reference is cleared either
            // way.
            if (this.mModule != null && !this.mModule.IsDisposed)
            {
                this.UnregisterFromModule();
            }

            this.mModule = null;
            base.OnTaldevexDestroy();
        }

        public override void Show()
        {
            base.Show();
            this.UpdateIconDisplay();
        }

        /// <summary>
        /// Reposition and resize breadcrumb considering the current camera zoom and the target module position
        /// </summary>
        private void Update()
        {
            CommonView view = Singleton<RootView>.Inst.CurrentView;
            ScrollCamera cam = (view != null) ? view.ScrollCamera : null;

            // Update breadcrumb scaling applying the current WorldToScreen camera zoom
            if (this.mModule != null && !this.mModule.IsDisposed && cam != null)
            {
                float mult = Singleton<Gfx>.Inst.CurrentWorldToScreenVerticalMultiplier;
                // Example: with a vertical multiplier of 1.05, the process modifier 2.1 gives mult
                // 0.5, so a 100 px icon becomes 200 px. The generic modifier 1.6 gives mult
                // 0.65625, so it becomes 152 px.
                if (this.mIsProcessCTA)
                {
                    mult /= this.mProcessScaleMod;
                }
                else
                {
                    mult /= this.mCTAScaleMod;
                }

                // The int cast truncates, so sizes round down.
                this.BreadcrumbIcon.width = (int)(this.mInitialWidth / mult);
                this.BreadcrumbIcon.height = (int)(this.mInitialHeight / mult);

                // Update breadcrumb to the current module screen position
                Vector2 screenPosition = this.mModule.GetCTAPos();
                NGUIHelper.AttachToWorldPosition(this.gameObject, screenPosition);
            }
        }

        /// <summary>
        /// UI Breadcrumb sprite callback
        /// </summary>
        public void OnClickBreadcrumb()
        {
            // Clicks are ignored once the module is disposed or while UI input is locked.
            if (Disposable.IsAlive(this.mModule) && !UICamera.LockUIInput)
            {
                GameEventManager gameEventManager = Singleton<GameEventManager>.Inst;
                gameEventManager.LocateModule(this.mModule.Id);
            }
        }

        private void RegisterToModule()
        {
            // Removing first keeps repeated registration from adding the handlers twice. Removing
            // a delegate that is not subscribed does nothing.
            this.UnregisterFromModule();

            this.mModule.OnSelect += this.HideIcon;
            this.mModule.OnDeselect += this.ShowIcon;
        }

        private void UnregisterFromModule()
        {
            this.mModule.OnSelect -= this.HideIcon;
            this.mModule.OnDeselect -= this.ShowIcon;
        }

        private void UpdateIconDisplay()
        {
            // After the object is reactivated, it is repositioned at once so it does not show at a
            // stale size or place.
            this.gameObject.SetActive(!this.mHidden);            
            this.Update();
        }

        private void HideIcon()
        {
            this.mHidden = true;
            this.UpdateIconDisplay();
        }

        private void ShowIcon()
        {
            // While the module's tutorial breadcrumb icon is active, deselecting leaves this icon
            // hidden.
            if (this.mModule.IsTutorialBreadcrumbIconActive)
            {
                return;
            }

            this.mHidden = false;
            this.UpdateIconDisplay();
        }
    }
}
