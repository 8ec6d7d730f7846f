/*
 * Flyout button whose gold-button press reads the template at hud.bookmarks.lastTarget and, if it
 * is non-empty, asks the root view to locate a fleet of that type.
 */
using UnityEngine;

using Game.Entity;

using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game.UIControllers.HUD
{
    public class BookmarksFlyoutButton : HudFlyoutButton
    {
        public override void OnGoldButtonPressed()
        {
            Context context = Context.Root.Get("hud.bookmarks.lastTarget");
            string type = context.GetValueOrElse("template", string.Empty);
            if (!string.IsNullOrEmpty(type))
            {
                Singleton<RootView>.Inst.LocateSpecificFleetFromType(type);
            }
        }
    }
}
