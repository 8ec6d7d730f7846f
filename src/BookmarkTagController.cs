/*
 * Tracks which fleet-template bookmark tag is the current target in the HUD node at
 * hud.bookmarks.lastTarget. A tag learns its template when the "obj" property arrives. It then
 * decides whether to become the target from a pending static request, the saved client setting or
 * an empty HUD slot. SetTarget copies the tag's data into the HUD node and, when saving, stores
 * the tag's Id in the setting. The static SetAsTarget selects an existing tag, or asks the server
 * for a new one and records PendingSelectedType so that the new tag selects itself once its
 * template arrives.
 */
using System;
using Lib.Core.Utils;
using Lib.Engine;
using Lib.Engine.GameData;
using Lib.Core;
using Lib.Engine.ClientSettings;
using Game.Entity;
using Game.Controllers;
using Game.Controllers.Base;

public class BookmarkTagController : BaseBookmarkController
{
    public const string BOOKMARK_HUD_PATH = "hud.bookmarks.lastTarget";
    private string typeName = string.Empty;

    /// <summary>
    /// Shared by all instances. SetAsTarget sets it when no tag of the requested type exists yet,
    /// and SetTarget clears it once the matching tag becomes the target.
    /// </summary>
    public static string PendingSelectedType = string.Empty;

    public string Type
    {
        get
        {
            return typeName;
        }
    }

    public override void Dispose()
    {
        // Clears the HUD template only when it still names this tag's type, so disposing a tag
        // that is not the target leaves another tag's selection in place.
        var hudLastTarget = Context.Root.Get(BOOKMARK_HUD_PATH);
        if (hudLastTarget.GetValueOrElse("template", string.Empty) == typeName)
        {
            hudLastTarget["template"] = string.Empty;
        }
        base.Dispose();
    }

    public override void OnBasePropertySet(string name, object value)
    {
        base.OnBasePropertySet(name, value);
        if (name == "obj")
        {
            var template = Context.Root.Exists("objects." + value.ToString()) as Lib.Engine.GameData.Context;
            // Only objects whose tag is FleetTemplate count as bookmark types; for any other value
            // typeName stays empty and no target selection happens.
            if (template != null && template.GetValueOrElse("tag", string.Empty) == "FleetTemplate")
            {
                CurrentContext["level"] = template.GetValueOrElse("rank", 0);
                CurrentContext["name"] = template.GetValueOrElse("theme.name", string.Empty);
                CurrentContext["template"] = ">!/objects." + value.ToString();
                typeName = value.ToString();

                var hudLastTarget = Context.Root.Get(BOOKMARK_HUD_PATH);
                
                int setting = 0;
                Singleton<ClientSettingsManager>.Inst.TryGetSetting("interface.bookmarktagbutton", out setting);

                // Selection order: a pending request for this type wins. Otherwise, with no saved
                // setting (0) and an empty HUD template, this tag claims the slot. Otherwise the
                // tag whose Id matches the saved setting restores itself without saving again,
                // e.g. a saved 42 compared as "42" reselects the tag with Id "42".
                if (PendingSelectedType == typeName)
                {
                    SetTarget(true);
                }
                else if (setting == 0 && string.IsNullOrEmpty(hudLastTarget.GetValueOrElse("template", string.Empty)))
                {
                    SetTarget(true);
                }
                else if (setting.ToString() == Id)
                {
                    SetTarget(false);
                }
            }
        }
    }

    public bool TypeExists()
    {
        var template = Context.Root.Exists("objects." + CurrentContext.GetValueOrElse("obj", string.Empty)) as Lib.Engine.GameData.Context;
        return template != null;
    }

    public void SetTarget(bool save)
    {
        var hudLastTarget = Context.Root.Get(BOOKMARK_HUD_PATH);
        if (PendingSelectedType == typeName)
        {
            PendingSelectedType = string.Empty;
        }
        hudLastTarget["template"] = typeName;
        hudLastTarget["type"] = ">!/objects." + typeName;
        hudLastTarget["name"] = CurrentContext.Process("[name]");
        hudLastTarget["level"] = CurrentContext.GetValueOrElse("level", 0);
        if (save == true)
        {
            // Id must parse as an integer because it is stored as the setting number that
            // OnBasePropertySet later compares as a string.
            Singleton<ClientSettingsManager>.Inst.SetSetting("interface.bookmarktagbutton", int.Parse(this.Id));
            if (Singleton<RootView>.Inst.HudController != null)
            {
                Singleton<RootView>.Inst.HudController.OpenFlyout("bookmarks");
            }
        }
    }

    /// <summary>
    /// Searches only tags already under the base control. If none has this type and addIfNotFound
    /// is true, the request goes out with 0 when on a planet and 1 otherwise, and the new tag
    /// selects itself through PendingSelectedType.
    /// </summary>
    public static void SetAsTarget(string fleetType, bool isOnPlanet, bool addIfNotFound = true)
    {
        if (Singleton<RootView>.Inst.BaseControl == null)
            return;
        foreach (var bookmarkTag in Singleton<RootView>.Inst.BaseControl.FindAllObjectsOf<BookmarkTagController>())
        {
            if (bookmarkTag.Type == fleetType)
            {
                bookmarkTag.SetTarget(true);
                return;
            }
        }
        if (addIfNotFound)
        {
            PendingSelectedType = fleetType;
            Singleton<RootView>.Inst.BaseComms.BookmarkTag(fleetType, isOnPlanet ? 0 : 1);
        }
    }

    public static bool BookmarkExists(string fleetType)
    {
        if (Singleton<RootView>.Inst.BaseControl == null)
            return false;
        foreach (var bookmarkTag in Singleton<RootView>.Inst.BaseControl.FindAllObjectsOf<BookmarkTagController>())
        {
            if (bookmarkTag.Type == fleetType)
            {
                return true;
            }
        }
        return false;
    }
}
