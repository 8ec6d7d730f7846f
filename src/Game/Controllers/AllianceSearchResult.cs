/*
 * Parses a packed string of alliance search hits into read-only structs and copies each one into a
 * Context for display. GenerateSearchResults strips the first and last characters, splits entries
 * on colons and fields on pipes, then builds one struct per entry. WriteToContext sets the same
 * keys that WriteDefaultsToContext resets, with valid 1 for a real result and 0 for a placeholder.
 */
using UnityEngine;
using System;
using Lib.Engine.GameData;

namespace Game.Controllers
{
	public struct AllianceSearchResult
	{
		private static readonly char[] SPLIT_CHARACTER_COLON = new char[]{':'};
		private static readonly char[] SPLIT_CHARACTER_PIPE = new char[]{'|'};
		
		private string mAllianceId;
		private string mName;
		private string mTag;
		private bool mPublic;
		private int mMembers;
		private int mMedals;
		private int mRank;
		private string mLanguage;
		
		private AllianceSearchResult( string allianceId, string name, string tag, bool pub, int members, int medals,
										int rank, string language )
		{
			this.mAllianceId = allianceId;
			this.mName = name;
			this.mTag = tag;
			this.mPublic = pub;
			this.mMembers = members;
			this.mMedals = medals;
			this.mRank = rank;
			this.mLanguage = language;
		}

		public string AllianceId
		{
			get { return this.mAllianceId; }
		}

		public int Rank
		{
			get { return this.mRank; }
		}
		
		//create defaults for the Context
		public static void WriteDefaultsToContext( Context context )
		{
			// Each key here matches one written by WriteToContext, so resetting a row clears every
			// field of a stale result.
			context[ "rowType" ] = 1; //LIST_ITEM_NORMAL
			context[ "allianceId" ] = string.Empty;
			context[ "name" ] = string.Empty;
			context[ "tag" ] = string.Empty;
			context[ "public" ] = 0;
			context[ "members" ] = 0;
			context[ "medals" ] = 0;
			context[ "rank" ] = 0;
			context[ "language" ] = string.Empty;
			context[ "lang" ] = string.Empty;
			context[ "valid" ] = 0;
		}
		
		//generates an array of AllianceSearchResult objects
		//parses out the resultsArrayStr into an array
		//then parses the array into AllianceSearchResult instances	
		public static AllianceSearchResult[] GenerateSearchResults( string resultsArrayStr )
		{
			//clip out the first and last delimiter
			string body = resultsArrayStr.Substring(1, resultsArrayStr.Length-2);
			// The input needs at least two characters for the Substring to succeed. A bare pair of
			// delimiters leaves an empty body and returns an empty array.
			if( body != string.Empty )
			{
				string[] allResults = body.Split( SPLIT_CHARACTER_COLON );
				
				AllianceSearchResult[] searchResults = new AllianceSearchResult[allResults.Length];
				for( int i=0; i<allResults.Length; i++ )
				{
					// For example, "{a|N|T|1|5|90|2|en:b|M|U|0|3|40|7}" gives two results, and the
					// second has only seven fields, so its language is empty. An entry with fewer
					// than seven fields, or a non-numeric count, makes the parse throw.
					string[] result = allResults[i].Split( SPLIT_CHARACTER_PIPE );
					
					//result[0] = alliance id
					//result[1] = alliance name
					//result[2] = alliance tag
					//result[3] = bool public
					//result[4] = int members
					//result[5] = int medals
					//result[6] = int rank
					
					searchResults[i] = new AllianceSearchResult( result[0], result[1], result[2], result[3] != "0", int.Parse( result[4] ), int.Parse( result[5] ), int.Parse( result[6] ), result.Length >= 8 ? result[7] : string.Empty );
				}
				
				return searchResults;	
			}
			else
			{
				return new AllianceSearchResult[]{};
			}
		}		

		//write to the given Context
		public void WriteToContext( Context context )
		{
			context[ "rowType" ] = 1; //LIST_ITEM_NORMAL
			context[ "allianceId" ] = this.mAllianceId;
			context[ "name" ] = this.mName;
			context[ "tag" ] = this.mTag;
			context[ "public" ] = mPublic ? 1 : 0;
			context[ "members" ] = this.mMembers;
			context[ "medals" ] = this.mMedals;
			context[ "rank" ] = this.mRank;
			context[ "language" ] = this.mLanguage;
			//I18N
			var langIndex = Array.IndexOf( Config.SelectableLanguageList, mLanguage );
			if( langIndex != -1 )
			{
				context[ "lang" ] = Config.LanguageDisplay[langIndex];
			}
			else
			{
				context[ "lang" ] = "[/s.unavailable]";
			}
			context[ "valid" ] = 1;
		}
		
		
	}
}
