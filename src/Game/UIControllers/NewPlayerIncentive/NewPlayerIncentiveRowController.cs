/*
 * Table row for one new-player incentive cost modifier. When the table creates the row, OnCreate
 * binds the row's context path to the modifier's contextPath and picks a category icon from a
 * shared dictionary. CurrentContext and RefreshControl let callers read the bound context data and
 * force bound widgets to update.
 */
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Core.Components;
using Lib.Engine.Audio;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Lib.Engine.Components.GUI;
using Game.UIControllers.NewPlayerIncentive;
using Game.UIControllers.Common.Data;
using com.belvora.net.proto;
using Game.Utils;
using UnityEngine;

namespace Game.UIControllers.NewPlayerIncentive
{
    [RequireComponent(typeof(ContextPathComponent))]
    public class NewPlayerIncentiveRowController : DynamicTaldevexTableItem
    {
        [SerializeField]
        private UIDragScrollView[] DragScrollViewComponents;
        [SerializeField]
        private SharedDictionaryData m_CategoryIconDictionary;
        [SerializeField]
        private UISprite m_RowIcon;



        /// <summary>
        /// The row's table data as a CostModifier.CurrentModifier; null when the data is of any
        /// other type.
        /// </summary>
        public CostModifier.CurrentModifier ItemData
        {
            get
            {
                return Data as CostModifier.CurrentModifier;
            }
        }

        protected override void OnCreate()
        {
            base.OnCreate();
            // The modifier's contextPath gets a leading slash, so a contextPath of abc becomes
            // /abc.
            PathComponent.Path = "/" + ItemData.contextPath;
            // Categories missing from the dictionary fall back to the ui_common_emptysprite
            // sprite.
            m_RowIcon.spriteName = m_CategoryIconDictionary.DictionaryData.GetValueOrElse(ItemData.category, "ui_common_emptysprite");
        }

        protected override void OnReturn()
        {
        }

        /// <summary>
        /// Allow call to destroy when being destroyed by a table
        /// </summary>
        public void Destroy()
        {
        }

        public Context CurrentContext
        {
            get
            {
                // Finds the ContextPathComponent on first use and caches it; the RequireComponent
                // attribute keeps one on the object.
                if (mPathComponent == null)
                {
                    mPathComponent = GetComponent<ContextPathComponent>();
                }
                DebugUtils.Assert(mPathComponent != null, "RosterRowController: Unable to find path component");

                return Context.Root.Get(mPathComponent.FullContextPath);
            }
        }

        public void RefreshControl()
        {
            gameObject.ForceUpdateContext();
        }
    }
}
