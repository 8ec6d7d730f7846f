/*
 * Holds alliance summary data and copies it into a Context. AllianceInfoBasic carries the listing
 * fields, AllianceInfoExtra carries the description, and AllianceInfoFull builds both and writes
 * them one after the other. Each class also has a static method that writes blank default values.
 */
using System;
using Lib.Core;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.Controllers
{
    public class AllianceInfoBasic : SyviTia
    {
        public string mName;
        public string mTag;
        public bool mPublic;
        public int mMembers;
        public int mMedals;
        public int mRank;
        public string mLanguage;

        public AllianceInfoBasic (string name, string tag, bool pub, int members, int medals, int rank, string language)
        {
            mName = name;
            mTag = tag;
            mPublic = pub;
            mMembers = members;
            mMedals = medals;
            mRank = rank;
            mLanguage = language;
        }

        /// <summary>
        /// Also seeds lang, stance, ui.stance and valid, and defaults public to 1. WriteToContext
        /// sets lang but never stance, ui.stance or valid, so those keep whatever value they
        /// already had.
        /// </summary>
        public static void WriteDefaultsToContext (Context context)
        {
            context["name"] = string.Empty;
            context["tag"] = string.Empty;
            context["public"] = 1;
            context["members"] = 0;
            context["medals"] = 0;
            context["rank"] = 0;
            context["language"] = string.Empty;
            context["lang"] = string.Empty;
            context["stance"] = string.Empty;
            context["ui.stance"] = 0;
            context["valid"] = 0;
        }

        public void WriteToContext (Context context)
        {
            context["name"] = mName;
            context["tag"] = mTag;
            // Stored as 1 or 0 rather than as a bool.
            context["public"] = (mPublic ? 1 : 0);
            context["members"] = mMembers;
            context["medals"] = mMedals;
            context["rank"] = mRank;
            context["language"] = mLanguage;

            // Uses the same lookup as AllianceInfoController: the language code's index in
            // SelectableLanguageList picks the display name, and a code not in the list gets the
            // unavailable string.
            int langIdx = Array.IndexOf(Config.SelectableLanguageList,
                                        mLanguage);
            if (langIdx != -1)
            {
                context["lang"] = Config.LanguageDisplay[langIdx];
            }
            else
            {
                context["lang"] = "[/s.unavailable]";
            }
        }
    }

    public class AllianceInfoExtra : SyviTia
    {
        public string mDescription;

        public AllianceInfoExtra (string description)
        {
            mDescription = description;
        }

        public static void WriteDefaultsToContext (Context context)
        {
            context["description"] = string.Empty;
        }

        public void WriteToContext (Context context)
        {
            context["description"] = (mDescription);
        }
    }

    /// <summary>
    /// Combines the two parts, and its constructor builds both from one flat argument list.
    /// </summary>
    public class AllianceInfoFull : SyviTia
    {
        public AllianceInfoBasic mBasic;
        public AllianceInfoExtra mExtra;

        public AllianceInfoFull(string name,
                                string tag,
                                bool pub,
                                int members,
                                int medals,
                                int rank,
                                string language,
                                string description)
        {
            mBasic = new AllianceInfoBasic(name, tag, pub, members,
                                           medals, rank, language);
            mExtra = new AllianceInfoExtra(description);
        }

        public static void WriteDefaultsToContext (Context context)
        {
            AllianceInfoBasic.WriteDefaultsToContext(context);
            AllianceInfoExtra.WriteDefaultsToContext(context);
        }

        /// <summary>
        /// The two parts write different keys, so their order does not affect the result.
        /// </summary>
        public void WriteToContext (Context context)
        {
            mBasic.WriteToContext(context);
            mExtra.WriteToContext(context);
        }
    }
}
