/*
 * Helpers that describe game items held in Context trees. They pick image path strings for an item
 * by its tag, write type, completedItem and icon entries onto a context, and compute how many more
 * of an item can be held. They also build checked redirects, seed a cost tree and decide whether a
 * fleet type counts as a sector fleet. Most results are strings rather than resolved values:
 * bracketed paths such as "[rootPath]" with a caller-supplied prefix, or redirects that start with
 * ">/" or ">!/". GetCompletedItemSubContextString is shared by CreateSubItemContext and
 * SetupCompleteItmeContext to choose which sub-node completedItem points at.
 */
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;
using Game.Controllers;
using Game.Controllers.Base;

namespace Game.Utils
{
    public static class GameContextUtils
    {
        /// <summary>
        /// Result of GetTypeImageInfo. Every field starts as an empty string, and each ends up
        /// holding a literal file name, the literal count "1", or a path string built from
        /// pathAppend.
        /// </summary>
        public struct ContextImageInfo
        {
            public string ItemRootPath;
            public string ItemIcon;
            public string BlueprintPieces;
            public string BlueprintTotalPieces;
        }

        /// <summary>
        /// Bit values that callers combine with a bitwise or. IgnoreBlueprintImage prefers
        /// finished-item art over blueprint art, UseSmallBoxPath picks boxPath for mystery boxes,
        /// and HandleFormations turns on the Formation branches.
        /// </summary>
        [System.Flags]
        public enum TypeImageInfoFlags
        {
            None = 0,
            IgnoreBlueprintImage = 1,
            UseSmallBoxPath = 2,
            HandleFormations = 4
        }

        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(GameContextUtils));

