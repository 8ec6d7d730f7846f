/*
 * Drives one prize button in a list of civil-war prizes. When the list creates the item, OnCreate
 * treats the item's data as a context path and points the path component at it. It then writes
 * derived keys into that context: an event-active flag read from the matching civil-war
 * controller, and prize and text theme paths. Each theme path falls back to the default redirect
 * when no theme is named or the named one does not exist. Clicks go back to the owning table with
 * the same path, and Select and Deselect copy the selection onto every assigned multi-state
 * button.
 */
using Lib.Core;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.CivilWar
{
	public class WarPrizeButtonController : DynamicTaldevexTableItem
	{
        #region PRIZE THEME
        private const string DEFAULT_PRIZE_THEME = "CIV_PRIZE_THEME_DEFAULT";
        private const string PRIZE_THEME_ROOT_PATH = "dialog.civilWarPrizeTheme";
        private const string PRIZE_THEME_DEFAULT_REDIRECT = ">!/dialog.civilWarPrizeTheme.CIV_PRIZE_THEME_DEFAULT";
        #endregion

        #region PRIZE TEXT THEME
        private const string DEFAULT_PRIZE_TEXT_THEME = "CIV_PRIZE_THEME_DEFAULT";
        private const string PRIZE_TEXT_THEME_ROOT_PATH = "dialog.civilWarPrizeTextTheme";
        private const string PRIZE_TEXT_THEME_DEFAULT_REDIRECT = ">!/dialog.civilWarPrizeTextTheme.CIV_PRIZE_THEME_DEFAULT";
        #endregion

        /// <summary>
        /// These buttons have their Selected flag set to follow this item's selection. Null slots
        /// in the array are skipped.
        /// </summary>
        [SerializeField]
		private UIControllers.Common.MultiStateButton.MultiStateButton[] m_MultiStateButtons;

        #region DynamicListItem
        protected override void OnCreate()
        {
            base.OnCreate();

            // Data must be a string context path. The same value keys the context read below and
            // is handed back to the table on click.
            PathComponent.Path = (string)Data;
            
            string pathName = (string)Data;
                      
            Context dataContext = Context.Root.Get(pathName);
            
            // The war id is the third segment from the end. For "a.b.c.d" there are four segments,
            // so tableKey is "b". With three or fewer segments it stays "-1".
            string[] pathTokens = pathName.Split('.');
            int level = pathTokens.Length;
            string tableKey = "-1";
            if (level > 3)
            {
                tableKey = pathTokens[level - 3];
            }

            global::Game.Controllers.Base.CivilWarController civWarController = Lib.Core.Utils.Singleton<global::Game.Entity.RootView>.Inst.GetCivilWarById(tableKey);
            // When no war matches, eventActive keeps whatever value the context already had.
            if (civWarController != null)
            {
                // The flag runs opposite to the query-delay state: it is 0 once the delay is
                // complete and 1 while it is still running.
                if (civWarController.IsQueryDelayComplete)
                {
                    dataContext["eventActive"] = 0;
                }
                else
                {
                    dataContext["eventActive"] = 1;
                }
            }

            //THEME
            string themeName = dataContext.GetValueOrElse("theme",
                string.Empty);

            string prizeText = dataContext.GetValueOrElse("text",
                                    string.Empty);

            // A missing or empty theme uses the default redirect. A named theme is used only if
            // its node exists under dialog.civilWarPrizeTheme, written in the same '>!/'-prefixed
            // form as the default. For example, theme "gold" yields
            // ">!/dialog.civilWarPrizeTheme.gold" only when that node exists.
            if (string.IsNullOrEmpty(themeName))
            {
                dataContext["prizeTheme"]
                    = PRIZE_THEME_DEFAULT_REDIRECT;
            }
            else
            {
                string prizeTheme = StringUtil.EmptyStringBuilder
                    .Append(PRIZE_THEME_ROOT_PATH).Append('.').Append(themeName).ToString();

                Context themeContext = Context.Root.Exists(prizeTheme) as Context;

                if (themeContext != null)
                {
                    dataContext["prizeTheme"]
                        = StringUtil.EmptyStringBuilder.Append(">!/").Append(prizeTheme).ToString();
                }
                else
                {
                    dataContext["prizeTheme"]
                        = PRIZE_THEME_DEFAULT_REDIRECT;
                }
            }

            //TEXT
            if (string.IsNullOrEmpty(prizeText))
            {
                dataContext["textTheme"]
                    = PRIZE_TEXT_THEME_DEFAULT_REDIRECT;
            }
            else
            {
                // The text theme is resolved the same way, keyed by the "text" value under
                // dialog.civilWarPrizeTextTheme, with the text default redirect as fallback.
                string textTheme = StringUtil.EmptyStringBuilder
                    .Append(PRIZE_TEXT_THEME_ROOT_PATH).Append('.').Append(prizeText).ToString();

                Context themeContext = Context.Root.Exists(textTheme) as Context;

                if (themeContext != null)
                {
                    dataContext["textTheme"]
                        = StringUtil.EmptyStringBuilder.Append(">!/").Append(textTheme).ToString();
                }
                else
                {
                    dataContext["textTheme"]
                        = PRIZE_TEXT_THEME_DEFAULT_REDIRECT;
                }
            }
        }

        public void OnButtonClicked()
        {
            // The path is passed twice, as the item data and as its string form.
            mTable.OnItemClicked(Data, (string)Data);
        }

        private void SetSelectedState(bool selected)
        {
            foreach (UIControllers.Common.MultiStateButton.MultiStateButton button in m_MultiStateButtons)
            {
                if (button != null)
                {
                    button.Selected = selected;
                }
            }
        }

        public override void Select()
        {
            // Base selection runs first, then the visual state of the buttons is updated.
            base.Select();
            SetSelectedState(true);
        }

        public override void Deselect()
        {
            base.Deselect();
            SetSelectedState(false);
        }
        #endregion
    }
}
