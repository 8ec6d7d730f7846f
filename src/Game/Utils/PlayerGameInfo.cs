/*
 * Base class for per-player info built from one dictionary of raw values. Load records the id and
 * the dictionary and then calls the WriteVariables hook, which subclasses use to copy values into
 * fields. WriteToContext copies the values into a data context.
 */
using System.Collections.Generic;
using Game.Controllers.Base;
using Lib.Engine.GameData;
using DataContext = Lib.Engine.GameData.Context;

namespace Game.Utils
{
    public class PlayerGameInfo : IPlayerGameInfo
    {
        public string Id
        {
            get;
            set;
        }

        public bool Valid
        {
            get;
            set;
        }

        public Dictionary<string, object> Data
        {
            get;
            set;
        }

        public void Load(string id, object data)
        {
            this.Id = id;
            // Data becomes null when the value is not a Dictionary<string, object>, and
            // WriteToContext and GetValueOrElse then throw NullReferenceException.
            this.Data = data as Dictionary<string, object>;
            this.WriteVariables();
        }

        protected virtual void WriteVariables()
        {
            // Overwrite in subclasses
        }

        public void WriteDefaultsToContext(DataContext context)
        {
        }

        public virtual void WriteToContext(DataContext context)
        {
            context["id"] = this.Id;

            // Only int, string and float values are written; values of other types are skipped,
            // and a string playerVIPRank is stored as the path returned by GetVIPLevelPath rather
            // than as the raw rank.
            foreach (KeyValuePair<string, object> pair in this.Data)
            {
                object data = pair.Value;
                if (data is int)
                {
                    context[pair.Key] = (int)data;
                }
                else if (data is string)
                {
                    if (pair.Key == "playerVIPRank")
                    {
                        context[pair.Key] = VIPIncentivesController.GetVIPLevelPath(data.ToString(), true);
                    }
                    else
                    {
                        context[pair.Key] = data.ToString();
                    }
                }
                else if (data is float)
                {
                    context[pair.Key] = (float)data;
                }
            }
        }

        public object GetValueOrElse(string field, object defaultValue)
        {
            object value;
            if (this.Data.TryGetValue(field, out value))
            {
                return value;
            }

            return defaultValue;
        }
    }
}