        /// <summary>
        /// First chooses a root path and icon by itemTag. Then, unless a branch set exitEarly, an
        /// explicit invCategoryData.instanceIconFile can override the icon. pathAppend is joined
        /// directly before the field names, so "prize." with a MysteryBox yields
        /// "[prize.rootPath]".
        /// </summary>
        public static ContextImageInfo GetTypeImageInfo(Context objectContext, string itemTag, string pathAppend = "", TypeImageInfoFlags flags = TypeImageInfoFlags.None)
        {
            bool ignoreBlueprintImage = (flags & TypeImageInfoFlags.IgnoreBlueprintImage) != 0;

            ContextImageInfo info = new ContextImageInfo()
            {
                ItemRootPath = string.Empty,
                ItemIcon = string.Empty,
                BlueprintPieces = string.Empty,
                BlueprintTotalPieces = string.Empty
            };

            // Set by branches whose icon is final, so the instanceIconFile override at the end is
            // skipped for them.
            bool exitEarly = false;

            if (itemTag == "MysteryBox")
            {
                info.ItemIcon = "icon.png";

                if ((flags & TypeImageInfoFlags.UseSmallBoxPath) != 0)
                {
                    // UseSmallBoxPath only swaps the rootPath field for boxPath; the icon stays
                    // icon.png.
                    info.ItemRootPath = StringUtil.EmptyStringBuilder.Append('[').Append(pathAppend).Append("boxPath]").ToString();
                }
                else
                {
                    info.ItemRootPath = StringUtil.EmptyStringBuilder.Append('[').Append(pathAppend).Append("rootPath]").ToString();
                }
            }
            else if (itemTag == "Blueprint")
            {
                // An owner node means the blueprint is a prize entry; its category is looked up
                // under the owner's prizeData by this object's id.
                Context ownerContext = objectContext.Exists("owner") as Context;
                if (ownerContext != null)
                {
                    string cosmeticObject = objectContext.GetValueOrElse("id", string.Empty);
                    Context cosmeticContext = ownerContext.Exists("prizeData." + cosmeticObject) as Context;
                    // If the prize entry is missing or its category matches neither case below,
                    // info keeps its empty strings and only the final instanceIconFile override
                    // can fill the icon.
                    if (cosmeticContext != null)
                    {
                        string cosmeticInvCategoryId = cosmeticContext.GetValueOrElse("invCategoryData.id", string.Empty);
                        if (cosmeticInvCategoryId == "BlueprintFull")
                        {
                            // For a full blueprint whose completed item is a Formation, both piece
                            // fields bind to the same pieces path; otherwise the completed item's
                            // own art is shown.
                            if ((flags & TypeImageInfoFlags.HandleFormations) != 0 && objectContext.GetValueOrElse(pathAppend + "completedItem.tag", string.Empty) == "Formation")
                            {
                                info.ItemRootPath = pathAppend + "type";
                                info.BlueprintPieces = pathAppend + "pieces";
                                info.BlueprintTotalPieces = pathAppend + "pieces";
                            }
                            else
                            {
                                info.ItemRootPath = StringUtil.EmptyStringBuilder.Append('[').Append(pathAppend).Append("completedItem.rootPath]").ToString();
                                info.ItemIcon = "icon.png";
                                exitEarly = true;
                            }
                        }
                        else if (cosmeticInvCategoryId == "Blueprint")
                        {
                            // A partial blueprint prize counts as one piece: BlueprintPieces is
                            // the literal "1", measured against the pieces path.
                            if ((flags & TypeImageInfoFlags.HandleFormations) != 0 && objectContext.GetValueOrElse(pathAppend + "completedItem.tag", string.Empty) == "Formation")
                            {
                                info.ItemRootPath = pathAppend + "type";
                                info.BlueprintPieces = "1";
                                info.BlueprintTotalPieces = pathAppend + "pieces";
                            }
                            else
                            {
                                info.ItemRootPath = StringUtil.EmptyStringBuilder.Append('[').Append(pathAppend).Append("completedItem.rootPath]").ToString();
                                info.ItemIcon = "iconbp.png";
                                exitEarly = true;
                            }
                        }
                    }
                }
                else if ((flags & TypeImageInfoFlags.HandleFormations) != 0 && objectContext.GetValueOrElse(pathAppend + "completedItem.tag", string.Empty) == "Formation")
                {
                    // Without an owner, a Formation blueprint binds the instance's current pieces
                    // against the total pieces.
                    info.ItemRootPath = pathAppend + "type";
                    info.BlueprintPieces = pathAppend + "instance.curPieces";
                    info.BlueprintTotalPieces = pathAppend + "pieces";
                }
                else if (objectContext.GetValueOrElse("finalItemType.tag", string.Empty).Contains("Persistent"))
                {
                    // A finalItemType tag that contains "Persistent" always shows the completed
                    // item with icon.png.
                    info.ItemRootPath = StringUtil.EmptyStringBuilder.Append('[').Append(pathAppend).Append("completedItem.rootPath]").ToString();
                    info.ItemIcon = "icon.png";
                    exitEarly = true;
                }
                else
                {
                    info.ItemRootPath = StringUtil.EmptyStringBuilder.Append('[').Append(pathAppend).Append("completedItem.rootPath]").ToString();

                    int curPieces = objectContext.GetValueOrElse(pathAppend + "instance.curPieces", 0);
                    int totalPieces = objectContext.GetValueOrElse(pathAppend + "pieces", 0);
                    // Missing counts read as 0, so 0 >= 0 counts as complete. For example, 3 of 5
                    // pieces keeps iconbp.png, while 5 of 5 switches to the completed item's icon.
                    ignoreBlueprintImage = ignoreBlueprintImage || curPieces >= totalPieces;
                    if (ignoreBlueprintImage)
                    {
                        {
                        // The completed item's category icon is looked up first without the
                        // prefix, then with pathAppend plus a dot. The bracketed result is a path,
                        // not a file name.
                        if (objectContext.Exists("completedItem.invCategoryData") != null)
                        {
                            info.ItemIcon = "[completedItem.invCategoryData.instanceIconFile]";
                        }
                        else if (objectContext.Exists(pathAppend + ".completedItem.invCategoryData") != null)
                        {
                            info.ItemIcon = StringUtil.EmptyStringBuilder.Append('[').Append(pathAppend).Append("completedItem.invCategoryData.instanceIconFile]").ToString();
                        }
                        else
                            info.ItemIcon = "icon.png";
                        }
                        exitEarly = true;
                    }
                    else
                    {
                        // Both outcomes of the pieces check end early, so the override below can
                        // never replace them.
                        info.ItemIcon = "iconbp.png";
                        exitEarly = true;
                    }
                }
            }
            else if (itemTag == "Formation" && (flags & TypeImageInfoFlags.HandleFormations) != 0)
            {
                // Formation only gets this branch when HandleFormations is set; without it the tag
                // falls through to the final else.
                info.ItemRootPath = pathAppend + "type";
                info.BlueprintPieces = pathAppend + "instance.curPieces";
                info.BlueprintTotalPieces = pathAppend + "pieces";
            }
            else if (itemTag == "Consumable")
            {
                // Consumables are rooted at finalItemType, matching
                // GetCompletedItemSubContextString. Because exitEarly stays false, the override
                // below can still replace the icon chosen here.
                info.ItemRootPath = StringUtil.EmptyStringBuilder.Append('[').Append(pathAppend).Append("finalItemType.rootPath]").ToString();
                var instanceIconFile = objectContext.GetValueOrElse(StringUtil.EmptyStringBuilder.Append(pathAppend).Append("invCategoryData.instanceIconFile").ToString(), string.Empty);
                if (!string.IsNullOrEmpty(instanceIconFile))
                {
                    info.ItemIcon = instanceIconFile;
                }
                else
                {
                    info.ItemIcon = "icon.png";
                }
            }
            else if (itemTag == "Resource" || itemTag == "Coins")
            {
                info.ItemRootPath = StringUtil.EmptyStringBuilder.Append('[').Append(pathAppend).Append("rootPath]").ToString();
                info.ItemIcon = "icon.png";
            }
            else if (itemTag == "ShipTemplateDef")
            {
                // Both fields are bracketed paths, so the template's own icon fields decide the
                // image.
                info.ItemRootPath = StringUtil.EmptyStringBuilder.Append('[').Append(pathAppend).Append("iconRootPath]").ToString();
                info.ItemIcon = StringUtil.EmptyStringBuilder.Append('[').Append(pathAppend).Append("icon]").ToString();
            }
            else if (itemTag == "Hull" || PersistentComponentController.IsTagPersistentComponent(itemTag) || itemTag == "Component" || itemTag == "Weapon")
            {
                // Hulls, weapons, components and any tag that PersistentComponentController
                // accepts all use the object's own rootPath.
                info.ItemRootPath = StringUtil.EmptyStringBuilder.Append('[').Append(pathAppend).Append("rootPath]").ToString();
                info.ItemIcon = "icon.png";
            }
            else if (itemTag == "LootTable")
            {
                info.ItemRootPath = StringUtil.EmptyStringBuilder.Append('[').Append(pathAppend).Append("rootPath]").ToString();
                // A loot table uses its prefixed iconName when non-empty, and otherwise falls back
                // to miniicon.png.
                var instanceIconFile = objectContext.GetValueOrElse(pathAppend + "iconName", string.Empty);
                if (!string.IsNullOrEmpty(instanceIconFile))
                {
                    info.ItemIcon = instanceIconFile;
                }
                else
                {
                    info.ItemIcon = "miniicon.png";
                }
            }
            else if (itemTag == "Module" || itemTag == "GoldMine")
            {
                info.ItemRootPath = StringUtil.EmptyStringBuilder.Append('[').Append(pathAppend).Append("rootPath]").ToString();
                info.ItemIcon = "icon.png";
            }
            else
            {
                // Any other tag is assumed to have a completedItem node.
                info.ItemRootPath = StringUtil.EmptyStringBuilder.Append('[').Append(pathAppend).Append("completedItem.rootPath]").ToString();
                info.ItemIcon = "icon.png";
            }

            if (!exitEarly)
            {
                // Ok, see if there is an explicit invCategoryData.instanceIconFile to check
                string instanceIconFile;
                // The unprefixed key is tried first, and an empty value there still lets the
                // prefixed key be tried. ignoreBlueprintImage here reflects only the flag, because
                // the branch that widens it always ends early.
                if ((objectContext.TryGetValue("invCategoryData.instanceIconFile", out instanceIconFile) && !string.IsNullOrEmpty(instanceIconFile)) ||
                    (objectContext.TryGetValue(pathAppend + "invCategoryData.instanceIconFile", out instanceIconFile) && !string.IsNullOrEmpty(instanceIconFile)))
                {
                    info.ItemIcon = instanceIconFile;
                    if (info.ItemIcon == "iconbp.png" && ignoreBlueprintImage)
                    {
                        info.ItemIcon = "icon.png";
                    }
                }
            }

            return info;
        }

