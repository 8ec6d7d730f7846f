/*
 * Static builders for alliance command strings. Each one starts with a verb and follows it with
 * its arguments joined by SEPARATOR. The only exceptions are the '|' fields of AllianceDetails and
 * the ':' inside AllianceClient2BaseName. No quoting or escaping is applied, so an argument that
 * contains a separator reads the same as extra fields to whoever splits the string. Booleans are
 * encoded as '1' or '0', and numbers use StringBuilder's default formatting.
 */
using System.Text;

using Lib.Core.Logging;
using Lib.Core.Utils;

namespace Game.Comms.Messages
{
	public static class AllianceMessage
	{
		private const char SEPARATOR = ' ';
		
		/// <summary>
		/// Produces five '|'-separated fields for AllianceClient2BaseCreate. For example,
		/// ("Wolves","WLF",true,"en") gives "Wolves|WLF|1|en|". The trailing '|' comes from the
		/// empty default description.
		/// </summary>
		public static string AllianceDetails(string name, string tag, bool pub, string language, string description = "")
		{
			StringBuilder sb = StringUtil.EmptyStringBuilder
				.Append(name).Append('|')
				.Append(tag).Append('|')
				.Append(pub ? '1' : '0').Append('|')
				.Append(language).Append('|')
				.Append(description);

            return sb.ToString();
		}
		
		/// <summary>
		/// The Client2Manager builders all share the layout "verb playerId value", for example
		/// "check_name p1 Wolves".
		/// </summary>
		public static string AllianceClient2ManagerCheckName(string playerId, string name)
		{
			return StringUtil.EmptyStringBuilder
				.Append("check_name").Append(SEPARATOR)
				.Append(playerId).Append(SEPARATOR)
				.Append(name)
				.ToString();
		}

		public static string AllianceClient2ManagerCheckTag(string playerId, string tag)
		{
			return StringUtil.EmptyStringBuilder
				.Append("check_tag").Append(SEPARATOR)
				.Append(playerId).Append(SEPARATOR)
				.Append(tag)
				.ToString();
		}
		
		public static string AllianceClient2ManagerGetBasic(string playerId, string allianceId)
		{
			return StringUtil.EmptyStringBuilder
				.Append("get_basic").Append(SEPARATOR)
				.Append(playerId).Append(SEPARATOR)
				.Append(allianceId)
				.ToString();
		}
		public static string AllianceClient2ManagerGetFull(string playerId, string allianceId)
		{
			return StringUtil.EmptyStringBuilder
				.Append("get_full").Append(SEPARATOR)
				.Append(playerId).Append(SEPARATOR)
				.Append(allianceId)
				.ToString();
		}

		public static string AllianceClient2ManagerGetExtra(string playerId, string allianceId)
		{
			return StringUtil.EmptyStringBuilder
				.Append("get_extra").Append(SEPARATOR)
				.Append(playerId).Append(SEPARATOR)
				.Append(allianceId)
				.ToString();
		}
		
		/// <summary>
		/// Parameterless commands consist of the verb alone.
		/// </summary>
		public static string AllianceClient2BaseLeave()
		{
			return StringUtil.EmptyStringBuilder.Append("leave").ToString();
		}
		
		/// <summary>
		/// kick true gives "vote 1", false gives "vote 0".
		/// </summary>
		public static string AllianceClient2BaseVoteInactiveLeader(bool kick)
		{
			return StringUtil.EmptyStringBuilder.Append("vote")
				.Append(SEPARATOR).Append(kick ? '1' : '0')
				.ToString();
		}
		public static string AllianceClient2BaseRemoveInactiveLeader()
		{
			return StringUtil.EmptyStringBuilder.Append("remove").ToString();
		}
		
		/// <summary>
		/// Embeds the AllianceDetails string after one space, as in "create Wolves|WLF|1|en|".
		/// </summary>
		public static string AllianceClient2BaseCreate(string allianceDetails)
		{
			return StringUtil.EmptyStringBuilder.Append("create").Append(SEPARATOR).Append(allianceDetails).ToString();
		}
		
