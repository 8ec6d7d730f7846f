/*
 * Answers research questions for the current base. It lazily builds a map from tech-type string to
 * the research-lab module that serves it, and turns UI slot types and item paths into the
 * tech-type strings used as keys. It also lists research items per tech type, rewrites item paths
 * into research context paths, and checks whether a research entry fits the current platform and
 * tech version. The lab lookups always call InitResearchLabs first, and the map may stay null when
 * no base is loaded.
 */
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers.TBar.Components;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using System;
using System.Collections.Generic;
using UnityEngine;


public sealed class ResearchHelper : Singleton<ResearchHelper>
{
    /// <summary>
    /// Keyed by each lab's "type.techType" value. An entry drops out when its module is disposed.
    /// </summary>
    Dictionary<string, ModuleController> mResearchLabs;

    public ResearchHelper()
    {
    }

    public override void Dispose()
    {
        if (null != mResearchLabs)
        {
            mResearchLabs.Clear();
            mResearchLabs = null;
        }

        base.Dispose();
    }

    private void InitResearchLabs()
    {
        // The map is rebuilt when it is missing or empty. Once every lab has been disposed, the
        // next lookup scans the base again.
        if (null == mResearchLabs || mResearchLabs.Count == 0)
        {
            if (RootView.Inst.BaseControl == null)
            {
                // With no base loaded the map stays null, and both lookup methods then return
                // null.
                return;
            }

            mResearchLabs = new Dictionary<string, ModuleController>();

            ModuleController[] modules = RootView.Inst.BaseControl.FindAllObjectsOf<ModuleController>();
            for (int i = 0; i < modules.Length; ++i)
            {
                string category;
                ModuleController module = modules[i];
                Context moduleContext = Context.Root.Get(module.FullContextStr);
                if (moduleContext.TryGetValue("type.category", out category) && !string.IsNullOrEmpty(category) && category == "research")
                {
                    // Edit-mode copies of research modules are skipped so that only live labs are
                    // registered.
                    if ((module is EditModuleController))
                    {
                        continue;
                    }

                    string techType;
                    if (moduleContext.TryGetValue("type.techType", out techType) && !string.IsNullOrEmpty(techType))
                    {
                        // Dictionary.Add throws if two research modules report the same tech type.
                        mResearchLabs.Add(techType, module);

                        Action<ObjectController> OnDisposing = null;
                        // The handler removes the entry only if it still maps to this same module.
                        // It then unsubscribes itself, so a stale handler cannot evict a lab
                        // registered later for the same tech type.
                        OnDisposing = (ObjectController o) =>
                        {
                            if (mResearchLabs != null)
                            {
                                ModuleController m;
                                if (mResearchLabs.TryGetValue(techType, out m) && m != null)
                                {
                                    if (m == o)
                                    {
                                        if (OnDisposing != null)
                                        {
                                            o.OnDisposing -= OnDisposing;
                                        }

                                        mResearchLabs.Remove(techType);
                                    }
                                }
                            }

                            OnDisposing = null;
                        };

                        module.OnDisposing += OnDisposing;
                    }
                }
            }
        }
    }

    public string[] GetAllLevelsOfItem(string itemPath)
    {
        List<string> natLevels = new List<string>();
        string tech = GetTechTypeForItem(itemPath);

        if( !string.IsNullOrEmpty(tech))
        {
            // Strips "objects." and then any trailing run of '0' and '1' characters. For example,
            // "objects.Plate01" becomes "Plate". Every research item whose name contains that stem
            // is returned with "objects." put back in front.
            string partName = StringUtil.EmptyStringBuilder.Append(itemPath).Replace("objects.", string.Empty).ToString();
            partName = partName.TrimEnd("01".ToCharArray());

            string[] natParts = GetResearchItemsForTechType(tech);
            if (natParts != null)
            {
                for (int i = 0; i < natParts.Length; i++)
                {
                    if (natParts[i].Contains(partName))
                    {
                        string fullName = StringUtil.EmptyStringBuilder.Append("objects.").Append(natParts[i]).ToString();
                        natLevels.Add(fullName);
                    }
                }
            }
        }

        return natLevels.ToArray();
    }

    public ModuleController GetResearchLabForSlotType(TBarHelper.SLOT_TYPE slotType)
    {                
        InitResearchLabs();

        if (null != mResearchLabs)
        {
            string tech = this.GetTechTypeForSlot(slotType);

            // An unmapped slot yields an empty tech string, which is not a key, so this path
            // returns null.
            if (mResearchLabs.ContainsKey(tech))
            {
                return mResearchLabs[tech];
            }

            return null;
        }

        return null;
    }

