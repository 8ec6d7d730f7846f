/*
 * Drives one clickable category entry in the TBar list, backed by a GenericCategory that supplies
 * its item controllers or item context strings, its icon context and its tab group. Clicking the
 * button, or calling SelectCategory, raises one of two static events shared by every Category. The
 * event carries the controller array when there is one and the context strings otherwise. While
 * bound, the entry listens to the GenericCategory's add events and renames its GameObject once,
 * from the first usable sort order. IsEquippable and CanEquipToHull read restriction values from
 * the items' contexts, so a list manager can hide entries that do not fit.
 */
using System;
using System.Collections.Generic;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Game.Controllers.Base;
using Lib.Engine;

namespace Game.UIControllers.TBar.Components
{
    public class Category : SelectableMonoObject
    {
        /// <summary>
        /// Receivers get the item controllers, this entry's GameObject, the entry itself and
        /// whether a default item should be selected.
        /// </summary>
        public delegate void CategoryClicked(BaseObjectController[] itemObjects, UnityEngine.GameObject g, Category c, bool selectDefault);
        public delegate void CategoryClickedContexts(string[] itemObjects, UnityEngine.GameObject g, Category c, bool selectDefault);
        public UILabel mLabel;
        public UIButton mButton;
        public ContextPathComponent mContextPath;
        public UISprite GlowEffect;
        private EventDelegate mButtonClick;
        private GenericCategory mCategoryData;
        /// <summary>
        /// Set once the GameObject has been renamed from a sort order, so later additions never
        /// rename it again.
        /// </summary>
        private bool mNameSet;

        #region Events
        /// <summary>
        /// Static, so one subscriber hears clicks from every Category instance.
        /// </summary>
        public static event CategoryClicked OnCategoryClicked;
        public static event CategoryClickedContexts OnCategoryClickedContextStrings;
        #endregion Events

        #region Properties
        public GenericCategory GenericCategory
        {
            get { return mCategoryData; }
            // Unsubscribes from the old data before swapping, so a replaced GenericCategory can no
            // longer rename this object.
            set
            {
                this.DeregisterFromCategoryEvents();
                this.mCategoryData = value;
                this.RegisterToCategoryEvents();
            }
        }

        /// <summary>
        /// Each read returns a new array copied by GenericCategory, or null when no controller was
        /// ever added. GenericCategory must be set before this is read.
        /// </summary>
        public BaseObjectController[] ItemControllers
        {
            get { return mCategoryData.ItemControllers; }
        }

        public string[] ItemContexts
        {
            get { return mCategoryData.ItemContexts; }
        }

        public TBarHelper.CATEGORY_FILTERS TabGroup
        {
            get { return mCategoryData.TabGroup; }
        }

        #endregion

        #region Life Cycle Functions
        void Awake()
        {
            // The glow starts hidden and is shown only by Select(true).
            if (GlowEffect != null)
            {
                NGUITools.SetActive(GlowEffect.gameObject, false);
            }
        }

        void Start()
        {
            // NGUI resolves OnClick by name on this component, and mButton must be assigned before
            // Start runs.
            mButtonClick = new EventDelegate(this, "OnClick");
            mButton.onClick.Add(mButtonClick);
        }

        void RegisterToCategoryEvents()
        {
            // Removing the handlers first keeps them from being added twice when the same data is
            // registered again.
            this.DeregisterFromCategoryEvents();
            if (this.mCategoryData != null)
            {
                this.mCategoryData.OnNewControllerAdded += this.HandleOnNewControllerAdded;
                this.mCategoryData.OnNewContextStringAdded += this.HandleOnNewContextStringAdded;
            }
        }

        void DeregisterFromCategoryEvents()
        {
            if (this.mCategoryData != null)
            {
                this.mCategoryData.OnNewControllerAdded -= this.HandleOnNewControllerAdded;
                this.mCategoryData.OnNewContextStringAdded -= this.HandleOnNewContextStringAdded;
            }
        }

        void HandleOnNewContextStringAdded(string obj)
        {
            // Reads the first stored context string, not the one just added, so the name comes
            // from the earliest item.
            if (!mNameSet && !String.IsNullOrEmpty(this.mCategoryData.ItemContexts[0]))
            {
                var dataContext = Lib.Engine.GameData.Context.Root.Get(this.mCategoryData.ItemContexts[0]);
                // Prefers sortOrder and falls back to objectorder. When neither exists the result
                // is -1, which leaves the name alone.
                int tmpObjectOrder = dataContext.GetValueOrElse("sortOrder", dataContext.GetValueOrElse("objectorder", -1));
                if (tmpObjectOrder != -1)
                {
                    // Seven-digit zero padding makes text order follow numeric order: 42 becomes
                    // 0000042, which sorts before 0000100.
                    gameObject.name = tmpObjectOrder.ToString("0000000");
                    mNameSet = true;
                }
            }
        }