		public static string AllianceClient2BaseJoin(string allianceId)
		{
			return StringUtil.EmptyStringBuilder.Append("join").Append(SEPARATOR).Append(allianceId).ToString();
		}
		public static string AllianceClient2BaseRequestInvite(string allianceId)
		{
			return StringUtil.EmptyStringBuilder.Append("ask").Append(SEPARATOR).Append(allianceId).ToString();
		}
		public static string AllianceClient2BaseKick(string playerId)
		{
			return StringUtil.EmptyStringBuilder.Append("kick").Append(SEPARATOR).Append(playerId).ToString();
		}
		public static string AllianceClient2BaseInvite(string playerId, string playerName)
		{
			return StringUtil.EmptyStringBuilder.Append("invite").Append(SEPARATOR).Append(playerId).Append(SEPARATOR).Append(playerName).ToString();
		}
		public static string AllianceClient2BaseChangeLeader(string newLeaderId) 
		{
			return StringUtil.EmptyStringBuilder.Append("leader").Append(SEPARATOR).Append(newLeaderId).ToString();
		}
		public static string AllianceClient2BaseIgnoreRequest(string playerId) 
		{
			return StringUtil.EmptyStringBuilder.Append("ignore").Append(SEPARATOR).Append(playerId).ToString();
		}
		/// <summary>
		/// Name and tag are joined by ':' rather than by SEPARATOR, as in "name Wolves:WLF".
		/// </summary>
		public static string AllianceClient2BaseName(string name, string tag)
		{
			return StringUtil.EmptyStringBuilder.Append("name").Append(SEPARATOR).Append(name).Append(":").Append(tag).ToString();
		}
		public static string AllianceClient2BaseDescription(string description)
		{
			return StringUtil.EmptyStringBuilder.Append("desc").Append(SEPARATOR).Append(description).ToString();
		}
		public static string AllianceClient2BaseLanguage(string language)
		{
			return StringUtil.EmptyStringBuilder.Append("lang").Append(SEPARATOR).Append(language).ToString();
		}
		public static string AllianceClient2BasePublic(bool pub)
		{
			return StringUtil.EmptyStringBuilder.Append("public").Append(SEPARATOR).Append(pub ? '1' : '0').ToString();
		}
		/// <summary>
		/// The literal ' ' is the same character as SEPARATOR, so every field is space-separated,
		/// for example "stance a7 2 WLF Wolves". targetName comes last.
		/// </summary>
		public static string AllianceClient2BaseStance(string targetAlliance, int stance, string targetTag, string targetName)
		{
			return StringUtil.EmptyStringBuilder
				.Append("stance").Append(SEPARATOR)
				.Append(targetAlliance).Append(' ')
				.Append(stance).Append(' ')
				.Append(targetTag).Append(SEPARATOR)
				.Append(targetName)
				.ToString();
		}
		public static string AllianceClient2BaseChatAnnounce(string announcement)
		{
			return StringUtil.EmptyStringBuilder.Append("announce").Append(SEPARATOR).Append(announcement).ToString();
		}
		public static string AllianceClient2BaseNotice(long prevTime, string notice)
		{
			// The time is written as a plain number, then the notice text, as in "notice 1500
			// hello".
			return StringUtil.EmptyStringBuilder.Append("notice").Append(SEPARATOR).Append(prevTime).Append(' ').Append(notice).ToString();
		}
		/// <summary>
		/// With both defaults this yields "help 0 0".
		/// </summary>
		public static string AllianceClient2BaseHelp(string playerId = "0", string allianceActivityId = "0")
		{
			return StringUtil.EmptyStringBuilder.Append("help").Append(SEPARATOR).Append(playerId).Append(SEPARATOR).Append(allianceActivityId).ToString();
		}
		
		public static string AllianceClient2BaseChangeRank(string playerId, int rankId)
		{
			// The rank is written as a plain integer, as in "rank p1 3".
			return StringUtil.EmptyStringBuilder.Append("rank").Append(SEPARATOR).Append(playerId).Append(SEPARATOR).Append(rankId).ToString();
		}
		
