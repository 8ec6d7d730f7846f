/*
 * Holds inspector-serialized context-menu setup for mobile modules, where each module entry
 * carries a title, a level and per-state lists of buttons, dynamic buttons, info lines, process
 * entries and panels, plus a separate list of disabled-button states. Callers look up a state's
 * data by module tag and state name, or the title and level pair by module tag. The delegates on
 * dynamic button update states are not deserialized, so LoadConditionFunctions must run after the
 * data is loaded and before any Expression is evaluated.
 */
using UnityEngine;
using System;
using Lib.Core.Utils;
using Lib.Engine.Params;

namespace Game.Params.UI
{
    public class MobileContextMenuParams : ParamsBase
    {
        [Serializable]
        public struct ButtonStateStruct
        {
            public string ButtonType;
            public DisabledStateStruct[] DisabledStates;
        }

        [Serializable]
        public struct DisabledStateStruct
        {
            public string State;
            public string Reason;
        }

        [Serializable]
        public struct InfoStruct
        {
            public string Value;
            public bool Dynamic;
            public string Context;
        }

        [Serializable]
        public struct DynamicButton
        {
            public string Type;
            public UpdateStates[] UpdateStates;
        }

        [Serializable]
        public struct UpdateStates
        {
            public string Action;
            public string Cause;
            public string Reason;
            /// <summary>
            /// Filled only by LoadConditionFunctions from Cause; until then it is null.
            /// </summary>
            [NonSerialized]
            public Func<Lib.Engine.GameData.IContext, bool> Expression;
        }

        [Serializable]
        public struct ModuleContextStruct
        {
            public string Name;
            public string Title;
            public string Level;
            public ModuleStateStruct[] States;
        }

        [Serializable]
        public struct ModuleStateStruct
        {
            public string State;
            public string[] Buttons;
            public DynamicButton[] DynamicButtons;
            public InfoStruct[] Info;
            public ProcessStruct[] Process;
            public string[] Panels;
        }

        [Serializable]
        public struct ProcessStruct
        {
            public string Type;
            public string Atlas;
            public string Value;
            public bool Dynamic;
            public string Context;
        }

        /// <summary>
        /// Searched in array order by every lookup, so when two modules share a Name the earlier
        /// entry wins.
        /// </summary>
        public ModuleContextStruct[] BaseData;
        public ButtonStateStruct[] ButtonStates;

        public MobileContextMenuParams()
        {
        }

        /// <summary>
        /// Scans modules in order and, within each module whose Name matches, its states in order,
        /// returning the first state whose State equals the argument. A later module with the same
        /// Name is still searched when an earlier one lacks the state.
        /// </summary>
        public ModuleStateStruct GetDataForState(string ModuleTag, string State)
        {
            for(int i = 0, ii = BaseData.Length; i < ii; i++)
            {
                if(BaseData[i].Name == ModuleTag)
                {
                    for(int j = 0, jj = BaseData[i].States.Length; j < jj; j++)
                    {
                        if(BaseData[i].States[j].State == State)
                        {
                            return BaseData[i].States[j];
                        }
                    }
                }
            }

            // A miss on either the module or the state yields a default struct whose State and
            // array fields are all null, so callers cannot tell it apart from an empty configured
            // state except by checking those nulls.
            return new ModuleStateStruct();
        }

        /// <summary>
        /// Returns a new two-element array in the order Title, Level, taken from the first module
        /// whose Name matches.
        /// </summary>
        public string[] GetTitleDetails(string ModuleTag)
        {
            for(int i = 0, ii = BaseData.Length; i < ii; i++)
            {
                if(BaseData[i].Name == ModuleTag)
                {
                    return new string[]{BaseData[i].Title, BaseData[i].Level};
                }
            }

            // With no match, a fixed placeholder pair is returned in the same Title, Level order.
            return new string[]{"[type.name]", "[type.level:LE=]"};
        }

        public ButtonStateStruct[] GetButtonStates()
        {
            return ButtonStates;
        }

        /// <summary>
        /// Walks every module, state, dynamic button and update state, replacing each Expression
        /// with the function that ExpressionManager finds for its Cause string. States without
        /// DynamicButtons are skipped.
        /// </summary>
        public void LoadConditionFunctions()
        {
            for(int i = 0, ii = BaseData.Length; i < ii; i++)
            {
                for(int j = 0; j < BaseData[i].States.Length; j++)
                {
                    if(BaseData[i].States[j].DynamicButtons != null)
                    {
                        for(int k = 0; k < BaseData[i].States[j].DynamicButtons.Length; k++)
                        {
                            for(int l = 0; l < BaseData[i].States[j].DynamicButtons[k].UpdateStates.Length; l++)
                            {
                                // Assigning through the full array element chain changes the
                                // stored structs in place; copying an element into a local struct
                                // first would only change the copy.
                                BaseData[i].States[j].DynamicButtons[k].UpdateStates[l].Expression = 
                                    Singleton<Lib.Engine.GameData.ExpressionManager>.Inst.Lookup(BaseData[i].States[j].DynamicButtons[k].UpdateStates[l].Cause);
                            }
                        }
                    }
                }
            }
        }
    }
}
