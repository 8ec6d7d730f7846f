/*
 * Reads an item's game-data context and describes what the item depends on. GetDependencies splits
 * the comma-separated dependsOn value, classifies the first entry as a research or blueprint
 * requirement to set a state, and lists each requirement it can find with its tag.
 * GetBlueprintState and GetBlueprintStateFromInstance derive only the blueprint piece state.
 * DependencyData, RequirementData and DependencyObjectState carry the results.
 */
using Lib.Core.Logging;
using Lib.Engine.GameData;
using System;
using System.Collections.Generic;

namespace Game.Utils
{
    public static class DependencyUtils
    {
        private static readonly Logger log = Log.GetLoggerForClass(typeof(DependencyUtils));

        /// <summary>
        /// When the context cannot be found, returns an empty result with Default state and
        /// CanBuild false rather than null.
        /// </summary>
        public static DependencyData GetDependencies(string typeContext)
        {
            List<RequirementData> requirementDataList = new List<RequirementData>();
            DependencyObjectState state = DependencyObjectState.Default;
            string primaryRequirementContextString = string.Empty;
            Context typeContextObj = ContextUtils.GetObjectContextFromStr(ContextUtils.GetObjectContextStringFromStr(typeContext));
            if (typeContextObj == null)
            {
                log.Warn("Unable to find context: ", typeContext);
                DependencyData logFailedData = new DependencyData();
                logFailedData.Tag = string.Empty;
                logFailedData.RequirementsData = requirementDataList;
                logFailedData.State = state;
                logFailedData.CanBuild = false;
                logFailedData.PrimaryRequirementContextString = primaryRequirementContextString;
                return logFailedData;
            }

            string tag = typeContextObj.GetValueOrElse("tag", string.Empty);
            // Empty entries are dropped, so "a,,b" gives two entries and a missing dependsOn gives
            // none.
            string[] dependsOn = typeContextObj.GetValueOrElse("dependsOn", string.Empty).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            // Tech and Blueprint items themselves skip the primary-requirement check and keep
            // Default state.
            if (tag != "Tech" && tag != "Blueprint")
            {
                if (dependsOn.Length >= 1)
                {
                    // The first entry is the primary requirement; its context string is recorded
                    // even when its tag matches neither case below.
                    Context primaryRequirementContextObj = ContextUtils.GetObjectContextFromStr(dependsOn[0]);
                    if (primaryRequirementContextObj != null)
                    {
                        string primaryRequirementTag = primaryRequirementContextObj.GetValueOrElse("tag", string.Empty);
                        primaryRequirementContextString = ContextUtils.GetObjectContextStringFromStr(dependsOn[0]);
                        if (primaryRequirementTag == "Tech")
                        {
                            string dependsOn0Type = primaryRequirementContextObj.GetValueOrElse("researchItem.type", string.Empty);
                            string type = typeContextObj.GetValueOrElse("type", string.Empty);
                            // When the tech researches this item's type, the requirements listed
                            // become the tech's own dependencies instead of the tech itself.
                            if (dependsOn0Type == type)
                            {
                                dependsOn = primaryRequirementContextObj.GetValueOrElse("dependsOn", string.Empty).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                                int canBuild = primaryRequirementContextObj.GetValueOrElse("cb", 0);
                                int currentLevel = primaryRequirementContextObj.GetValueOrElse("cur", 0);
                                // cb 1 takes precedence over cur 1; with neither, the state stays
                                // Default.
                                if (canBuild == 1)
                                {
                                    state = DependencyObjectState.Researchable;
                                }
                                else if (currentLevel == 1)
                                {
                                    state = DependencyObjectState.Researched;
                                }
                            }
                        }
                        else if (primaryRequirementTag == "Blueprint")
                        {
                            int curPieces = primaryRequirementContextObj.GetValueOrElse("instance.curPieces", 0);
                            int totalPieces = primaryRequirementContextObj.GetValueOrElse("pieces", 0);
                            // Example: 0 of 5 pieces is undiscovered, 3 of 5 unfinished and 5 of 5
                            // completed; found pieces with a total of 0 also count as completed.
                            if (curPieces == 0)
                            {
                                state = DependencyObjectState.UndiscoveredBlueprint;
                            }
                            else if (curPieces < totalPieces)
                            {
                                state = DependencyObjectState.UnfinishedBlueprint;
                            }
                            else
                            {
                                state = DependencyObjectState.CompletedBlueprint;
                            }
                        }
                    }
                }
            }

            // Entries that give no context string, or whose context is not found under Root, are
            // skipped.
            for (int dependsOnIndex = 0; dependsOnIndex < dependsOn.Length; dependsOnIndex++)
            {
                string requirementsContextStr = ContextUtils.GetObjectContextStringFromStr(dependsOn[dependsOnIndex]);
                if (!string.IsNullOrEmpty(requirementsContextStr))
                {
                    Context requirementContext = Context.Root.Exists(requirementsContextStr) as Context;
                    if (requirementContext == null)
                    {
                        continue;
                    }
                    string requirementDetails = string.Empty;
                    string requirementTag = requirementContext.GetValueOrElse("tag", string.Empty);
                    if (requirementTag == "Tech")
                    {
                        // Details is "researchItem" only for tech requirements and empty
                        // otherwise.
                        requirementDetails = "researchItem";
                    }
                    else if (requirementTag == "Blueprint")
                    {
                        string requirementBlueprintTypeContext = requirementContext.GetValueOrElse("completedItem.type", string.Empty);
                        // A blueprint that completes a different type than this item keeps its
                        // entry but loses its tag.
                        if (requirementBlueprintTypeContext != typeContextObj.GetValueOrElse("type", string.Empty))
                        {
                            requirementTag = string.Empty;
                        }
                    }
                    requirementDataList.Add(new RequirementData { Tag = requirementTag, Details = requirementDetails, Context = requirementsContextStr });
                }
            }
            
            return new DependencyData()
            {
                Tag = tag,
                RequirementsData = requirementDataList,
                State = state,
                CanBuild = typeContextObj.GetValueOrElse("cb", 0) == 1,
                PrimaryRequirementContextString = primaryRequirementContextString
            };
        }
        /// <summary>
        /// The instance's type.type value names its type context.
        /// </summary>
        public static DependencyObjectState GetBlueprintStateFromInstance(Context instanceContext)
        {
            return GetBlueprintState(instanceContext.GetValueOrElse("type.type", string.Empty));
        }