		public static string AllianceClient2BaseChangeCaptaincy(string playerId, int captaincy)
		{
			return StringUtil.EmptyStringBuilder.Append("captaincy").Append(SEPARATOR).Append(playerId).Append(SEPARATOR).Append(captaincy).ToString();
		}
		
		/// <summary>
		/// Index and count come first, then the member range and language, with the search text
		/// last. For example, (0,20,1,50,"en","star") gives "find_name_8 0 20 1 50 en star".
		/// </summary>
		public static string AllianceClient2BaseFindByName(int index, int count, int membersMin, int membersMax, string language, string searchStr)
		{
			return StringUtil.EmptyStringBuilder
				.Append("find_name_8").Append(SEPARATOR)
				.Append(index).Append(SEPARATOR)
				.Append(count).Append(SEPARATOR)
				.Append(membersMin).Append(SEPARATOR)
				.Append(membersMax).Append(SEPARATOR)
				.Append(language).Append(SEPARATOR)
				.Append(searchStr)
				.ToString();
		}

		public static string AllianceClient2BaseFindByTag(int index, int count, int membersMin, int membersMax, string language, string searchStr)
		{
			return StringUtil.EmptyStringBuilder
				.Append("find_tag_8").Append(SEPARATOR)
				.Append(index).Append(SEPARATOR)
				.Append(count).Append(SEPARATOR)
				.Append(membersMin).Append(SEPARATOR)
				.Append(membersMax).Append(SEPARATOR)
				.Append(language).Append(SEPARATOR)
				.Append(searchStr)
				.ToString();
		}

		/// <summary>
		/// Same fields as the name and tag searches but with no search text, so language is the
		/// last field.
		/// </summary>
		public static string AllianceClient2BaseFindByPlanet(int index, int count, int membersMin, int membersMax, string language)
		{
			return StringUtil.EmptyStringBuilder
				.Append("find_planet_8").Append(SEPARATOR)
				.Append(index).Append(SEPARATOR)
				.Append(count).Append(SEPARATOR)
				.Append(membersMin).Append(SEPARATOR)
				.Append(membersMax).Append(SEPARATOR)
				.Append(language)
				.ToString();
		}

		public static string AllianceClient2BaseFindBySector(int index, int count, int membersMin, int membersMax, string language)
		{
			return StringUtil.EmptyStringBuilder
				.Append("find_sector_8").Append(SEPARATOR)
				.Append(index).Append(SEPARATOR)
				.Append(count).Append(SEPARATOR)
				.Append(membersMin).Append(SEPARATOR)
				.Append(membersMax).Append(SEPARATOR)
				.Append(language)
				.ToString();
		}

		/// <summary>
		/// Only a count is sent, as in "find_lead 10".
		/// </summary>
		public static string AllianceClient2BaseFindLeaderBoard(int count)
		{
			return StringUtil.EmptyStringBuilder
				.Append("find_lead").Append(SEPARATOR)
				.Append(count)
				.ToString();
		}

		/// <summary>
		/// Index then count, as in "lead 0 25".
		/// </summary>
		public static string AllianceClient2BaseLeaderBoard(int index, int count)
		{
			return StringUtil.EmptyStringBuilder
				.Append("lead").Append(SEPARATOR)
				.Append(index).Append(SEPARATOR)
				.Append(count)
				.ToString();
		}

		/// <summary>
		/// The value is written in decimal after the verb, as in "feed 1500".
		/// </summary>
		public static string AllianceClient2BaseRequestFeed(long earliestReceived)
		{
			return StringUtil.EmptyStringBuilder.Append("feed").Append(SEPARATOR).Append(earliestReceived).ToString();
		}
		
		/// <summary>
		/// args are appended verbatim after "dbg ".
		/// </summary>
		public static string AllianceClient2BaseDebug(string args)
		{
			return StringUtil.EmptyStringBuilder.Append("dbg").Append(SEPARATOR).Append(args).ToString();
		}
		
	}
}