        void HandleOnNewControllerAdded(BaseObjectController obj)
        {
            if (!mNameSet)
            {
                // Controllers carry the order under type.objectorder in their current context.
                int tmpObjectOrder = obj.CurrentContext.GetValueOrElse("type.objectorder", -1);
                if (tmpObjectOrder != -1)
                {
                    gameObject.name = tmpObjectOrder.ToString("0000000");
                    mNameSet = true;
                }
            }
        }

        protected override void OnTaldevexDestroy()
        {
            // Detaches the click delegate and the data events so neither fires into a destroyed
            // object.
            if (mButton != null)
                mButton.onClick.Remove(mButtonClick);
            this.DeregisterFromCategoryEvents();
            base.OnTaldevexDestroy();
        }

        #endregion

        #region Event Handlers
        private void OnClick()
        {
            // Controllers take precedence, and context strings are sent only when there are no
            // controllers or nobody listens for them. A click always asks for the default item to
            // be selected.
            if (OnCategoryClicked != null && this.mCategoryData.ItemControllers != null)
            {
                OnCategoryClicked(this.mCategoryData.ItemControllers, this.gameObject, this, true);
            }
            else if (OnCategoryClickedContextStrings != null && this.mCategoryData.ItemContexts != null)
            {
                OnCategoryClickedContextStrings(this.mCategoryData.ItemContexts, this.gameObject, this, true);
            }
        }

        /// <summary>
        /// Same dispatch as a click, but the caller chooses whether the default item is selected.
        /// </summary>
        public void SelectCategory(bool selectDefault)
        {
            if (OnCategoryClicked != null && this.mCategoryData.ItemControllers != null)
            {
                OnCategoryClicked(this.mCategoryData.ItemControllers, this.gameObject, this, selectDefault);
            }
            else if (OnCategoryClickedContextStrings != null && this.mCategoryData.ItemContexts != null)
            {
                OnCategoryClickedContextStrings(this.mCategoryData.ItemContexts, this.gameObject, this, selectDefault);
            }
        }
        #endregion

        #region Functional Functions
        public virtual void updateContextPath()
        {
            mContextPath.Path = this.mCategoryData.IconContext;
        }

        public override void Select(bool select)
        {
            // Returns when the state is unchanged, so the glow and the base selection logic run
            // only on a real change.
            if (mSelected == select)
                return;

            if (GlowEffect != null)
            {
                NGUITools.SetActive(GlowEffect.gameObject, select);
            }

            base.Select(select);
        }

        public bool IsEquippable(string equipCategory)
        {
            // No equip category means no restriction applies.
            if (string.IsNullOrEmpty(equipCategory))
                return true;

            bool retVal = true;

            if (ItemControllers != null)
            {
                for (int i = 0; i < ItemControllers.Length; ++i)
                {
                    string equipCategoryRestriction;
                    // Items without an equipCategoryRestriction value never block. A restriction
                    // is a substring test: for equipCategory Ship, a value of Ship_Base passes and
                    // Base fails. One failing item makes the whole category false.
                    if (ItemControllers[i].CurrentContext.TryGetValue("equipCategoryRestriction", out equipCategoryRestriction))
                    {
                        if (equipCategoryRestriction.IndexOf(equipCategory) == -1)
                            retVal = false;
                    }
                }
            }
            else if (ItemContexts != null)
            {
                for (int i = 0; i < ItemContexts.Length; ++i)
                {
                    // Context strings are resolved from the root game-data context to read the
                    // same restriction.
                    var controllerType = Lib.Engine.GameData.Context.Root.Get(ItemContexts[i]);

                    string equipCategoryRestriction;
                    if (controllerType.TryGetValue("equipCategoryRestriction", out equipCategoryRestriction))
                    {
                        if (equipCategoryRestriction.IndexOf(equipCategory) == -1)
                            retVal = false;
                    }
                }
            }
            else
            {
                // A category with neither controllers nor context strings is never equippable.
                retVal = false;
            }

            return retVal;
        }

        public bool CanEquipToHull(Controllers.Base.BaseShipController controller)
        {
            // Only context strings are checked, so controller-backed or empty categories return
            // true. The first context the hull rejects ends the loop with false.
            if (ItemContexts != null)
            {
                for (int i = 0; i < ItemContexts.Length; ++i)
                {
                    if (!controller.CheckEquipRestrictions(Lib.Engine.GameData.Context.Root.Get(ItemContexts[i])))
                        return false;
                }
            }

            return true;
        }
        #endregion
    }
}
