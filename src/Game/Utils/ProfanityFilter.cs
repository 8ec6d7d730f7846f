/*
 * Checks and masks user text against pattern lists and, when Chinese filtering is on, a character
 * trie of dictionary words. Init requests a JSON config that fills one set of case-insensitive
 * patterns per key, and optionally a word list whose lowercased lines are added to the trie; both
 * arrive through callbacks, so the checks need those to have run first. Most public checks pick
 * one or more pattern sets; whole-message checks also consult the trie in Chinese mode, and
 * per-character checks also reject characters the font cannot draw. Some patterns can be skipped
 * for the configured default language.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

using UnityEngine;

using Lib.Core.Logging;
using Lib.Core.Data;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Graphics;

using JsonValue = System.Object;
using JsonObject = System.Collections.Generic.Dictionary<string, System.Object>;
using JsonArray = System.Collections.Generic.List<System.Object>;
using Log = Lib.Core.Logging.Log;
using Logger = Lib.Core.Logging.Logger;
using StringBuilder = System.Text.StringBuilder;
using MiniJSON;

namespace Game.Utils
{
    /// <summary>
    /// Reached through Singleton&lt;ProfanityFilter&gt;.Inst, which some of the character
    /// validators below also use on themselves.
    /// </summary>
    public sealed class ProfanityFilter : Singleton<ProfanityFilter>
    {
        // Nested classes
        private class SearchNode
        {
        // Variables
            public bool terminator = false;
            /// <summary>
            /// Maps the next character to its node. A node can both end a word and have children,
            /// as after adding "ab" and "abc".
            /// </summary>
            public Dictionary<char, SearchNode> children = null;

        // Constructors
            public SearchNode( bool t, Dictionary<char, SearchNode> c )
            {
                terminator = t;
                children = c;
                // cntNodes counts every SearchNode constructed, across all instances, and is
                // logged after the word list loads.
                cntNodes++;
            }
        }
        /// <summary>
        /// One extra pattern plus the language codes for which it is skipped.
        /// </summary>
        private struct LangaugeFilterStr
        {
            public string[] IgnoredLanguages;
            public string Filter;
        }
        /// <summary>
        /// A set of compiled patterns plus, per language code, the indices in Filter that are
        /// skipped for it. A default Filters has Filter null, which is its state until its config
        /// key has loaded.
        /// </summary>
        private struct Filters
        {
            public Regex[] Filter;
            public Dictionary<string, List<int>> LanaguageIgnoreIndices;

            /// <summary>
            /// Looks up the configured DEFAULT_LANGUAGE; with no map or no entry it returns the
            /// shared EMPTY_LIST, which callers must only read.
            /// </summary>
            public List<int> GetIgnoredIndicies()
            {
                List<int> results;
                if (LanaguageIgnoreIndices == null ||
                    !LanaguageIgnoreIndices.TryGetValue(Singleton<Config>.Inst.DEFAULT_LANGUAGE, out results) ||
                    results == null)
                {
                    results = EMPTY_LIST;
                }
                return results;
            }

            /// <summary>
            /// Passing true uses the empty list, so every pattern applies, language-exempt ones
            /// included. Returns on the first matching pattern. Filter must already be built, since
            /// its Length is read directly.
            /// </summary>
            public bool HasMatch(string message, bool includeIgnoredMatches = false)
            {
                List<int> ignore = includeIgnoredMatches ? ProfanityFilter.EMPTY_LIST : GetIgnoredIndicies();
                for (int i = 0; i < Filter.Length; ++i)
                {
                    if (!ignore.Contains(i))
                    {
                        if (Filter[i].IsMatch(message))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }

        private static Logger log = Log.GetLoggerForClass(typeof(ProfanityFilter));
        /// <summary>
        /// Shared empty list meaning "nothing ignored"; because it is shared, nothing may be added
        /// to it.
        /// </summary>
        private static readonly List<int> EMPTY_LIST = new List<int>();

        // Variables
        private int mMaxNameChar = 14;
        private int mMinNameChar = 3;
        /// <summary>
        /// Matches any single non-whitespace character; FilterMessage uses it to mask a match while
        /// keeping its spaces.
        /// </summary>
        private Regex mNonWhitespaceCharacters = new Regex( @"\S" );
        private Filters mFilters;
        private Filters mBadAllianceBaseNameFilter;
        private Filters mBadBaseFleetName;
        private Filters mCharacterInputFilter;
        private Filters mBadAllianceName;
        private Filters mAllianceNameInputFilter;
        private Filters mBadAllianceTag;
        private Filters mAllianceTagInputFilter;
        private Filters mAllianceDescInputFilter;

        // The root for the search tree
        private Dictionary<char, SearchNode> mDict = new Dictionary<char, SearchNode>();
        private static int cntNodes = 0;
        // Search control variables
        private int MIN_DICT_WORD_LEN = 1;
        /// <summary>
        /// Sentinel for "no match" from FindAllMatches; real results are (start, end) index pairs
        /// whose end is inclusive.
        /// </summary>
        private Vector2 NEGATIVE_SEARCH = new Vector2(-1,-1);

        // Constructor/Destructor
        public ProfanityFilter()
        {
        }

        // Accessors
        public int MaxNameChar
        {
            get { return mMaxNameChar; }
            set { mMaxNameChar = value; }
        }
        public int MinNameChar
        {
            get { return mMinNameChar; }
            set { mMinNameChar = value; }
        }

        // Public interface
        public void Init()
        {
            // Returns early once the listed sets hold arrays from an earlier load; otherwise it
            // requests the config again. Results arrive through the callbacks, so the sets stay
            // unbuilt until OnProfanityDataLoaded runs.
            if( mFilters.Filter != null && mBadAllianceBaseNameFilter.Filter != null && mBadBaseFleetName.Filter != null &&
                mBadAllianceName.Filter != null && mAllianceNameInputFilter.Filter != null && mBadAllianceTag.Filter != null &&
                mAllianceTagInputFilter.Filter != null && mAllianceDescInputFilter.Filter != null )
            {
                return;
            }

            Singleton<DataManager>.Inst.Load( "config/load/ProfanityCfg.txt", Call<object>.Make( OnProfanityDataLoaded ), null );
            if( Singleton<Config>.Inst.CHINESE_FILTERING )
            {
                Singleton<DataManager>.Inst.Load("config/load/ProfanityChineseCfg.txt", Call<object>.Make(OnProfanityChineseDataLoaded), null);
            }
        }

        /// <summary>
        /// Walks or extends the trie one character per recursion level, reusing the node for
        /// text[idx] when present and creating one otherwise, then marks the node of the last
        /// character as a word end. Example: adding "ab" then "abc" gives a→b→c with b and c both
        /// marked. text must be non-empty.
        /// </summary>
        private void AddToDict(int idx, string text, Dictionary<char, SearchNode> dict)
        {
            SearchNode node = dict.GetAsTypeOrElse<char, SearchNode, SearchNode>(text[idx], new SearchNode(false, new Dictionary<char, SearchNode>()));
            dict[text[idx]] = node;
            if (idx + 1 < text.Length)
            {
                AddToDict(idx + 1, text, node.children);
            }
            else
            {
                node.terminator = true;
            }
        }

        /// <summary>
        /// Tries each start position in turn and returns the first word found, or the empty string.
        /// </summary>
        private string FindMatch(string str)
        {
            string sTrim = str.Trim();
            if( sTrim != string.Empty )
            {
                for( int i = 0; i < sTrim.Length - MIN_DICT_WORD_LEN + 1; i++ )
                {
                    string result = FindMatch( i, i, str, mDict, mDict );
                    if( result != string.Empty )
                    {
                        return result;
                    }
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Follows str from idx2 down the trie and stops at the first word end, so it returns the
        /// shortest word starting at idx1; idx1 only marks where the returned substring begins.
        /// </summary>
        private string FindMatch(int idx1, int idx2, string str, Dictionary<char, SearchNode> rootDict, Dictionary<char, SearchNode> currDict)
        {
            SearchNode node = currDict.GetAsTypeOrElse<char, SearchNode, SearchNode>(str[idx2], null);
            if (node != null)
            {
                if (node.terminator)
                {
                    return str.Substring(idx1, idx2 + 1 - idx1);
                }
                else if (idx2 + 1 < str.Length)
                {
                    return FindMatch(idx1, idx2 + 1, str, rootDict, node.children);
                }
                else
                {
                    return string.Empty;
                }
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Scans left to right for non-overlapping matches, jumping past each one, and returns null
        /// for empty or whitespace-only input. With MIN_DICT_WORD_LEN at 1, every index is tried as
        /// a start.
        /// </summary>
        private List<Vector2> FindAllMatches( string str )
        {
            string sTrim = str.Trim();
            if (sTrim != string.Empty)
            {
                int i = 0;
                List<Vector2> results = new List<Vector2>();
                while (i < str.Length - MIN_DICT_WORD_LEN + 1)
                {
                    Vector2 result = FindAllMatches(i, i, str, mDict, mDict);
                    if (result != NEGATIVE_SEARCH)
                    {
                        results.Add(result);
                        i = ((int)result.y) + 1; // don't check matches inside this one
                    }
                    else
                    {
                        i++;
                    }
                }
                return results;
            }
            return null;
        }

        // Recursive function to find potentially longer matches in dictionary
        private Vector2 FindAllMatches( int idx1, int idx2, string str, Dictionary<char, SearchNode> rootDict, Dictionary<char, SearchNode> currDict )
        {
            // Once a match has started on a non-space character, spaces are stepped over without
            // moving in the trie, so "a b" matches the word "ab" as span (0, 2) and the space is
            // masked too.
            if( str[idx1] != ' ' && str[idx2] == ' ' )
            {
                if( idx2 + 1 >= str.Length )
                {
                    return NEGATIVE_SEARCH;
                }
                return FindAllMatches( idx1, idx2 + 1, str, rootDict, currDict );
            }
            SearchNode node = currDict.GetAsTypeOrElse<char, SearchNode, SearchNode>(str[idx2], null);
            if( node != null )
            {
                if( node.terminator )
                {
                    // At a word end it still tries to extend and returns the longest word found;
                    // only when no longer word completes does it return the current span. Example:
                    // with "ab" and "abc" in the trie, "abcd" yields (0, 2).
                    if( idx2 + 1 < str.Length )
                    {
                        Vector2 result = FindAllMatches( idx1, idx2 + 1, str, rootDict, node.children );
                        if( result != NEGATIVE_SEARCH )
                        {
                            return result;
                        }
                        else
                        {
                            return new Vector2( idx1, idx2 );
                        }
                    }
                    else
                    {
                        return new Vector2( idx1, idx2 );
                    }
                }
                else
                {
                    if( idx2 + 1 < str.Length )
                    {
                        return FindAllMatches( idx1, idx2 + 1, str, rootDict, node.children );
                    }
                    else
                    {
                        // Running out of input mid-word returns the sentinel; a shorter word that
                        // ended earlier on this path still wins, because its own call falls back
                        // to its span.
                        return NEGATIVE_SEARCH;
                    }
                }
            }
            else
            {
                return NEGATIVE_SEARCH;
            }
        }
        
        // Call back for loaded data
        private void OnProfanityChineseDataLoaded(object data)
        {
            // Input is bytes with one dictionary entry per line; each line is lowercased to match
            // FilterMessage, which searches lowercased text. The elapsed time and node count are
            // logged.
            Stopwatch watch = Stopwatch.StartNew();

            using( MemoryStream dataStream = new MemoryStream( data as byte[] ) )
            {
                using (TextReader reader = new StreamReader(dataStream))
                {
                    string line;
                    for (line = reader.ReadLine(); line != null; line = reader.ReadLine())
                    {
                        AddToDict(0, line.ToLower(), mDict);
                    }
                }
            }

            watch.Stop();
            log.Info("Chinese filter dictionery creation: ",watch.ElapsedMilliseconds," ",cntNodes);
        }

        /// <summary>
        /// The config is a JSON object whose keys name filter sets and whose array values hold
        /// pattern strings. Non-array values are skipped, unknown keys are logged, and keys absent
        /// from the file leave their set unbuilt.
        /// </summary>
        private void OnProfanityDataLoaded( object data )
        {
            JsonObject cfgJson;
            using( MemoryStream dataStream = new MemoryStream( data as byte[] ) )
            {
            using( TextReader reader = new StreamReader( dataStream ) )
            {
                string str = reader.ReadToEnd();
                cfgJson = Json.Deserialize( str ) as JsonObject;
            }
            }
            foreach ( KeyValuePair<string,object> pair in cfgJson )
            {
                var setupVal = pair.Value as JsonArray;
                if (setupVal == null)
                {
                    continue;
                }
                switch( pair.Key )
                {
                    case "Filters":
                        // Only "Filters" gets an extra built-in pattern, appended after the
                        // configured ones and skipped for the two language codes listed with it.
                        mFilters = SetupRegexArray(setupVal, new LangaugeFilterStr[] { new LangaugeFilterStr { Filter = @"\bn[3e][g69]+r[0o][s$5z]?\b", IgnoredLanguages = new string[] { "pt_BR", "es_ES" } } });
                        break;
                    case "BadAllianceBaseNameFilter":
                        mBadAllianceBaseNameFilter = SetupRegexArray( setupVal );
                        break;
                    case "BadBaseFleetName":
                        mBadBaseFleetName = SetupRegexArray( setupVal );
                        break;
                    case "CharacterInputFilter":
                        mCharacterInputFilter = SetupRegexArray( setupVal );
                        break;
                    case "BadAllianceName":
                        mBadAllianceName = SetupRegexArray( setupVal );
                        break;
                    case "AllianceNameInputFilter":
                        mAllianceNameInputFilter = SetupRegexArray( setupVal );
                        break;
                    case "BadAllianceTag":
                        mBadAllianceTag = SetupRegexArray( setupVal );
                        break;
                    case "AllianceTagInputFilter":
                        mAllianceTagInputFilter = SetupRegexArray( setupVal );
                        break;
                    case "AllianceDescInputFilter":
                        mAllianceDescInputFilter = SetupRegexArray( setupVal );
                        break;
                    default:
                        log.Error( "Unknown type: ", pair.Key );
                        break;
                }
            }
        }
        /// <summary>
        /// Configured patterns take indices 0 to n-1, and the extra ones follow. Example: five
        /// configured patterns and one extra give an array of six, the extra at index 5, and a map
        /// from each of its language codes to [5]. Without extras the map stays null.
        /// </summary>
        private Filters SetupRegexArray( JsonArray str, LangaugeFilterStr[] languageFilters = null )
        {
            int len = str.Count;
            if( languageFilters != null )
            {
                len += languageFilters.Length;
            }
            Dictionary<string, List<int>> languageIgnoredIndices = null;
            Regex[] regArr = new Regex[ len ];
            for( int i = 0; i < str.Count; i++ )
            {
                regArr[ i ] = new Regex( str[ i ] as string, RegexOptions.IgnoreCase );
            }
            if( languageFilters != null && languageFilters.Length > 0 )
            {
                languageIgnoredIndices = new Dictionary<string, List<int>>();
                int strLength = str.Count;
                for( int i = 0; i < languageFilters.Length; i++ )
                {
                    LangaugeFilterStr lFilter = languageFilters[i];
                    int index = i + strLength;
                    regArr[ index ] = new Regex( lFilter.Filter, RegexOptions.IgnoreCase );
                    if( lFilter.IgnoredLanguages != null )
                    {
                        for( int j = 0; j < lFilter.IgnoredLanguages.Length; j++ )
                        {
                            List<int> ignoredIndices;
                            if (!languageIgnoredIndices.TryGetValue(lFilter.IgnoredLanguages[j], out ignoredIndices) || ignoredIndices == null)
                            {
                                ignoredIndices = new List<int>();
                                languageIgnoredIndices[lFilter.IgnoredLanguages[j]] = ignoredIndices;
                            }
                            ignoredIndices.Add(index);
                        }
                    }
                }
            }
            return new Filters { Filter = regArr, LanaguageIgnoreIndices = languageIgnoredIndices };
        }

        /// <summary>
        /// Chinese mode masks trie matches; otherwise each pattern not ignored for the default
        /// language is applied in order, each working on text already masked by earlier patterns.
        /// </summary>
        public string FilterMessage( string message, char replaceChar = '*' )
        {
            if (Singleton<Config>.Inst.CHINESE_FILTERING)
            {
                var matches = FindAllMatches(message.ToLower()); // We don't want it to be case-sensitive. // Spaces cannot be removed to keep index numbers consistent
                if (matches != null)
                {
                    foreach (var x in matches)
                    {
                        string replacement = new string(replaceChar, (int)(x.y - x.x + 1));
                        // The search runs on lowercased text, but the replacement is made in the
                        // original message at the same indices, swapping each span for an
                        // equal-length run of replaceChar.
                        message = message.Remove((int)(x.x), (int)(x.y - x.x + 1)).Insert((int)(x.x), replacement);
                    }
                }
            }
            else
            {
                List<int> ignoredIndices = mFilters.GetIgnoredIndicies();
                Regex[] filters = mFilters.Filter;
                for (int i = 0; i < filters.Length; ++i)
                {
                    if (!ignoredIndices.Contains(i))
                    {
                        // Matches come from the message as it was when this pattern started; since
                        // each replacement keeps the length, their indices stay valid. Example: a
                        // match "ab cd" becomes "** **".
                        foreach (Match match in (filters[i].Matches(message)))
                        {
                            var fix = mNonWhitespaceCharacters.Replace(match.Value, replaceChar.ToString());

                            DebugUtils.Assert(fix.Length == match.Value.Length, "Fixed different number of characters then were matched");

                            var beginning = message.Substring(0, match.Index);
                            var end = message.Substring(match.Index + fix.Length);

                            message = StringUtil.EmptyStringBuilder.Append(beginning).Append(fix).Append(end).ToString();
                        }
                    }
                }
            }

            return message;
        }

        /// <summary>
        /// In Chinese mode the trie also runs, on the message with whitespace removed.
        /// includeIgnoredMatches affects only the pattern sets.
        /// </summary>
        public bool IsProfane( string message, bool includeIgnoredMatches = false )
        {
            if (Singleton<Config>.Inst.CHINESE_FILTERING)
            {
                return mFilters.HasMatch(message, includeIgnoredMatches) ||
                       ValidateChinese(message);
            }
            return mFilters.HasMatch(message, includeIgnoredMatches);
        }

        /// <summary>
        /// Accepts lengths from MinNameChar up to MaxNameChar minus one; with the defaults 3 and 14
        /// that is 3 to 13 characters.
        /// </summary>
        public bool IsCorrextSizeBaseName( string message )
        {
            if( message.Length >= MaxNameChar )
            {
                return false;
            }
            if( message.Length < MinNameChar )
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Checks the minimum length but not the maximum. Every main pattern applies,
        /// language-exempt ones included, along with the base-name, base/fleet-name and, in Chinese
        /// mode, trie checks; any hit rejects the name.
        /// </summary>
        public bool IsAcceptableBaseName( string message )
        {
            if( message.Length < MinNameChar )
            {
                return false;
            }
            if( mFilters.HasMatch( message, true ) )
            {
                return false;
            }
            if( mBadAllianceBaseNameFilter.HasMatch( message ) )
            {
                return false;
            }
            if( IsBadBaseFleetName( message ) )
            {
                return false;
            }
            if( Singleton<Config>.Inst.CHINESE_FILTERING )
            {
                if( ValidateChinese( message ) )
                {
                    return false;
                }
            }
            return true;
        }

        public bool IsBadInputCharacter( string message )
        {
            return mCharacterInputFilter.HasMatch( message );
        }

        public bool IsBadBaseFleetName( string message )
        {
            return mBadBaseFleetName.HasMatch( message );
        }

        /// <summary>
        /// True when any of the three checks matches; the profanity check passes true, so no
        /// pattern is skipped for the language.
        /// </summary>
        public bool IsBadAllianceName( string message )
        {
            return mBadAllianceBaseNameFilter.HasMatch( message ) ||
                    mBadAllianceName.HasMatch( message ) ||
                    IsProfane( message, true );
        }

        /// <summary>
        /// Checks one typed character, paired with the previous one when given ('\0' meaning none),
        /// so patterns spanning two characters can be caught. A character the font cannot draw is
        /// rejected before any pattern runs.
        /// </summary>
        public bool IsBadAllianceNameInput( char c, char prev = '\0' )
        {
            // Check for non-supported unicode text in chinese. Especially since our default font doesn't support unicode
            if( Singleton<Gfx>.Inst.FontHasUnicode( c ) == false )
            {
                return true;
            }
            var fullString = StringUtil.EmptyStringBuilder;
            if( prev != '\0' )
            {
                fullString = fullString.Append( prev );
            }
            fullString = fullString.Append( c );
            string str = fullString.ToString();
            
            return mAllianceNameInputFilter.HasMatch( str );
        }

        public bool IsBadAllianceTag( string message )
        {
            return mBadAllianceBaseNameFilter.HasMatch( message ) || 
                mBadAllianceTag.HasMatch( message ) || 
                IsProfane( message, true );
        }

        /// <summary>
        /// Same scheme as IsBadAllianceNameInput, against the tag input patterns.
        /// </summary>
        public bool IsBadAllianceTagInput( char c, char prev = '\0' )
        {
            // Check for non-supported unicode text in chinese. Especially since our default font doesn't support unicode
            if( Singleton<Gfx>.Inst.FontHasUnicode( c ) == false )
            {
                return true;
            }
            var fullString = StringUtil.EmptyStringBuilder;
            if( prev != '\0')
            {
                fullString = fullString.Append( prev );
            }
            fullString = fullString.Append( c );
            string str = fullString.ToString();
            
            return mAllianceTagInputFilter.HasMatch( str );
        }

        public bool IsBadAllianceDescription( string message ) 
        {
            return IsProfane( message, true );
        }

        /// <summary>
        /// Only the single character is tested; no previous character is considered.
        /// </summary>
        public bool IsBadAllianceDescriptionInput( char c )
        {
            if( Singleton<Gfx>.Inst.FontHasUnicode( c ) == false )
            {
                return true;
            }
            return mAllianceDescInputFilter.HasMatch( c.ToString() );
        }

        /// <summary>
        /// Returns '\0' to reject the character and the character itself to accept it. The
        /// character alone is checked against the input-character patterns and the font; if that
        /// passes and text is non-empty, the text with the character appended at the end is checked
        /// as a base/fleet name.
        /// </summary>
        public char ValidatePlayerNameCharacter( StringBuilder text, int charIndex, char addedChar )
        {
            bool ret = IsBadInputCharacter( addedChar.ToString() ) || !Singleton<Gfx>.Inst.FontHasUnicode( addedChar );
            if( !ret && text.Length > 0 )
            {
                ret = IsBadBaseFleetName( StringUtil.EmptyStringBuilder.Append(text).Append(addedChar).ToString() );
            }
            return ret ? '\0' : addedChar;
        }

        /// <summary>
        /// Same checks as ValidatePlayerNameCharacter, made through the singleton instance.
        /// </summary>
        public char ValidateFleetNameCharacter( StringBuilder text, int charIndex, char addedChar )
        {
            bool ret = Singleton<ProfanityFilter>.Inst.IsBadInputCharacter( addedChar.ToString() ) || !Singleton<Gfx>.Inst.FontHasUnicode( addedChar );
            if( !ret && text.Length > 0 )
            {
                ret = Singleton<ProfanityFilter>.Inst.IsBadBaseFleetName( StringUtil.EmptyStringBuilder.Append(text).Append(addedChar).ToString() );
            }
            return ret ? '\0' : addedChar;
        }

        public char ValidateBookmarkNameCharacter( StringBuilder text, int charIndex, char addedChar)
        {
            bool ret = Singleton<ProfanityFilter>.Inst.IsBadInputCharacter( addedChar.ToString() ) || !Singleton<Gfx>.Inst.FontHasUnicode( addedChar );
            if( !ret && text.Length > 0 )
            {
                ret = Singleton<ProfanityFilter>.Inst.IsBadBaseFleetName( StringUtil.EmptyStringBuilder.Append(text).Append(addedChar).ToString() );
            }
            return ret ? '\0' : addedChar;
        }

        /// <summary>
        /// Replaces every match of each input-character pattern not ignored for the default
        /// language with replacement, which can change the message length.
        /// </summary>
        public string ReplaceProfaneBookmarkCharacters( string message, string replacement )
        {
            List<int> ignoredIndices = mCharacterInputFilter.GetIgnoredIndicies();
            Regex[] filters = mCharacterInputFilter.Filter;
            for (int i = 0; i < filters.Length; ++i)
            {
                if (!ignoredIndices.Contains(i) && filters[i].IsMatch(message))
                {
                    message = filters[i].Replace(message, replacement);
                }
            }
            return message;
        }

        // Private interface
        private bool ValidateChinese(string message)
        {
            // remove whitespace to prevent players from avoiding the filter using spaces between characters
            message = Regex.Replace(message, @"\s+", string.Empty);
            var matches = FindAllMatches(message);

            return matches != null && matches.Capacity > 0;
        }
    }
}