        /// <summary>
        /// Creates a nominal "type" and "completedItem" section of the passed in context
        /// </summary>
        public static void CreateSubItemContext(Context rootContext, string objectType)
        {
            // The ">!" form is the constant redirect, the same prefix CreateRedirect writes when
            // isConstantRedirect is true.
            string objectPath = ">!/objects." + objectType;
            rootContext["type"] = objectPath;

            // type must be written first, because the tag is read back through type.tag straight
            // afterwards.
            string objTag = rootContext.GetValueOrElse("type.tag", string.Empty);
            string completedItemSubString = GetCompletedItemSubContextString(objTag);

            if (string.IsNullOrEmpty(completedItemSubString))
            {
                rootContext["completedItem"] = objectPath;
            }
            else
            {
                // Example: objectType "bp1" with tag Blueprint gives completedItem
                // ">!/objects.bp1.completedItem".
                rootContext["completedItem"] = StringUtil.EmptyStringBuilder.Append(objectPath).Append('.').Append(completedItemSubString).ToString();
            }

            // itemTypeIconPath is only written for MysteryBox, Blueprint, ShipTemplateDef, Hull,
            // Weapon, Component and persistent component tags; other tags leave any existing value
            // in place.
            if (objTag == "MysteryBox")
            {
                rootContext["itemRootPath"] = "[type.rootPath]";
                rootContext["itemIcon"] = "icon.png";
                rootContext["itemTypeIconPath"] = "ui_icons_stat_mysterybox";
            }
            else if (objTag == "Blueprint")
            {
                rootContext["itemRootPath"] = "[completedItem.rootPath]";
                rootContext["itemIcon"] = "iconbp.png";
                rootContext["itemTypeIconPath"] = "ui_icons_feed_blueprint";
            }
            else if (objTag == "Consumable")
            {
                rootContext["itemRootPath"] = "[completedItem.rootPath]";
                // A consumable's icon comes from its type's category data when that is non-empty,
                // and otherwise falls back to icon.png.
                var instanceIconFile = rootContext.GetValueOrElse("type.invCategoryData.instanceIconFile", string.Empty);
                if (!string.IsNullOrEmpty(instanceIconFile))
                {
                    rootContext["itemIcon"] = instanceIconFile;
                }
                else
                {
                    rootContext["itemIcon"] = "icon.png";
                }
            }
            else if (objTag == "Resource" || objTag == "Coins")
            {
                rootContext["itemRootPath"] = "[type.rootPath]";
                rootContext["itemIcon"] = "icon.png";
            }
            else if (objTag == "ShipTemplateDef")
            {
                rootContext["itemRootPath"] = "[type.iconRootPath]";
                rootContext["itemIcon"] = "[type.icon]";
                rootContext["itemTypeIconPath"] = "ui_icons_feed_fleet_manage";
            }
            else
            {
                // Hull, Weapon and Component tags only add a type icon here; their root path and
                // icon are the same as the default.
                if (objTag == "Hull")
                {
                    rootContext["itemTypeIconPath"] = "ui_icons_feed_ship";
                }
                else if (objTag == "Weapon")
                {
                    rootContext["itemTypeIconPath"] = "ui_icons_feed_research";
                }
                else if (objTag == "Component" || PersistentComponentController.IsTagPersistentComponent(objTag))
                {
                    rootContext["itemTypeIconPath"] = "ui_icons_feed_research";
                }

                rootContext["itemRootPath"] = "[completedItem.rootPath]";
                rootContext["itemIcon"] = "icon.png";
            }
        }

