/*
 * Turns raw values, mostly numbers held as strings, into display text: time spans in several unit
 * styles, percentages laid out per language, ordinals, Roman numerals, grouped or abbreviated
 * numbers, plus helpers for hashing, sanitising and dumping dictionaries. ProcessTextFormat is the
 * hub. It walks a format code string one character at a time and passes the text through the
 * formatter that each code selects, so codes chain from left to right. Many methods share one
 * static StringBuilder through EmptyStringBuilder, which clears it on each read, so a result must
 * become a string before another such call runs. The time formatters read unit labels that start
 * as English defaults until ProcessLocalisedTimeValues replaces them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

using Game;
using Game.Utils;

using Lib.Engine.GameData;

using UnityEngine;

using Mathf = UnityEngine.Mathf;

namespace Lib.Core.Utils
{
    // Inside Lib.Core the name Math means the namespace Lib.Core.Math.
    using Math = System.Math;

    public static class StringUtil
    {
        // Constants
        private const int MINUTES = 60;
        private const int HOURS = 3600;            // 60 * 60
        private const int DAYS = 86400;          //  60 * 60 * 24

        /// <summary>
        /// Starts with room for 4096 characters and has a maximum capacity of 65536; appending past
        /// that maximum throws. It is public and handed out by EmptyStringBuilder, so any caller
        /// still holding it sees its contents wiped by the next EmptyStringBuilder read.
        /// </summary>
        public static StringBuilder SharedStringBuilder = new StringBuilder(4*1024,64*1024);
        /// <summary>
        /// Indexed by number % 10, so 1 gives "st", 2 gives "nd", 3 gives "rd" and every other last
        /// digit gives "th"; the 11 to 13 exception is handled in FormatNumberOrdinal before this
        /// lookup.
        /// </summary>
        private static readonly string[] NUMBER_ORDINAL_SUFFIXES = new[] {"th", "st", "nd", "rd", "th", "th", "th", "th", "th", "th"};
        /// <summary>
        /// The index is the value itself, covering 0 to 20, with 0 mapping to an empty string;
        /// FormatRomanNumeralStr leaves larger numbers as digits.
        /// </summary>
        private static readonly string[] ROMAN_NUMERALS = new []{"", "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X","XI","XII","XIII","XIV","XV","XVI","XVII","XVIII","XIX","XX"};

        /// <summary>
        /// A pair of composite format strings, each with a {0} slot for the magnitude; the negative
        /// template carries its own minus sign because callers always pass the absolute value.
        /// </summary>
        private struct PercFormatter
        {
            internal string PositiveStr;
            internal string NegativeStr;
        }

        /// <summary>
        /// Used for any language that has no entry in PERC_FORMAT_LANGUAGE; it puts a space before
        /// the sign, so 12 becomes "12 %".
        /// </summary>
        private static readonly PercFormatter DEFAULT_PERC_FORMAT = new PercFormatter()
        {
            PositiveStr = "{0} %",
            NegativeStr = "-{0} %" 
        };

        /// <summary>
        /// Keyed by the language string read from Config.DEFAULT_LANGUAGE_DISPLAYABLE; with these
        /// entries 12 becomes "%12" for tr_TR and "12%" for ko_KR.
        /// </summary>
        private static readonly Dictionary<string, PercFormatter> PERC_FORMAT_LANGUAGE = new Dictionary<string, PercFormatter>()
        {
            {"tr_TR", new PercFormatter() {
                PositiveStr = "%{0}",
                NegativeStr = "-%{0}"}
            },
            {"ko_KR", new PercFormatter() {
                PositiveStr = "{0}%",
                NegativeStr = "-{0}%"}
            }
        };

        #region Localisation data

        /// <summary>
        /// English fallbacks for the compact time formatters; they stay in force until
        /// ProcessLocalisedTimeValues overwrites them.
        /// </summary>
        private static string mSecShort = "s";
        private static string mMinShort = "m";
        private static string mHourShort = "h";
        private static string mDayShort = "d";
        private static string mInfinity = "Infinity";

        /// <summary>
        /// Full unit words used only by FormatTimeFullUnitStr, which puts the same word after any
        /// count, including counts above one.
        /// </summary>
        private static string mSecFullSingle = "Sec";
        private static string mMinFullSingle = "Min";
        private static string mHrFullSingle = "Hour";
        private static string mDayFullSingle = "Day";

        #endregion

        /// <summary>
        /// Returns the same shared instance on every read, with nothing new allocated; callers must
        /// finish and ToString their result before anything else reads this property.
        /// </summary>
        public static StringBuilder EmptyStringBuilder
        {
            get
            {
                StringBuilder builder = SharedStringBuilder;
   
                // Setting Length to zero drops the old text but keeps the allocated capacity.
                builder.Length = 0;
                
                return builder;
            }
        }

        // Store localised short form time values
        public static void ProcessLocalisedTimeValues ()
        {
            // Each key is resolved through Context.Root.Process when this runs; the labels are not
            // refreshed afterwards unless this method is called again.
            mSecShort = Context.Root.Process ("[/s.seconds_short]");
            mMinShort = Context.Root.Process ("[/s.minutes_short]");
            mHourShort = Context.Root.Process ("[/s.hours_short]");
            mDayShort = Context.Root.Process ("[/s.days_short]");
            mInfinity = Context.Root.Process("[/s.infinity]");

            mSecFullSingle = Context.Root.Process("[/s.time_unit_second]");
            mMinFullSingle = Context.Root.Process("[/s.time_unit_minute]");
            mHrFullSingle = Context.Root.Process("[/s.time_unit_hour]");
            mDayFullSingle = Context.Root.Process("[/s.time_unit_day]");
        }

        /// <summary>
        /// A new Regex is built on each call, so callers that validate often should keep the
        /// returned instance.
        /// </summary>
        public static Regex CreateEmailValidationRegex()
        {
            // Anchored at both ends: the local part must not start with a dot and the lookahead
            // rejects two dots in a row anywhere after it; the host must not start with a dot and
            // must end in one or more dot-separated labels of 2 to 63 letters (no digits) from the
            // same ranges.
            return new Regex(@"^(?!\.)((?!.*\.{2})[a-zA-Z0-9\u0080-\u00FF\u0100-\u017F\u0180-\u024F\u0250-\u02AF\u0300-\u036F\u0370-\u03FF\u0400-\u04FF\u0500-\u052F\u0530-\u058F\u0590-\u05FF\u0600-\u06FF\u0700-\u074F\u0750-\u077F\u0780-\u07BF\u07C0-\u07FF\u0900-\u097F\u0980-\u09FF\u0A00-\u0A7F\u0A80-\u0AFF\u0B00-\u0B7F\u0B80-\u0BFF\u0C00-\u0C7F\u0C80-\u0CFF\u0D00-\u0D7F\u0D80-\u0DFF\u0E00-\u0E7F\u0E80-\u0EFF\u0F00-\u0FFF\u1000-\u109F\u10A0-\u10FF\u1100-\u11FF\u1200-\u137F\u1380-\u139F\u13A0-\u13FF\u1400-\u167F\u1680-\u169F\u16A0-\u16FF\u1700-\u171F\u1720-\u173F\u1740-\u175F\u1760-\u177F\u1780-\u17FF\u1800-\u18AF\u1900-\u194F\u1950-\u197F\u1980-\u19DF\u19E0-\u19FF\u1A00-\u1A1F\u1B00-\u1B7F\u1D00-\u1D7F\u1D80-\u1DBF\u1DC0-\u1DFF\u1E00-\u1EFF\u1F00-\u1FFF\u20D0-\u20FF\u2100-\u214F\u2C00-\u2C5F\u2C60-\u2C7F\u2C80-\u2CFF\u2D00-\u2D2F\u2D30-\u2D7F\u2D80-\u2DDF\u2F00-\u2FDF\u2FF0-\u2FFF\u3040-\u309F\u30A0-\u30FF\u3100-\u312F\u3130-\u318F\u3190-\u319F\u31C0-\u31EF\u31F0-\u31FF\u3200-\u32FF\u3300-\u33FF\u3400-\u4DBF\u4DC0-\u4DFF\u4E00-\u9FFF\uA000-\uA48F\uA490-\uA4CF\uA700-\uA71F\uA800-\uA82F\uA840-\uA87F\uAC00-\uD7AF\uF900-\uFAFF\.!#$%&'*+-/=?^_`{|}~\-\d]+)@(?!\.)([a-zA-Z0-9\u0080-\u00FF\u0100-\u017F\u0180-\u024F\u0250-\u02AF\u0300-\u036F\u0370-\u03FF\u0400-\u04FF\u0500-\u052F\u0530-\u058F\u0590-\u05FF\u0600-\u06FF\u0700-\u074F\u0750-\u077F\u0780-\u07BF\u07C0-\u07FF\u0900-\u097F\u0980-\u09FF\u0A00-\u0A7F\u0A80-\u0AFF\u0B00-\u0B7F\u0B80-\u0BFF\u0C00-\u0C7F\u0C80-\u0CFF\u0D00-\u0D7F\u0D80-\u0DFF\u0E00-\u0E7F\u0E80-\u0EFF\u0F00-\u0FFF\u1000-\u109F\u10A0-\u10FF\u1100-\u11FF\u1200-\u137F\u1380-\u139F\u13A0-\u13FF\u1400-\u167F\u1680-\u169F\u16A0-\u16FF\u1700-\u171F\u1720-\u173F\u1740-\u175F\u1760-\u177F\u1780-\u17FF\u1800-\u18AF\u1900-\u194F\u1950-\u197F\u1980-\u19DF\u19E0-\u19FF\u1A00-\u1A1F\u1B00-\u1B7F\u1D00-\u1D7F\u1D80-\u1DBF\u1DC0-\u1DFF\u1E00-\u1EFF\u1F00-\u1FFF\u20D0-\u20FF\u2100-\u214F\u2C00-\u2C5F\u2C60-\u2C7F\u2C80-\u2CFF\u2D00-\u2D2F\u2D30-\u2D7F\u2D80-\u2DDF\u2F00-\u2FDF\u2FF0-\u2FFF\u3040-\u309F\u30A0-\u30FF\u3100-\u312F\u3130-\u318F\u3190-\u319F\u31C0-\u31EF\u31F0-\u31FF\u3200-\u32FF\u3300-\u33FF\u3400-\u4DBF\u4DC0-\u4DFF\u4E00-\u9FFF\uA000-\uA48F\uA490-\uA4CF\uA700-\uA71F\uA800-\uA82F\uA840-\uA87F\uAC00-\uD7AF\uF900-\uFAFF\-\.\d]+)((\.([a-zA-Z\u0080-\u00FF\u0100-\u017F\u0180-\u024F\u0250-\u02AF\u0300-\u036F\u0370-\u03FF\u0400-\u04FF\u0500-\u052F\u0530-\u058F\u0590-\u05FF\u0600-\u06FF\u0700-\u074F\u0750-\u077F\u0780-\u07BF\u07C0-\u07FF\u0900-\u097F\u0980-\u09FF\u0A00-\u0A7F\u0A80-\u0AFF\u0B00-\u0B7F\u0B80-\u0BFF\u0C00-\u0C7F\u0C80-\u0CFF\u0D00-\u0D7F\u0D80-\u0DFF\u0E00-\u0E7F\u0E80-\u0EFF\u0F00-\u0FFF\u1000-\u109F\u10A0-\u10FF\u1100-\u11FF\u1200-\u137F\u1380-\u139F\u13A0-\u13FF\u1400-\u167F\u1680-\u169F\u16A0-\u16FF\u1700-\u171F\u1720-\u173F\u1740-\u175F\u1760-\u177F\u1780-\u17FF\u1800-\u18AF\u1900-\u194F\u1950-\u197F\u1980-\u19DF\u19E0-\u19FF\u1A00-\u1A1F\u1B00-\u1B7F\u1D00-\u1D7F\u1D80-\u1DBF\u1DC0-\u1DFF\u1E00-\u1EFF\u1F00-\u1FFF\u20D0-\u20FF\u2100-\u214F\u2C00-\u2C5F\u2C60-\u2C7F\u2C80-\u2CFF\u2D00-\u2D2F\u2D30-\u2D7F\u2D80-\u2DDF\u2F00-\u2FDF\u2FF0-\u2FFF\u3040-\u309F\u30A0-\u30FF\u3100-\u312F\u3130-\u318F\u3190-\u319F\u31C0-\u31EF\u31F0-\u31FF\u3200-\u32FF\u3300-\u33FF\u3400-\u4DBF\u4DC0-\u4DFF\u4E00-\u9FFF\uA000-\uA48F\uA490-\uA4CF\uA700-\uA71F\uA800-\uA82F\uA840-\uA87F\uAC00-\uD7AF\uF900-\uFAFF]){2,63})+)$");
        }

        /// <summary>
        /// Splits on capital 'E' and drops the first character after it; with "ProgressMax,P|E,100"
        /// the second piece is ",100", giving "100". Returns null when there is no 'E', and ignores
        /// anything after a second 'E'.
        /// </summary>
        public static string ExtractDefaultValue(string format)
        {
            // Eg max: ProgressMax,P|E,100
            string[] values = format.Split('E');
            
            // With a single piece there is no 'E'. The Substring(1) below needs at least one
            // character after the 'E'.
            if (values.Length == 1)
            {
                return null;
            }
            // Trim First Character from string (generally ',')
            return values[1].Substring(1);
        }

        /// <summary>
        /// string.Format with the invariant culture, so numbers read the same on every device.
        /// </summary>
        public static string FormatInvariant(string format, params object[] args)
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, format, args);
        }

        /// <summary>
        /// Grows by one entry per distinct value and nothing removes entries.
        /// </summary>
        private static readonly Dictionary<int, string> sIntStrings = new Dictionary<int, string>();

        /// <summary>
        /// value.ToString(), kept after the first call so that labels set again and again don't
        /// allocate a new string each time.
        /// </summary>
        public static string ToStringCached(this int value)
        {
            string text;
            if (!sIntStrings.TryGetValue(value, out text))
            {
                text = value.ToString();
                sIntStrings[value] = text;
            }
            return text;
        }

        /// <summary>
        /// Because this is an extension method, it can be called on a null string reference without
        /// a NullReferenceException.
        /// </summary>
        public static bool IsNullOrEmpty(this string text)
        {
            return string.IsNullOrEmpty(text);
        }

        /// <summary>
        /// Appends an English ordinal suffix to numeric text and returns any other text unchanged;
        /// the suffix goes on the original text, so "1,021" becomes "1,021st".
        /// </summary>
        public static string FormatNumberOrdinal(string text)
        {
            int number;

            // Commas are stripped only for parsing, so grouped output from FormatNumberPlacesStr
            // (the ',' code) can be chained into 'o'. The number must not be negative, because C#
            // % keeps the sign and the remainder is used directly as an array index.
            if (int.TryParse(text.Replace(",", string.Empty), out number))
            {
                // Values ending in 11, 12 or 13 take "th" whatever their last digit, so 112 gives
                // "112th", not "112nd".
                if (number%100 >= 11 && number%100 <= 13)
                {
                    return text + "th";
                }
                int modTen = number%10;
                return text + NUMBER_ORDINAL_SUFFIXES[modTen];                   
            }

            return text;
        }
        
        /// <summary>
        /// The lazy pattern removes each span from '&lt;' to the nearest '&gt;', so
        /// "&lt;b&gt;Hi&lt;/b&gt;" becomes "Hi". '.' does not match a newline here, so a tag split
        /// across lines is left in place.
        /// </summary>
        public static string StripHTML(string text)
        {
            return System.Text.RegularExpressions.Regex.Replace(text, "<.*?>", String.Empty);
        }

        /// <summary>
        /// Numeric text becomes a Roman numeral for 0 to 20 when the config allows numerals; larger
        /// numbers and non-numeric text come back unchanged.
        /// </summary>
        public static string FormatRomanNumeralStr(string text)
        {
            int number;

            if (text != null && text.Length > 0 && int.TryParse(text, out number))
            {
                if (Singleton<Config>.Inst.ALLOW_ROMAN_NUMERALS)
                {
                    // Only the upper bound is checked, so the number is expected to be zero or
                    // more.
                    if (number < ROMAN_NUMERALS.Length)
                    {
                        return ROMAN_NUMERALS[number];
                    }
                }
                else
                {
                    // With numerals off, zero still becomes an empty string, which matches the
                    // empty first entry of ROMAN_NUMERALS.
                    if (number == 0)
                    {
                        return string.Empty;
                    }
                }
            }
            return text;
        }

        /// <summary>
        /// Scales a number and cuts it to an integer; ProcessTextFormat uses it with 10 for 'G' and
        /// 6 for 'g'.
        /// </summary>
        public static string FormatUnitConversionFactor (string text, float conversionFactor)
        {
            float number;
            
            if (float.TryParse (text, out number)) 
            {
                // The int cast truncates toward zero: "2.57" with factor 10 gives 25.7 and then
                // "25".
                return ((int)(number * conversionFactor)).ToString (); 
            }
            
            return text;
        }

        /// <summary>
        /// Scales a number and truncates it to two decimals; ProcessTextFormat uses it for 'S'.
        /// </summary>
        public static string FormatUnitConversionFactorFloat(string text, float conversionFactor)
        {
            float number;

            if (float.TryParse(text, out number))
            {
                // Multiplying by 100, truncating and dividing by 100 keeps two decimals without
                // rounding: 1.2345 with factor 1 gives 123.45, then 123, then "1.23".
                return (Math.Truncate(number * conversionFactor * 100f) / 100.0).ToString();
            }

            return text;
        }

        // Format Seconds to "1d 2h 03m 04s" style
        public static string FormatTime(int time)
        {
            // The shared builder is cleared, filled and copied to a string at once, so the
            // returned string does not change when the builder is reused. 65 gives "1m 05s" and 5
            // gives "5s".
            return FormatTimeBuilder(time, EmptyStringBuilder).ToString();
        }

        #region color formatting
        public static string AddFontColour(string text, string fontColor)
        {
            return EmptyStringBuilder.Append("<font color = '")
                .Append(fontColor)
                .Append("'>")
                .Append(text)
                .Append("</font>").ToString();
        }
        #endregion

        /// <summary>
        /// Appends to the caller's builder without clearing it. Successive division splits
        /// non-negative seconds into days, hours, minutes and seconds. Leading zero units are left
        /// out, but once a larger unit appears the minutes and seconds are always written and
        /// zero-padded.
        /// </summary>
        public static StringBuilder FormatTimeBuilder(int time, StringBuilder builder)
        {
            // Each unit takes its share and subtracts it, so the next division sees only the
            // remainder: 86700 gives 1 day, then 300 seconds, then 0 hours, 5 minutes and 0
            // seconds.
            int days = time / DAYS;
            time -= (days * DAYS);

            int hours = time / HOURS;
            time -= (hours * HOURS);

            int minutes = time / MINUTES;
            time -= (minutes * MINUTES);

            int seconds = time;

            // Days
            if (days > 0)
            {
                builder.Append(days).Append(mDayShort).Append(" ");
            }

            // Hours
            if (hours > 0)
            {
                builder.Append(hours).Append(mHourShort).Append(" ");
            }

            // Minutes
            if (minutes > 0 || hours > 0 || days > 0)
            {
                // Zero hours are skipped even when days exist, so 86700 prints as "1d 05m 00s".
                // Minutes are padded only when a larger unit precedes them.
                if (hours > 0 || days > 0)
                {
                    builder.Append(minutes.ToString("00")).Append(mMinShort).Append(" ");
                }
                else
                {
                    builder.Append(minutes).Append(mMinShort).Append(" ");
                }
            }

            // Seconds
            if (minutes > 0 || hours > 0 || days > 0)
            {
                // Seconds get two digits whenever any larger unit was written, and stay unpadded
                // when they stand alone.
                builder.Append(seconds.ToString("00")).Append(mSecShort);
            }
            else
            {
                builder.Append(seconds).Append(mSecShort);
            }

            return builder;
        }

        /// <summary>
        /// Writes time as 00:MM:SS with a fixed "00" hours field. It appends to the caller's
        /// builder without clearing it, so the caller must pass an empty one. 125 gives "00:02:05".
        /// </summary>
        public static string FormatCombatReplayTimer(int time, StringBuilder builder)
        {
            int minutes = time / MINUTES;
            time -= (minutes * MINUTES);

            int seconds = time;


            builder.Append("00:");


            // Minutes are padded only below 10 and are never wrapped into hours, so 6000 seconds
            // gives "00:100:00".
            if (minutes > 0)
            {
                if (minutes < 10)
                    builder.Append('0');

                builder.Append(minutes).Append(':');
            }
            else
            {
                builder.Append("00:");
            }


            if (seconds > 0)
            {
                if (seconds < 10)
                {
                    builder.Append('0');
                }

                builder.Append(seconds);
            }
            else
            {
                builder.Append("00");
            }


            return builder.ToString();
        }

        // Format Seconds to M:SS
        public static string FormatCombatTimer(int time, StringBuilder builder)
        {
            // Like the replay timer but without an hours field and without padding the minutes:
            // 125 gives "2:05" and 0 gives "0:00". The caller's builder is not cleared here
            // either.
            int minutes = time / MINUTES;
            time -= (minutes * MINUTES);

            int seconds = time;


            if (minutes > 0)
            {
                builder.Append(minutes).Append(':');
            }
            else
            {
                builder.Append("0:");
            }

            if (seconds > 0)
            {
                if (seconds < 10)
                {
                    builder.Append('0');
                }

                builder.Append(seconds);
            }
            else
            {
                builder.Append("00");
            }


            return builder.ToString();
        }

        /// <summary>
        /// Fractional seconds are rounded up before formatting, so "59.2" becomes 60 and prints as
        /// "1m 00s"; non-numeric text is returned unchanged.
        /// </summary>
        public static string FormatTimeStr(string text)
        {
            float number;
            if (float.TryParse(text, out number))
            {
                return FormatTime(Mathf.CeilToInt(number));
            }
            return text;
        }

        /// <summary>
        /// Prints only the largest non-zero unit and drops the rest, so 7199 gives "1h". Unlike
        /// FormatTimeHighestUnitStr it rounds to the nearest second rather than up, and it has no
        /// case for -1.
        /// </summary>
        public static string FormatFleetTimeStr(float value)
        {
            StringBuilder builder = EmptyStringBuilder;
            int intValue = Mathf.RoundToInt(value);

            int days = intValue / DAYS;
            if (days > 0)
            {
                return builder.Append(days).Append(mDayShort).ToString();
            }

            int hours = intValue / HOURS;
            if (hours > 0)
            {
                return builder.Append(hours).Append(mHourShort).ToString();
            }

            int minutes = intValue / MINUTES;
            if (minutes > 0)
            {
                return builder.Append(minutes).Append(mMinShort).ToString();
            }

            return builder.Append(intValue).Append(mSecShort).ToString();
        }

        /// <summary>
        /// Text that doesn't parse as a number is passed through unchanged, as with the other
        /// string overloads here.
        /// </summary>
        public static string FormatFleetTimeStr(string text)
        {
            float number;
            if (float.TryParse(text, out number))
            {
                return FormatFleetTimeStr(number);
            }
            return text;
        }

        public static string FormatTimeHighestUnitStr(string text)
        {
            float number;
            if (float.TryParse(text, out number))
            {
                return FormatTimeHighestUnitStr(number);
            }
            return text;
        }

        public static string FormatTimeHighestUnitStr(float value)
        {
            // -1 is treated as a marker for no limit and shows the localised infinity label
            // instead of a time.
            if (value == -1)
            {
                return mInfinity;
            }

            StringBuilder builder = EmptyStringBuilder;
            // Rounding up means 59.1 seconds shows as "1m", not "59s". The remainders below are
            // computed, but only the largest non-zero unit is printed.
            int intValue = Mathf.CeilToInt(value);

            int days = intValue / DAYS;
            intValue -= (days * DAYS);

            int hours = intValue / HOURS;
            intValue -= (hours * HOURS);

            int minutes = intValue / MINUTES;
            intValue -= (minutes * MINUTES);

            int seconds = intValue;

            if (days > 0)
            {
                return builder.Append(days).Append(mDayShort).ToString();
            }

            if (hours > 0)
            {
                return builder.Append(hours).Append(mHourShort).ToString();
            }

            if (minutes > 0)
            {
                return builder.Append(minutes).Append(mMinShort).ToString();
            }

            return builder.Append(seconds).Append(mSecShort).ToString();
        }

        public static string FormatTimeTwoHighestUnitsStr(string text)
        {
            float number;
            if (float.TryParse(text, out number))
            {
                return FormatTimeTwoHighestUnitsStr(number);
            }
            return text;
        }

        /// <summary>
        /// Prints the two largest units starting from the first non-zero one: 3725 gives "1h 02m"
        /// and 90061 gives "1d 1h". The second unit is zero-padded except after days, and -1 shows
        /// the infinity label.
        /// </summary>
        public static string FormatTimeTwoHighestUnitsStr(this float value)
        {
            if (value == -1)
            {
                return mInfinity;
            }

            StringBuilder builder = EmptyStringBuilder;
            int intValue = Mathf.CeilToInt(value);

            int days = intValue / DAYS;
            intValue -= (days * DAYS);

            int hours = intValue / HOURS;
            intValue -= (hours * HOURS);

            int minutes = intValue / MINUTES;
            intValue -= (minutes * MINUTES);

            int seconds = intValue;

            // The second unit is printed even when it is zero, so 86400 gives "1d 0h".
            if (days > 0)
            {
                return builder.Append(days).Append(mDayShort).Append(" ").Append(hours).Append(mHourShort).ToString();
            }

            if (hours > 0)
            {
                return builder.Append(hours).Append(mHourShort).Append(" ").Append(minutes.ToString("00")).Append(mMinShort).ToString();
            }

            if (minutes > 0)
            {
                return builder.Append(minutes).Append(mMinShort).Append(" ").Append(seconds.ToString("00")).Append(mSecShort).ToString();
            }

            return builder.Append(seconds).Append(mSecShort).ToString();
        }

        /// <summary>
        /// Like the two-unit form but with three units: 3725 gives "1h 02m 05s" and 90061 gives "1d
        /// 1h 01m". Unlike the one and two unit forms, -1 gets no special case here.
        /// </summary>
        public static string FormatTimeThreeHighestUnitsStr(string text)
        {
            float number;
            if (float.TryParse(text, out number))
            {
                StringBuilder builder = EmptyStringBuilder;
                int intValue = Mathf.CeilToInt(number);

                int days = intValue / DAYS;
                intValue -= (days * DAYS);

                int hours = intValue / HOURS;
                intValue -= (hours * HOURS);

                int minutes = intValue / MINUTES;
                intValue -= (minutes * MINUTES);

                int seconds = intValue;

                if (days > 0)
                {
                    return builder.Append(days).Append(mDayShort).Append(" ")
                        .Append(hours).Append(mHourShort).Append(" ")
                        .Append(minutes.ToString("00")).Append(mMinShort).ToString();
                }

                if (hours > 0)
                {
                    return builder.Append(hours).Append(mHourShort).Append(" ")
                        .Append(minutes.ToString("00")).Append(mMinShort).Append(" ")
                        .Append(seconds.ToString("00")).Append(mSecShort).ToString();
                }

                if (minutes > 0)
                {
                    return builder.Append(minutes).Append(mMinShort).Append(" ")
                        .Append(seconds.ToString("00")).Append(mSecShort).ToString();
                }

                return builder.Append(seconds).Append(mSecShort).ToString();
            }
            return text;
        }

        /// <summary>
        /// Writes every non-zero unit with its full word and skips zero units, so 3605 gives "1
        /// Hour 5 Sec". An input of 0 yields an empty string.
        /// </summary>
        public static string FormatTimeFullUnitStr(string text)
        {
            float number;
            if (float.TryParse(text, out number))
            {
                StringBuilder builder = EmptyStringBuilder;
                int intValue = Mathf.CeilToInt(number);

                int days = intValue / DAYS;
                intValue -= (days * DAYS);
                if (days > 0)
                {
                    builder.Append(days).Append(" ").Append(mDayFullSingle).Append(" ");
                }

                int hours = intValue / HOURS;
                intValue -= (hours * HOURS);
                if (hours > 0)
                {
                    builder.Append(hours).Append(" ").Append(mHrFullSingle).Append(" ");
                }

                int minutes = intValue / MINUTES;
                intValue -= (minutes * MINUTES);
                if (minutes > 0)
                {
                    builder.Append(minutes).Append(" ").Append(mMinFullSingle).Append(" ");
                }

                int seconds = intValue;
                if (seconds > 0)
                {
                    builder.Append(seconds).Append(" ").Append(mSecFullSingle);
                }

                // Trim removes the space left after the last unit when the seconds are zero, as
                // with 3600, which gives "1 Hour".
                return builder.ToString().Trim();
            }
            return text;
        }

        /// <summary>
        /// Turns a fraction into a percentage number with no rounding and no sign: "0.25" gives
        /// "25".
        /// </summary>
        public static string FormatPercentageFloat(string text)
        {
            float number;
            if (float.TryParse(text, out number))
            {
                return (number * 100).ToString();
            }

            return text;
        }

        /// <summary>
        /// Takes the complement of a fraction before rounding, so "0.3" gives 70; this is the 'P'
        /// code.
        /// </summary>
        public static string FormatPercentageAbsCeilOneMinus(string text)
        {
            float number;
            if (float.TryParse(text, out number))
            {
                return FormatPercentageAbsCeil(1 - number).ToString();
            }

            return text;
        }

        public static string FormatPercentageAbsCeil (string text)
        {
            float number;
            if (float.TryParse (text, out number)) 
            {
                return FormatPercentageAbsCeil(number).ToString();
            }
            
            return text;
        }

        /// <summary>
        /// Converts a fraction to a whole percentage, rounding away from zero and keeping the sign:
        /// 0.123 gives 13 and -0.123 gives -13.
        /// </summary>
        public static int FormatPercentageAbsCeil (float value)
        {
            float valPercentage = value * 100;
            float absValPercentage = Mathf.Abs (valPercentage);
            float remainder = absValPercentage % 1.0f;
        
            // Float error can leave a whole percentage a hair off, such as 70.00001 or 69.99999.
            // Snapping within 0.0001 gives 70 for both, where plain rounding away from zero would
            // give 71 for the first.
            if (remainder <= 0.0001f)
            {
                return Mathf.FloorToInt (absValPercentage) * (int)Mathf.Sign (valPercentage);
            }
            
            if (remainder >= 0.9999f)
            {
                return Mathf.CeilToInt (absValPercentage) * (int)Mathf.Sign (valPercentage);
            }
            
            // Negative values take Floor so they round away from zero, mirroring Ceil for positive
            // values.
            if (valPercentage < 0)
            {
                return Mathf.FloorToInt (valPercentage);
            }
        
            return Mathf.CeilToInt (valPercentage);
        }

        public static string FormatPercentageStrFloat (string text)
        {
            float number;
            if (float.TryParse (text, out number))
            {
                return FormatPercentageStrFloat(number);
            }
            
            return text;
        }

        /// <summary>
        /// The value is shown as given, not multiplied by 100, and the magnitude goes through
        /// FormatNumberPlacesStr. That groups digits and rounds to a whole number, so 12.6 gives
        /// "13 %" in the default layout.
        /// </summary>
        public static string FormatPercentageStrFloat(float value)
        {
            string language = Singleton<Config>.Inst.DEFAULT_LANGUAGE_DISPLAYABLE;
            // The lookup is by display language, with DEFAULT_PERC_FORMAT passed as the value to
            // use when the language has no entry.
            PercFormatter formatterStr = PERC_FORMAT_LANGUAGE.GetAsTypeOrElse<string, PercFormatter, PercFormatter>(language, DEFAULT_PERC_FORMAT);

            if (value < 0)
            {
                // The value is negated before formatting because the negative template supplies
                // the minus sign itself.
                return string.Format(formatterStr.NegativeStr, FormatNumberPlacesStr((-value).ToString()));
            }
            
            return string.Format(formatterStr.PositiveStr, FormatNumberPlacesStr(value.ToString()));
        }

        public static string FormatPercentageStrInt(string text)
        {
            float number;
            if (float.TryParse(text, out number))
            {
                // The cast truncates toward zero, so "12.9" gives 12 and "-0.5" gives 0, which
                // then uses the positive template.
                return FormatPercentageStrInt((int)number);
            }

            return text;
        }

        public static string FormatPercentageStrInt(int value)
        {
            string language = Singleton<Config>.Inst.DEFAULT_LANGUAGE_DISPLAYABLE;
            PercFormatter formatterStr = PERC_FORMAT_LANGUAGE.GetAsTypeOrElse<string, PercFormatter, PercFormatter>(language, DEFAULT_PERC_FORMAT);

            if (value < 0)
            {
                return string.Format(formatterStr.NegativeStr, FormatNumberPlacesStr((-value).ToString()));
            }

            return string.Format(formatterStr.PositiveStr, FormatNumberPlacesStr(value.ToString()));
        }

        /// <summary>
        /// Groups an integer with the separators of the config's current culture and rounds any
        /// other number to a whole one. Empty or whitespace-only text is returned as it came in.
        /// Non-numeric text reaches float.Parse, which throws.
        /// </summary>
        public static string FormatNumberPlacesStr(string text)
        {
            if (text.Length == 0)
                return text;

            string trimmedText = text.Trim();

            if (trimmedText.Length == 0)
                return text;

            int number;
            // Integers are tried first so that large whole values are formatted from the int
            // itself rather than from a float.
            if (int.TryParse(trimmedText, out number))
            {
                return number.ToString("N0", Singleton<Config>.Inst.CURRENT_CULTURE);
            }

            return float.Parse(trimmedText).ToString("N0", Singleton<Config>.Inst.CURRENT_CULTURE);
        }

        /// <summary>
        /// Fixed decimal places with group separators, using the thread's culture rather than the
        /// config culture used by FormatNumberPlacesStr. For example, "3.14159" with 2 places gives
        /// "3.14".
        /// </summary>
        public static string FormatNumberStr (string text, int places)
        {
            float number;
            if (float.TryParse (text, out number)) 
            {
                return number.ToString ("N" + places);
            }
            
            return text;
        }

        /// <summary>
        /// Numeric text is placed in the language's percentage template with the given number of
        /// decimals, so "12.345" with 1 place gives "12.3 %". Other text falls through to
        /// FormatNumberStr and comes back without a sign.
        /// </summary>
        public static string FormatPercentStr(string text, int places)
        {
            string language = Singleton<Config>.Inst.DEFAULT_LANGUAGE_DISPLAYABLE;
            PercFormatter formatterStr = PERC_FORMAT_LANGUAGE.GetAsTypeOrElse<string, PercFormatter, PercFormatter>(language, DEFAULT_PERC_FORMAT);

            float number;
            if (float.TryParse (text, out number))
            {
                if (number < 0)
                {
                    return string.Format(formatterStr.NegativeStr, FormatNumberStr((-number).ToString(), places));
                }

                return string.Format(formatterStr.PositiveStr, FormatNumberStr(number.ToString(), places));
            }
            return  FormatNumberStr(text, places);
        }

        /// <summary>
        /// len is parsed as the maximum number of characters; longer text is cut at that length
        /// with no ellipsis.
        /// </summary>
        public static string FormatTrimStringToLength(string text, string len)
        {
            int length = 20;
            Int32.TryParse(len, out length);

            if (text.Length > length)
                return text.Substring(0, length);

            return text;
        }

        /// <summary>
        /// d is the number of digits before the decimal point, taken from ceil(log10 |num|).
        /// Scaling by 10^(n - d) brings n digits before the point. For 12345 with n = 3, d is 5, so
        /// 12345 × 0.01 = 123.45, which rounds up to 124 and scales back to 12400.
        /// </summary>
        public static double RoundUpToSignificantFigures(double num, int n)
        {
            if (num == 0)
                return 0;

            double d = Math.Ceiling(Math.Log10(num < 0 ? -num: num));
            int power = n - (int) d;

            double magnitude = Math.Pow(10, power);
            // Ceiling moves toward positive infinity, so negative values move toward zero: -12345
            // gives -12300.
            double shifted = Math.Ceiling(num * magnitude);
            return shifted / magnitude;
        }

        /// <summary>
        /// Same scaling as RoundUpToSignificantFigures but with Floor: 12345 gives 12300, and
        /// -12345 gives -12400 because Floor moves away from zero for negative values.
        /// </summary>
        public static double RoundDownToSignificantFigures(double num, int n)
        {
            if (num == 0)
                return 0;

            double d = Math.Ceiling(Math.Log10(num < 0 ? -num: num));
            int power = n - (int) d;

            double magnitude = Math.Pow(10, power);
            double shifted = Math.Floor(num * magnitude);
            return shifted / magnitude;
        }

        /// <summary>
        /// Abbreviates values of 1000 or more to three significant digits with a K, M or B suffix;
        /// smaller values are printed as they are. It expects a value already cut to three
        /// significant figures, as the 'K' and 'M' codes supply.
        /// </summary>
        public static string FormatThreeSigDigits(double n)
        {
            if (Math.Abs(n) < 1000)
                return n.ToString();

            StringBuilder sb = EmptyStringBuilder.Append(n);
            int firstDigitIndex = 0;
            if (sb[0] == '-')
                firstDigitIndex = 1;

            int insertIndex = -1;
            // A separator from the config culture goes in before every third digit counted from
            // the right. For 12300 this gives "12.300" with insertIndex 2, and for 1230000 it
            // gives "1.230.000" with a final insertIndex of 1.
            for (int i = sb.Length - 3; i > firstDigitIndex; i-=3)
            {
                sb.Insert(i, Singleton<Config>.Inst.CURRENT_CULTURE.NumberFormat.CurrencyDecimalSeparator);
                insertIndex = i;
            }

            // insertIndex is the position of the leftmost separator. When it is 3 the first group
            // has three digits, so "123.000" is cut to "123". Otherwise four characters keep one
            // or two decimals, as in "12.3" or "1.23".
            if (insertIndex == 3)
                sb.Length = 3;
            else
                sb.Length = 4;

            // The suffix follows the size of the original value, so 12300 gives "12.3K", 123000
            // gives "123K" and 1230000 gives "1.23M".
            if (Math.Abs(n) >= 1000000000)
                sb.Append('B');
            else if (Math.Abs(n) >= 1000000)
                sb.Append('M');
            else
                sb.Append('K');
            return sb.ToString();
        }
        
        /// <summary>
        /// Underscores become spaces, then the text is trimmed to the length written after the 'N'
        /// in format. "N12" allows 12 characters, and a bare "N" or "N0" leaves the text untrimmed.
        /// </summary>
        public static string FormatPlayerName(string text, String format = "")
        {
            text = text.Replace("_", " ");

            string length;
            // format is the whole rest of the code string from 'N', so everything after 'N' is
            // read as the length; those digits then fall through ProcessTextFormat as no-ops.
            if (format.Length > 1)
            {
                length = format.Substring(1);
            }
            else
            {
                length = "0";
            }

            if (length == "0")
                return text;

            return FormatTrimStringToLength(text, length);
        }

        // This can be a minefield.
        public static string ProcessTextFormat(string text, string format)
        {
            // Each pass reads format[0], applies that code to text and then removes one character
            // at the bottom of the loop, so codes run left to right; for example, ",o" turns
            // "1021" into "1,021" and then "1,021st". Characters with no case, digits included,
            // are skipped, which lets trailing arguments for '-' and 'N' stay in the string.
            while (format.Length > 0)
            {
                switch (format[0])
                {
                    case 'X':
                        text = StripHTML(text);
                        break;
                    case 'U':
                        text = text.ToUpper(Singleton<Config>.Inst.CURRENT_CULTURE);
                        break;
                    case 'l':
                        text = text.ToLower (Singleton<Config>.Inst.CURRENT_CULTURE);
                        break;
                    case 'L':
                        text = FormatRomanNumeralStr(text);
                        break;
                    case 'G':
                        text = FormatUnitConversionFactor(text, 10f);
                        break;
                    case 'g':
                        text = FormatUnitConversionFactor(text, 6f);
                        break;
                    case 'S':
                        text = FormatUnitConversionFactorFloat(text, 0.0016666667f);
                        break;
                    case 't': // Format Time Seconds to all units
                        text = FormatTimeStr(text);
                        break;
                    case 'r': // Format Time Seconds to the single largest unit
                        text = FormatFleetTimeStr(text);
                        break;
                    case 'c': // Format Highest Two Time Value Units
                        text = FormatTimeTwoHighestUnitsStr(text);
                        break;
                    case 'v': // Format Highest Three Time Value Units
                        text = FormatTimeThreeHighestUnitsStr(text);
                        break;
                    case 'C': // Format Time All Value Units
                        text = FormatTimeFullUnitStr(text);
                        break;
                    case 'h': // Format Time Seconds to Highest Unit
                        text = FormatTimeHighestUnitStr(text);
                        break;
                    case 'P': // Format Percentage P
                        text = FormatPercentageAbsCeilOneMinus(text);
                        break;
                    case '%': // Format Percentage %
                        text = FormatPercentageFloat(text);
                        break;
                    case 'p': // Format Percentage p
                        text = FormatPercentageAbsCeil(text);
                        break;
                    case 'F':
                        text = FormatPercentageStrFloat(text);
                        break;
                    case 'I':
                        text = FormatPercentageStrInt(text);
                        break;
                    case ',':
                        text = FormatNumberPlacesStr(text);
                        break;
                    case 'o':
                        text = FormatNumberOrdinal(text);
                        break;
                    case 'K':
                        text = FormatThreeSigDigits (RoundDownToSignificantFigures (double.Parse (text), 3));
                        break;
                    case 'M':
                        text = FormatThreeSigDigits (RoundUpToSignificantFigures (double.Parse (text), 3));
                        break;
                    case '-':
                        // Everything after '-' is read as the length and the digits are then
                        // skipped as no-ops, so the length must be all that follows; "-12" keeps
                        // at most 12 characters.
                        text = FormatTrimStringToLength (text, format.Substring (1));
                        break;
                    case 'i':
                        // Invert for percentages
                        float val;
                        if (float.TryParse(text, out val))
                        {
                            // Text that isn't a number is left unchanged; "0.25" becomes "0.75".
                            text = (1 - val).ToString();
                        }
                        break;
                    case 'N':
                        text = FormatPlayerName(text, format);
                        break;
                    // Only one digit is read for the decimal places, and the extra Substring
                    // consumes it along with the code, so ".2" uses two characters of the format.
                    case '.':
                        text = FormatNumberStr(text, int.Parse(format[1].ToString()));
						format = format.Substring(1);
                        break;
                    case '_':                            
                        text = FormatPercentStr(text, int.Parse(format[1].ToString()));
                        format = format.Substring(1);
                        break;
                    // Replaces every occurrence of the character after 'R' with the one after
                    // that; "R_ " turns underscores into spaces and consumes three characters.
                    case 'R':
                        text = text.Replace(format[1], format[2]);
                        format = format.Substring(2);
                        break;
                    case 'E':
                        // Ignore trailing E
                        break;
                    case 'a':
                        // Absolute
                        text = Math.Abs(float.Parse(text)).ToString();
                        break;
                    case 'f':
                        // First value
                        text = text.Split(' ')[0];
                        break;
                    // The text is parsed with the thread culture and the addend in brackets with
                    // the invariant culture, so "+(0.5)" means one half on every device.
                    case '+': // Format Maths Addition +(123)
                        DebugUtils.Assert(format[1] == '(' && format.Contains(")"), "Invalid Format String.  Operation must be wrapped in Brackets: ", format);
                        int indexAdd = format.IndexOf(')');
                        float textValue = float.Parse(text);
                        float addend = float.Parse(format.Substring(2, indexAdd - 2), System.Globalization.CultureInfo.InvariantCulture);
                        text = (textValue + addend).ToString();
                        // Cutting the format at ')' leaves that bracket for the loop's final
                        // Substring(1) to remove; with "+(5)", indexAdd is 3, so the format
                        // becomes ")" and then empty.
                        format = format.Substring(indexAdd);
                        break;
                    case '<': // Format Maths Min/Max (<150,200>) 
                        DebugUtils.Assert(format.Contains(">"), "Invalid Format String.  Number Range must be wrapped in <> :", format);
                        int indexEnd = format.IndexOf('>');

                        // Get Range (Comma Separated)
                        string range = format.Substring(1, indexEnd - 1);
                        int indexRangeSeparator = range.IndexOf(',');
                        if (indexRangeSeparator == -1) // Min
                        {
                            // One bound caps the value: with "<150>", 180 becomes 150.
                            text = Mathf.Min(float.Parse(range, System.Globalization.CultureInfo.InvariantCulture), float.Parse(text)).ToString();
                        }
                        else if (indexRangeSeparator == 0) // Max
                        {
                            // A leading comma makes the bound a floor: with "<,50>", 20 becomes
                            // 50.
                            text = Mathf.Max(float.Parse(range.Substring(1), System.Globalization.CultureInfo.InvariantCulture), float.Parse(text)).ToString();
                        }
                        else // MinMax                       
                        {
                            // Two bounds clamp the value: with "<150,200>", 120 becomes 150 and
                            // 250 becomes 200.
                            string[] strings = range.Split(',');
                            DebugUtils.Assert(strings.Length == 2, "Operation has invalid number of properties. ", format);

                            if(strings.Length == 2)
                            {
                                text = Mathf.Clamp(float.Parse(text), float.Parse(strings[0], System.Globalization.CultureInfo.InvariantCulture), float.Parse(strings[1], System.Globalization.CultureInfo.InvariantCulture)).ToString();
                            }
                        }
                        
                        // As with '+', the closing '>' is left for the loop's final Substring(1).
                        format = format.Substring(indexEnd);
                        break;
                    case 's': // Format Number to String s(pos,neutral,neg) 
                        DebugUtils.Assert(format[1] == '(' && format.Contains(")"), "Invalid Format String.  Operation must be wrapped in Brackets: ", format);
                        int indexSwitch = format.IndexOf(')');

                        // Get String Set (Comma Separated)
                        const string switchPattern = "s(";
                        // The choices are the comma-separated text between "s(" and the first ')',
                        // so no choice can itself contain a comma or a ')'.
                        string switchSet = format.Substring(switchPattern.Length, indexSwitch - switchPattern.Length);
                        string[] switchStrings = switchSet.Split(',');

                        DebugUtils.Assert(switchStrings.Length == 3, "Invalid String Format.  Operation must have three values within (pos,neutral,neg). :", switchSet);   

                        // Determine Switch
                        float inVal = float.Parse(text);
                        // Epsilon is tiny, so the neutral choice is picked only for zero or values
                        // at the very edge of float precision; "s(up,same,down)" turns "-3" into
                        // "down".
                        if (inVal < -Mathf.Epsilon)
                        {
                            text = switchStrings[2];
                        }
                        else if (inVal > Mathf.Epsilon)
                        {
                            text = switchStrings[0];
                        }
                        else
                        {
                            text = switchStrings[1];
                        }

                        // The closing ')' is left for the loop's final Substring(1), like the
                        // other bracketed codes.
                        format = format.Substring(indexSwitch);
                        break;          
                    default:
                        break;
                }

                // Removes the code just handled, along with the last character of any bracketed
                // argument that the case above left in place.
                format = format.Substring(1);
            }

            return text;
        }

        /// <summary>
        /// Optionally masks profanity with '*' first, then swaps each replacementStr in
        /// NGUIText.htmlCodeReplacements for its html form, in table order, so later pairs see the
        /// output of earlier ones.
        /// </summary>
        public static string SanitiseUserStringForDisplay(string str, bool filterProfanity = true)
        {
            if (filterProfanity)
            {
                str = Singleton<ProfanityFilter>.Inst.FilterMessage(str, '*');
            }

            foreach (NGUIText.CharCode charCode in NGUIText.htmlCodeReplacements)
            {
                str = str.Replace(charCode.replacementStr, charCode.html);
            }

            return str;
        }

        /// <summary>
        /// Runs the same table in the opposite direction, turning each html form back into its
        /// replacementStr.
        /// </summary>
        public static string UnsanitiseString(string str)
        {
            foreach (NGUIText.CharCode charCode in NGUIText.htmlCodeReplacements)
            {
                str = str.Replace(charCode.html, charCode.replacementStr);
            }

            return str;
        }

        /// <summary>
        /// Splits on commas only; each piece is parsed with the thread culture, and whitespace
        /// around a number is allowed. An empty piece, such as one from an empty string, makes
        /// Convert.ToInt32 throw.
        /// </summary>
        public static int[] StringToIntArray(string str)
        {
            return str.Split(',').Select(n => Convert.ToInt32(n)).ToArray();
        }

        public static string IntArrayToString(int[] data)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                sb.Append(data[i]);
                // A ", " follows every element including the last, so { 1, 2 } becomes "1, 2, ".
                sb.Append(", ");
            }

            return sb.ToString();
        }
        
        public static string ExtractStringBetweenChars(string input, char start, char end)
        {
            // First occurrences are used: with '[' and ']', "a[bc]d" gives start 2 and end 4, so
            // the result is "bc". A missing start character makes indexBegin 0, so the result then
            // runs from the beginning of input up to the end character. A missing end character
            // returns input unchanged.
            int indexBegin = input.IndexOf(start) + 1;
            int indexEnd = input.IndexOf(end);
            if (indexBegin >= 0 && indexEnd >= 0)
                return input.Substring(indexBegin, indexEnd - indexBegin);
            return input;
        }

        /// <summary>
        /// The string is hashed from its UTF-8 bytes, so the same text gives the same digest on
        /// every platform.
        /// </summary>
        public static string ToMd5String(string data)
        {
            var encoding = new UTF8Encoding();
            byte[] bytes = encoding.GetBytes(data);
            return ToMd5String(bytes);
        }

        /// <summary>
        /// Returns the raw 16-byte MD5 digest; a new provider is created on each call.
        /// </summary>
        public static byte[] ToMd5(byte[] bytes)
        {
            var provider = new MD5CryptoServiceProvider();
            return provider.ComputeHash(bytes);
        }

        /// <summary>
        /// The byte overload hashes its input first, so passing it bytes that are already a digest
        /// hashes them a second time.
        /// </summary>
        public static string ToMd5String(byte[] bytes)
        {
            bytes = ToMd5(bytes);
            string hex = BitConverter.ToString(bytes);
            // BitConverter writes uppercase pairs joined by dashes, such as "A1-B2"; removing the
            // dashes leaves 32 uppercase hex characters.
            return hex.Replace("-", string.Empty);
        }

        /// <summary>
        /// Appends one line per entry to the caller's builder, indenting two more spaces at each
        /// nested level. {"a":1,"b":{"c":2}} gives "a: 1\nb:\n  c: 2\n", and a null dictionary
        /// appends nothing.
        /// </summary>
        public static void DictionaryToText(StringBuilder sb, Dictionary<string, object> dict, int offset = 0)
        {
            if (dict == null)
                return;

            foreach (var kv in dict)
            {
                // Only values that are exactly Dictionary<string, object> are recursed into; any
                // other value, including other dictionary types, is printed with ToString.
                var subDict = kv.Value as Dictionary<string, object>;
                if (subDict != null)
                {
                    // A nested dictionary gets a "key:" header line and its entries follow at the
                    // deeper indent.
                    sb.Append(new string(' ', offset)).Append(kv.Key).Append(":\n");
                    DictionaryToText(sb, subDict, offset + 2);
                }
                else
                {
                    sb.Append(new string(' ', offset)).Append(kv.Key).Append(": ").Append(kv.Value == null ? string.Empty: kv.Value.ToString()).Append("\n");
                }
            }
        }
    }
}
