using System;
using System.Collections.Generic;
using System.Text;
using Game.Controllers;
using Game.Controllers.Base;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.GameData;

namespace Game.UIControllers.TBar.Components
{
    /// <summary>
    /// Container for the category or tab that appears in the tbar. Each GenericCategory is a different tab; e.g. Guns, Engines, etc.
    /// </summary>
    /// <remarks>
    /// Most of the Properties are only differentiable at a GenericCategory level. If you wanted them at an individual category level, they can be extracted from each item context.
    /// The main purpose of this object is to store information for the individual item ControllerContexts.
    /// </remarks>
    public class GenericCategory : SyviTia
    {
        #region Members
        /// <summary>
        /// Upper bound on level suffixes tried in the icon search; the two-digit format covers 00
        /// to 98.
        /// </summary>
        private const int m_MaxLevel = 99;
        private System.Collections.Generic.List<BaseObjectController> mItemContexts;
        private System.Collections.Generic.List<string> mItemContextStrings;
        private string mCategory;
        private string mIconContext;
        private TBarHelper.CATEGORY_FILTERS mTabGroup;
        private static Logger log = Log.GetLoggerForClass(typeof(GenericCategory));
        #endregion

        /// <summary>
        /// Called when [new context string added].
        /// </summary>
        /// <remarks>
        /// Called when an item context string has been added to context string's collection.
        /// </remarks>
        public event Action<string> OnNewContextStringAdded;

        /// <summary>
        /// Called when new controller added.
        /// </summary>
        /// <remarks>
        /// Called when a controller object has been added to controller objects's collection.
        /// </remarks>
        public event Action<BaseObjectController> OnNewControllerAdded;

        /// <summary>
        /// Gets the category.
        /// </summary>
        /// <remarks>
        /// The name of this category.
        /// This is embedded in the category UI element. From common practice, it is the same as the categories Uri context.
        /// e.g. $Guns has a category of Guns.
        /// </remarks>
        public string Category
        {
            get { return mCategory; }
        }


        public string IconContext
        {
            get
            {
                return mIconContext;
            }
        }
        
        /// <summary>
        /// Gets the item controllers.
        /// </summary>
        public BaseObjectController[] ItemControllers
        {
            // Returns a copy, so changes to the array do not affect the category; null until the
            // first controller is added.
            get { return mItemContexts == null ? null : mItemContexts.ToArray(); }
        }
        
        /// <summary>
        /// Gets the item contexts.
        /// </summary>
        /// <remarks>
        /// The array of uri Level Contexts (not Controller Level) for this category.
        /// </remarks>
        public string[] ItemContexts
        {
            get { return mItemContextStrings == null ? null : mItemContextStrings.ToArray(); }
        }

        public TBarHelper.CATEGORY_FILTERS TabGroup
        {
            get { return this.mTabGroup; }
            set { this.mTabGroup = value; }
        }
        
        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public void Init(string category)
        {
            mCategory = category;
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public void Init(string category, string iconContext)
        {
            mCategory = category;
            mIconContext = iconContext;
        }

        /// <summary>
        /// Adds the item context.
        /// </summary>
        /// <remarks>
        /// Registers (or Associates) a Controller (that handles the division of groups of items) by placing it in a collection.
        /// Also triggers an event to notify any listening subscribers that a controller has been added.
        /// </remarks>
        /// <param name="s">Associated Context Controller.</param>
        public void AddItemContext(BaseObjectController s)
        {
            if (this.mItemContexts == null)
            {
                this.mItemContexts = new List<BaseObjectController>();
            }
            // Duplicates are ignored and raise no event.
            if (this.mItemContexts.Contains(s))
            {
                return;
            }
            this.mItemContexts.Add(s);
            if (this.OnNewControllerAdded != null)
            {
                this.OnNewControllerAdded(s);
            }
        }

        /// <summary>
        /// Adds the item context string.
        /// </summary>
        /// <remarks>
        /// Registers (or Associates) a Level uri context string by placing it in a collection.
        /// Also triggers an event to notify any listening subscribers that a context string has been added.
        /// </remarks>
        /// <param name="s">Associated Context uri string.</param>
        public void AddItemContextString(string s)
        {
            if (this.mItemContextStrings == null)
            {
                this.mItemContextStrings = new List<string>();
            }
            if (this.mItemContextStrings.Contains(s))
            {
                return;
            }
            this.mItemContextStrings.Add(s);
            if (this.OnNewContextStringAdded != null)
            {
                this.OnNewContextStringAdded(s);
            }
        }

        public bool ItemContextExist(string s)
        {
            return this.mItemContextStrings != null && this.mItemContextStrings.Contains(s);
        }

        public bool ItemContextExist(BaseObjectController s)
        {
            return this.mItemContexts != null && this.mItemContexts.Contains(s);
        }
        /// <summary>
        /// Adds the item context string.
        /// </summary>
        /// <remarks>
        /// Registers (or Associates) a Level uri context (that will be handled by a Controller class that handles the division of groups of items) by placing it in a collection.
        /// If this category has no icon context yet, the first existing "objects" level of this category is used as the icon context.
        /// </remarks>
        /// <param name="s">String representation of a Level uri context</param>
        /// <param name="level">Level of the item; not used when searching for the icon context.</param>
        public void AddItemContextString(string s, int level)
        {
            // Checked here as well, so a duplicate does not start the icon search.
            if (this.mItemContextStrings != null && this.mItemContextStrings.Contains(s))
            {
                return;
            }
            this.AddItemContextString(s);
            // The icon is chosen only once: the first item added without an icon sets it, and
            // later calls keep it.
            if (string.IsNullOrEmpty(this.mIconContext))
            {
                string icContext = string.Empty;
                Context objectsContext = Context.Root.Get("objects");
                StringBuilder builder = new StringBuilder(this.mCategory).Append('_');
                int orgLen = builder.Length;
                for (int i = 0; i < m_MaxLevel; ++i)
                {
                    // Builds names such as "Guns_00", "Guns_01" and so on by reusing the prefix;
                    // the first one that exists under "objects" is used.
                    string hexString = builder.AppendAndReset(i.ToString(@"00"), orgLen);
                    var tempCo = objectsContext.Exists(hexString) as Context;
                    if (tempCo != null)
                    {
                        icContext = hexString;
                        break;
                    }
                }
                if (!string.IsNullOrEmpty(icContext))
                {
                    this.mIconContext = StringUtil.EmptyStringBuilder.Append("objects.").Append(icContext).ToString();
                }
                else
                {
                    log.Error("Failed to find an appropriate level for ", this.mCategory, " when searching through all potential levels in context. Failed for item type: ", s);
                    log.Remote("ERROR.GenericCategory.AddItemContextString", "Failed to find an appropriate level for category.");
                }
            }
        }

        /// <summary>
        /// Removes the item context.
        /// </summary>
        /// <param name="s">Associated Context Controller.</param>
        public void RemoveItemContext(BaseObjectController s)
        {
            // Throws if no item was ever added, since the list is created lazily.
            this.mItemContexts.Remove(s);
        }

        /// <summary>
        /// Removes the item context string.
        /// </summary>
        /// <param name="s">Associated Context uri string.</param>
        public void RemoveItemContextString(string s)
        {
            this.mItemContextStrings.Remove(s);
        }
    }
}