        /// <summary>
        /// Names the child node that holds the finished item. An empty string means the object
        /// itself is the completed item, so callers point completedItem at the object directly.
        /// </summary>
        public static string GetCompletedItemSubContextString(string tag)
        {
            switch (tag)
            {
            case "ShipTemplateDef":
            case "Blueprint":
                return "completedItem";
            case "Consumable":
                return "finalItemType";
            default:
                return string.Empty;
            }
        }

        /// <summary>
        /// Current/limit path pairs per tag, in the same order GetRemainingTillMax reads them. The
        /// same static arrays are returned on every call, so writing into one changes all later
        /// results.
        /// </summary>
        private static readonly string[] MAX_BINDS_CONSUMABLE = new string[] { "consumableInstance.count", "softCap" };
        private static readonly string[] MAX_BINDS_BLUEPRINT = new string[] { "instance.curPieces", "pieces" };
        private static readonly string[] MAX_BINDS_RESOURCE = new string[] { "instance.cur", "instance.max" };
        private static readonly string[] MAX_BINDS_DEFAULT = new string[] { "cur", "max" };
        public static string[] GetRemainingTillMaxBindPaths(Context objectContext)
        {
            switch(objectContext.GetValueOrElse("tag", string.Empty))
            {
            case "Consumable":
                return MAX_BINDS_CONSUMABLE;
            case "Blueprint":
                return MAX_BINDS_BLUEPRINT;
            case "Resource":
                return MAX_BINDS_RESOURCE;
            default:
                return MAX_BINDS_DEFAULT;
            }
        }