    public string GetTechTypeForSlot(TBarHelper.SLOT_TYPE slotType)
    {
        TBarHelper.CATEGORY_FILTERS tabGroup = TBarHelper.TabGroupFromSlotType(slotType);
        switch(tabGroup)
        {
            case TBarHelper.CATEGORY_FILTERS.Armor:
                return "NAL";

            case TBarHelper.CATEGORY_FILTERS.Shields:
            // Shields and Special share one lab type.
            case TBarHelper.CATEGORY_FILTERS.Special:
                return "TAL";

            case TBarHelper.CATEGORY_FILTERS.Weapons:
                return "WEL";

            default:
                DebugUtils.Assert(false, "No Lab for Slot Type ", slotType);
                return string.Empty;
        }
    }

    public string GetTechTypeForItem(string item)
    {
        Context itemContext;
        // A path that contains "objects" anywhere is used as-is. Otherwise the item is treated as
        // a bare name under "/objects.".
        if(item.Contains("objects"))
        {
            itemContext = Context.Root.Get(item);
        }
        else
        {
            itemContext = Context.Root.Get(StringUtil.EmptyStringBuilder.Append("/objects.").Append(item).ToString());
        }

        string tech;
        if (itemContext.TryGetValue("techType", out tech))
        {
            if (!string.IsNullOrEmpty(tech))
            {
                return tech;
            }
        }

        // Both a missing "techType" value and an empty one come back as string.Empty, never null.
        return string.Empty;
    }

    public ModuleController GetResearchLabForItem(string item)
    {
        InitResearchLabs();

        string tech = GetTechTypeForItem(item);
        if (!string.IsNullOrEmpty(tech) && null != mResearchLabs)
        {
            if (mResearchLabs.ContainsKey(tech))
            {
                return mResearchLabs[tech];
            }

            return null;
        }
        return null;
    }

    public string[] GetResearchItemsForTechType(string type)
    {
        if (type == "NAL")
        {
            return RootView.Inst.NALResearchItems();
        }
        else if (type == "TAL")
        {
            return RootView.Inst.TALResearchItems();
        }
        else if (type == "WEL")
        {
            return RootView.Inst.WELResearchItems();
        }

        // Any tech type other than the three known strings, including the empty one, gives null
        // rather than an empty array.
        return null;
    }   

    public string GetResearchContext(string path)
    {
        // Paths that already carry the RES prefix are returned unchanged.
        if (path.StartsWith("RES") || path.StartsWith("objects.RES") || path.StartsWith("/objects.RES"))
        {
            return path;
        }
        else if (path.StartsWith("objects") || path.StartsWith("/objects"))
        {                        
            // "objects.Gun" becomes "objects.RES_Gun", and "/objects.Gun" becomes
            // "/objects.RES_Gun". Replace affects every occurrence of "objects." in the path.
            path = path.Replace("objects.", "objects.RES_");
            return path;
        }
        else
        {
            // A bare name such as "Gun" becomes "/objects.RES_Gun".
            return StringUtil.EmptyStringBuilder.Append("/objects.RES_").Append(path).ToString();
        }
    }

    /// <summary>
    /// An empty platform and a tech version of -1 mean the current platform and the base's
    /// "instances.base.GameFeatures.tech" value, which falls back to 0. A key missing from the
    /// research context never causes rejection.
    /// </summary>
    public bool ValidTechVersion(Context researchContext, string platform = "", int currentTechVersion = -1)
    {
        if (string.IsNullOrEmpty(platform))
        {
            platform = RootView.Inst.PlatformComms.PlatformType.ToString();
        }

        if (currentTechVersion == -1)
        {
            currentTechVersion = Context.Root.GetValueOrElse("instances.base.GameFeatures.tech", 0);
        }

        string platformList;
        if (researchContext.TryGetValue("platforms", out platformList))
        {
            if (!string.IsNullOrEmpty(platformList))
            {
                // The platform list is matched as a substring rather than split into entries.
                if (!platformList.Contains(platform))
                {
                    return false;
                }
            }
        }

        int techVersion;
        if (researchContext.TryGetValue("techVersion", out techVersion))
        {
            // Example: an entry with techVersion 3 is rejected while the current tech version is
            // 2, and accepted from 3 upward.
            if (currentTechVersion < techVersion)
            {
                return false;
            }
        }

        string dependsOn;
        if (researchContext.TryGetValue("dependsOn", out dependsOn))
        {
            if (dependsOn.Contains("Unobtainium"))
            {
                return false;
            }
        }

        return true;
    }
}