        /// <summary>
        /// Only the first dependsOn entry is checked; if it cannot be found, Default is returned.
        /// </summary>
        public static DependencyObjectState GetBlueprintState(string typeContext)
        {
            // Unlike GetDependencies, the string is looked up directly, without first passing
            // through GetObjectContextStringFromStr.
            Context typeContextObj = ContextUtils.GetObjectContextFromStr(typeContext);
            if (typeContextObj == null)
            {
                log.Warn("Unable to find context: ", typeContext);
                return DependencyObjectState.Default;
            }

            string[] dependsOn = typeContextObj.GetValueOrElse("dependsOn", string.Empty).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            if (dependsOn.Length > 0)
            {
                Context requirementContext = ContextUtils.GetObjectContextFromStr(dependsOn[0]);
                if (requirementContext != null && requirementContext.GetValueOrElse("tag", string.Empty) == "Blueprint")
                {
                    // Uses the same thresholds as GetDependencies: 0 pieces is undiscovered, fewer
                    // than the total is unfinished, otherwise completed.
                    int curPieces = requirementContext.GetValueOrElse("instance.curPieces", 0);
                    int totalPieces = requirementContext.GetValueOrElse("pieces", 0);
                    if (curPieces == 0)
                    {
                        return DependencyObjectState.UndiscoveredBlueprint;
                    }
                    else if (curPieces < totalPieces)
                    {
                        return DependencyObjectState.UnfinishedBlueprint;
                    }
                    else
                    {
                        return DependencyObjectState.CompletedBlueprint;
                    }
                }
            }

            return DependencyObjectState.Default;
        }
    }

    /// <summary>
    /// Default through CompletedBlueprint take the values 0 to 5 in order.
    /// </summary>
    public enum DependencyObjectState
    {
        Default,
        Researchable,
        Researched,
        UndiscoveredBlueprint,
        UnfinishedBlueprint,
        CompletedBlueprint,
        // The "cb" (can build) value of an item that can be built now.
        Unlocked = 1
    };

    /// <summary>
    /// Result of GetDependencies; PrimaryRequirementContextString stays empty when no primary
    /// requirement was resolved.
    /// </summary>
    public class DependencyData
    {
        public string Tag;
        public List<RequirementData> RequirementsData;
        public DependencyObjectState State;
        public bool CanBuild;
        public string PrimaryRequirementContextString;
    }

    /// <summary>
    /// One requirement: its tag (possibly emptied), details of "researchItem" or empty, and the
    /// context string it was found under.
    /// </summary>
    public class RequirementData
    {
        public string Tag;
        public string Details;
        public string Context;
    }
}