        /// <summary>
        /// Returns limit minus current, clamped at 0, with missing values read as 0. For example, a
        /// Consumable with count 7 and softCap 10 gives 3, and count 12 gives 0. Only Consumable
        /// reports hasSoftCap as true.
        /// </summary>
        public static int GetRemainingTillMax(Context objectContext, out bool hasSoftCap)
        {
            switch (objectContext.GetValueOrElse("tag", string.Empty))
            {
            case "Consumable":
                int count = objectContext.GetValueOrElse("consumableInstance.count", 0);
                int softCap = objectContext.GetValueOrElse("softCap", 0);
                hasSoftCap = true;
                return Mathf.Max(softCap - count, 0);
            case "Blueprint":
                int curPieces = objectContext.GetValueOrElse("instance.curPieces", 0);
                int pieces = objectContext.GetValueOrElse("pieces", 0);
                hasSoftCap = false;
                return Mathf.Max(pieces - curPieces, 0);
            case "Resource":
                // A Resource without an instance node logs a remote error and returns 0.
                Context resourceInstance = objectContext.Exists("instance") as Context;
                if (resourceInstance != null)
                {
                    int cur = resourceInstance.GetValueOrElse("cur", 0);
                    int max = resourceInstance.GetValueOrElse("max", 0);
                    hasSoftCap = false;
                    return Mathf.Max(max - cur, 0);
                }
                log.Remote("ERROR.GameContextUtils.GetRemainingTillMax", "Resource type '", objectContext.GetValueOrElse("type", string.Empty), "' does not have an instance");
                hasSoftCap = false;
                return 0;
            default:
                int defaultCur = objectContext.GetValueOrElse("cur", 0);
                int defaultMax = objectContext.GetValueOrElse("max", 0);
                hasSoftCap = false;
                return Mathf.Max(defaultMax - defaultCur, 0);
            }
        }

