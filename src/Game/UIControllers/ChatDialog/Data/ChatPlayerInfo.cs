/*
 * Parses a colon-separated player string into an id, a display name, an optional VIP rank and an
 * alliance tag, and builds display names from them. If the string has no ':' or begins with one,
 * every field stays null and IsValid is false.
 */
using Lib.Core.Utils;

namespace Game.UIControllers.ChatDialog.Data
{
	public struct ChatPlayerInfo
	{
		public ChatPlayerInfo(string str)
		{
			if (str.IndexOf(':') > 0)
			{
				mPlayerInfo = str;

				string[] split = str.Split(':');

				mId = split[0];
				mName = StringUtil.FormatPlayerName(split[1], string.Empty);
				mAllianceTag = "0";

				mVIPRank = null;

				// Four or more parts are read as id:name:vip:tag, and exactly three as
				// id:name:tag. With only two parts the tag stays "0", which IsAllianceTagValid
				// treats as no tag.
				if (split.Length >= 4)
				{
					mVIPRank = split[2];
					mAllianceTag = split[3];
				}
				else if (split.Length == 3)
				{
					mAllianceTag = split[2];
				}
			}
			else
			{
				mPlayerInfo = null;

				mId = null;
				mName = null;
				mVIPRank = null;
				mAllianceTag = null;
			}
		}

		public bool IsValid
		{
			get { return mId != null && mName != null && mPlayerInfo != null && mAllianceTag != null; }
		}

		public string Id
		{
			get { return mId; }
		}

		public string Name
		{
			get { return mName; }
		}

		public string VIPRank
		{
			get { return mVIPRank; }
		}

		public bool IsVIPRankValid
		{
			get { return !string.IsNullOrEmpty(mVIPRank); }
		}

		public string AllianceTag
		{
			get { return mAllianceTag; }
		}

		public bool IsAllianceTagValid
		{
			get { return mAllianceTag != null && mAllianceTag != "0"; }
		}

		public string FullName
		{
			get
			{
				// For example, tag "ABC", name "Bob" and id "42" give "&#91;ABC&#93;Bob-42", with
				// the brackets written as HTML entities.
				return StringUtil.EmptyStringBuilder.Append(IsAllianceTagValid ? "&#91;" + AllianceTag + "&#93;" : string.Empty)
								 .Append(Name).Append('-')
								 .Append(Id).ToString();
			}
		}

		public string TaglessName
		{
			get
			{
				// Works like FullName but leaves out the alliance tag, for example "Pilot-42".
				return StringUtil.EmptyStringBuilder.Append(Name)
								 .Append('-')
								 .Append(Id).ToString();
			}
		}

		public bool IsLocalPlayer
		{
			get { return Singleton<Config>.Inst.USER_ID == mId; }
		}

		public bool IsValidPlayer
		{
			// An id or name of "0" counts as no player, even when IsValid is true.
			get { return mId != "0" && mName != "0"; }
		}

		public string PlayerInfo
		{
			get { return mPlayerInfo; }
		}

		private string mId;
		private string mName;
		private string mVIPRank;
		private string mAllianceTag;

		private string mPlayerInfo;
	}
}
