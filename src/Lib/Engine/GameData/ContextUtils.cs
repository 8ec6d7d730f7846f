/*
 * Helpers for context trees. GetDebugString renders a context and its nested contexts as indented
 * JSON-like text. If reading fails, it raises a ContextPathException that collects the key path as
 * the recursion unwinds. The other helpers pull bracketed keys out of context strings, normalise
 * object paths to the "/objects." form, and fill sale tag entries from a theme lookup.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Utils;

namespace Lib.Engine.GameData
{
    public static class ContextUtils
    {
        /// <summary>
        /// Wraps the first failure. Enclosing keys are appended innermost first. Example: a failure
        /// while reading inside context a.b appends "b" and then "a", and Message shows "a.b".
        /// </summary>
        public class ContextPathException : Exception
        {
            public void AppendPath(string key)
            {
                // Clears the cache so that the next Message read includes the new key.
                mResolvedPath = null;
                mPath.Add(key);
            }

            public override string Message
            {
                get
                { 
                    if (mResolvedPath == null)
                    {
                        // Reverses in place to build the root-first text, then reverses back so
                        // that later AppendPath calls still append at the inner end.
                        mPath.Reverse();
                        mResolvedPath = string.Join(".", mPath.ToArray());
                        mPath.Reverse();
                    }
                    return string.Format("[ContextPathException] Path: {0}. Exception: {1}", mResolvedPath, mChildException.Message);
                }
            }

            public override string StackTrace
            {
                get
                {
                    // Reports the inner exception's trace, which points at the original throw
                    // rather than the rethrow.
                    return mChildException.StackTrace;
                }
            }

            string mResolvedPath;
            Exception mChildException;
            List<string> mPath = new List<string>();

            public ContextPathException(Exception ex) : base(ex.Message)
            { 
                mChildException = ex; 
            }
        }

        /// <summary>
        /// Captures the text inside each pair of square brackets. "[a][b]" yields "a" and "b", and
        /// "[]" yields an empty capture.
        /// </summary>
        static Regex CONTEXT_KEY_EXPR = new Regex(@"\[([^\]]*)\]");
        
        public static StringBuilder GetDebugString(IContext context, StringBuilder builder = null, string tab = "\t", string startTab = "", string filter = null)
        {
            try
            {
                builder = builder == null ? new StringBuilder() : builder;
                // Splits only at the first dot. Only the first segment filters this level's keys,
                // and "*" or no filter matches every key. Nested levels get a null filter, so a
                // filter of "coins.x" prints all of "coins".
                string[] k0 = filter == null ? new string[] { "*", null } : filter.Split(new char[] { '.' }, 2);
                string endLine = "\n";
                string nextTab = startTab + tab;
                builder.Append(startTab).Append("{");
                foreach (string k in context.Keys)
                {
                    if (k0[0] != "*" && k0[0] != k)
                    {
                        // Skip
                    }
                    else 
                    {
                        builder.Append(endLine);
                        // The first entry is preceded only by a newline, so commas appear only
                        // between entries.
                        endLine = ",\n";
                        object v = context.GetRawValue(k);
                        builder.Append(nextTab).Append('"').Append(k);
                        if (v is IContext)
                        {
                            builder.Append("\":\n");
                            try
                            {
                                GetDebugString(v as IContext, builder, tab, nextTab, null);
                            }
                            catch (ContextPathException ex)
                            {
                                ex.AppendPath(k);
                                throw ex;
                            }
                        }
                        else if (v != null)
                        {
                            // Ints and bools are printed bare, floats with four decimals (1.5
                            // becomes 1.5000), and everything else quoted.
                            if (v is int || v is bool)
                            {
                                builder.Append("\": ").Append(v);
                            }
                            else if (v is float)
                            {
                                builder.Append("\": ").Append(((float)v).ToString("0.0000"));
                            }
                            else
                            {
                                builder.Append("\": \"").Append(v).Append("\"");
                            }
                        }
                        else
                        {
                            // Null values are shown as a red marker made of rich-text tags.
                            builder.Append("\": \"<b><u><font color = '#FF0000'>VALUE IS NULL</font></u></b>\"");
                        }
                    }
                }
                builder.Append("\n").Append(startTab).Append("}");
            }
            catch (ContextPathException ex)
            {
                // A path exception is passed on unwrapped, so a failure is wrapped only once, at
                // the level where it occurred.
                throw ex;
            }
            catch (Exception ex)
            {
                throw new ContextPathException(ex);
            }
            return builder;
        }

        public static string RemoveContextStringBrackets(string contextStr)
        {
            // Strips only a leading bracket and returns the text up to the first ']'. "[abc]def"
            // gives "abc", "[]" gives an empty string, and anything not starting with '[' comes
            // back unchanged.
            if (contextStr.IndexOf('[') == 0 && contextStr.IndexOf(']') > 0)
            {
                int end = contextStr.IndexOf(']');
                return contextStr.Substring(1, end - 1);
            }
            return contextStr;
        }

        /// <summary>
        /// Passing an existing list accumulates keys across calls. Empty keys and keys already in
        /// the list are skipped.
        /// </summary>
        public static List<string> GetUniqueKeysFromContextString(string contextStr, List<string> keys = null)
        {
            if (keys == null)
            {
                keys = new List<string>();
            }

            foreach (Match match in CONTEXT_KEY_EXPR.Matches(contextStr))
            {
                var key = match.Groups[1].Value;
                if (!string.IsNullOrEmpty(key) && !keys.Contains(key))
                {
                    keys.Add(key);
                }
            }

            return keys;
        }
        
        public static string GetObjectContextStringFromStr(string objContext)
        {
            // Examples: "objects.x" becomes "/objects.x", "/objects.x" is unchanged, and "x"
            // becomes "/objects.x".
            if (objContext.StartsWith("objects."))
            {
                return "/" + objContext;
            }
            else if (objContext.StartsWith("/objects."))
            {
                return objContext;
            }
            return Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("/objects.").Append(objContext).ToString();
        }

        public static Context GetObjectContextFromStr(string objContext)
        {
            // The as-cast yields null when nothing exists at the path or the result is not a
            // Context.
            return Context.Root.Exists(GetObjectContextStringFromStr(objContext)) as Context;
        }

        public static void CreateSaleTagContext(Context outputContext, string saleTag, string bannerParam)
        {
            // A null or empty tag, or a tag with no theme under dialog.saleTagThemes, falls back
            // to SALE_TAG_NONE.
            string themeContext = "dialog.saleTagThemes." + (string.IsNullOrEmpty(saleTag)? "SALE_TAG_NONE": saleTag);
            if (Context.Root.Exists(themeContext) == null)
            {
                themeContext = "dialog.saleTagThemes.SALE_TAG_NONE";
            }

            // The banner parameter goes in s0 on the shared Scratch context. A null parameter
            // becomes an empty string.
            Context temp = Context.Scratch;
            if (bannerParam == null)
            {
                temp["s0"] = string.Empty;
            }
            else
            {
                temp["s0"] = bannerParam;
            }
            // Assigned before the next line, because that line reads saleTag.bannerMessage through
            // outputContext.
            outputContext["saleTag"] = ">!/" + themeContext;
            outputContext["saleBannerText"] = temp.Process(outputContext.GetValueOrElse("saleTag.bannerMessage", string.Empty));
        }
    }
    
}