        /// <summary>
        /// Works like CreateSubItemContext, but it reads the existing type value instead of writing
        /// one. It uses the non-constant "&gt;/" redirect, sets no itemTypeIconPath, and picks the
        /// blueprint icon by the quantity held.
        /// </summary>
        public static void SetupCompleteItmeContext(Context rootContext)
        {
            string objectType = rootContext.GetValueOrElse("type", string.Empty);
            string objTag = rootContext.GetValueOrElse("type.tag", string.Empty);

            bool blueprintHasEmergedFromDusk = false;
            if (objTag == "Blueprint")
            {
                int invQuantity = rootContext.GetValueOrElse("quantity", 0);
                int blueprintPieces = rootContext.GetValueOrElse("type.pieces", 0);
                // Holding at least the required pieces shows the finished icon. For example,
                // quantity 4 with type.pieces 4 gives icon.png, and 3 gives iconbp.png; a missing
                // pieces value is 0, so any quantity counts.
                if (invQuantity >= blueprintPieces)
                {
                    blueprintHasEmergedFromDusk = true;
                }
            }

            string completedItemSubString = GetCompletedItemSubContextString(objTag);

            if (string.IsNullOrEmpty(completedItemSubString))
            {
                // The type string is used as the object key, so "bp1" becomes ">/objects.bp1", and
                // ".completedItem" or ".finalItemType" is appended when the tag has a sub-node.
                rootContext["completedItem"] = StringUtil.EmptyStringBuilder.Append(">/objects.").Append(objectType).ToString();
            }
            else
            {
                rootContext["completedItem"] = StringUtil.EmptyStringBuilder.Append(">/objects.").Append(objectType).Append('.').Append(completedItemSubString).ToString();
            }

            if (objTag == "MysteryBox")
            {
                rootContext["itemRootPath"] = "[type.rootPath]";
                rootContext["itemIcon"] = "icon.png";
            }
            else if (objTag == "Blueprint")
            {
                if (blueprintHasEmergedFromDusk)
                {
                    rootContext["itemIcon"] = "icon.png";
                }
                else
                {
                    rootContext["itemIcon"] = "iconbp.png";
                }
                rootContext["itemRootPath"] = "[completedItem.rootPath]";
            }
            else if (objTag == "Consumable")
            {
                rootContext["itemRootPath"] = "[completedItem.rootPath]";
                var instanceIconFile = rootContext.GetValueOrElse("type.invCategoryData.instanceIconFile", string.Empty);
                if (!string.IsNullOrEmpty(instanceIconFile))
                {
                    rootContext["itemIcon"] = instanceIconFile;
                }
                else
                {
                    rootContext["itemIcon"] = "icon.png";
                }
            }
            else if (objTag == "Resource" || objTag == "Coins")
            {
                rootContext["itemRootPath"] = "[type.rootPath]";
                rootContext["itemIcon"] = "icon.png";
            }
            else if (objTag == "ShipTemplateDef")
            {
                rootContext["itemRootPath"] = "[type.iconRootPath]";
                rootContext["itemIcon"] = "[type.icon]";
            }
            else
            {
                rootContext["itemRootPath"] = "[completedItem.rootPath]";
                rootContext["itemIcon"] = "icon.png";
            }
        }

        /// <summary>
        /// Writes into outputContext[outputKey] a redirect to path.value under Context.Root, or
        /// defaultRedirectString when the value is empty or the target node doesn't exist. An empty
        /// path, or a default that starts with neither "&gt;/" nor "&gt;!/", writes nothing and
        /// only logs.
        /// </summary>
        public static void CreateRedirect(string value, string path, Context outputContext, string outputKey, string defaultRedirectString, bool isConstantRedirect)
        {
            // This check runs before the default is validated, so here the default is written
            // exactly as given.
            if (string.IsNullOrEmpty(value))
            {
                // There are a few base data objects that are created with 
                log.Warn("Trying to create redirect with empty value");
                // with any string as long as it has the prefix of a redirect
                outputContext[outputKey] = defaultRedirectString;
                return;
            }
            if (string.IsNullOrEmpty(path))
            {
                log.Remote("GameContextUtils.CreateRedirect.ERROR", "Trying to create redirect with empty path");
                return;
            }
            if (!defaultRedirectString.StartsWith(">/") && !defaultRedirectString.StartsWith(">!/"))
            {
                log.Error("Default redirect string is not a redirect : ", defaultRedirectString, " when redirecting ", path, ".", value, " to ", outputKey);
                log.Remote("GameContextUtils.CreateRedirect.ERROR", "Default redirect string is not a redirect");
                return;
            }

            string realRedirect = StringUtil.EmptyStringBuilder.Append(path).Append('.').Append(value).ToString();
            // Existence is checked using the path without a leading slash; the slash is only added
            // to the stored string.
            Context redirectObject = Context.Root.Exists(realRedirect) as Context;
            if (redirectObject != null)
            {
                // Example: path "objects" with value "ore" stores ">/objects.ore", or
                // ">!/objects.ore" when the redirect is constant.
                if (realRedirect[0] != '/')
                {
                    realRedirect = "/" + realRedirect;
                }
                outputContext[outputKey] = (isConstantRedirect ? ">!" : ">") + realRedirect;
            }
            else
            {
                log.Warn("Attempting to set up a redirect to a node that doesn't exist : ", value, ".", path);
                outputContext[outputKey] = defaultRedirectString;
            }
        }

        /// <summary>
        /// For each main resource type, takes the child node named by its key, sets cost 0 and
        /// points type at that resource's object definition with a constant redirect.
        /// </summary>
        public static void SetupDefaultCostTree(Context context)
        {
            foreach (var internalKey in BaseController.RESOURCE_TYPES_MAIN)
            {
                var resource = context.Get(internalKey);
                resource["cost"] = 0;
                resource["type"] = ">!/objects." + internalKey;
            }
        }

        /// <summary>
        /// Any non-empty findTargetOverride decides the answer on its own: "Planet" means not a
        /// sector fleet, and any other value means it is.
        /// </summary>
        public static bool IsSectorFleet(string type, int level)
        {
            string overrideType = Context.Root.GetValueOrElse(StringUtil.EmptyStringBuilder.Append("objects.").Append(type).Append(".findTargetOverride").ToString(), string.Empty);

            if (!string.IsNullOrEmpty(overrideType))
            {
                // Default behavior is honored if overrideType is set, unless we find it is targeting a planet.
                if (overrideType == "Planet")
                {
                    return false;
                }
                return true;
            }

            // Ok, figure out if this is grind, vsec or event
            string lowerType = type.ToLower();
            int minLevelForSector;
            if (lowerType.Contains("event"))
            {
                minLevelForSector = Context.Root.GetValueOrElse("global.vars.minEventSectorFleetLevel", 0);
            }
            else if (lowerType.Contains("vsec"))
            {
                minLevelForSector = Context.Root.GetValueOrElse("global.vars.minVSecSectorFleetLevel", 0);
            }
            else
            {
                minLevelForSector = Context.Root.GetValueOrElse("global.vars.minGrindSectorFleetLevel", 0);
            }

            // Example: type "Vsec_Raider" at level 12 with minVSecSectorFleetLevel 10 is a sector
            // fleet, but at level 9 it is not. A missing threshold is 0, so every level qualifies.
            return level < minLevelForSector ? false : true;
        }
    }
}
