/*
 * Extension methods that chain appends on a StringBuilder. Some let one builder be reused by
 * cutting its length back after its text is read.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Lib.Core.Utils
{
	public static class StringBuilderExtensions
	{
		public static StringBuilder Empty(this StringBuilder builder)
		{
			// Setting Length to 0 keeps the builder's capacity, so it can be reused without
			// reallocating.
			builder.Length = 0;
			return builder;
		}

		public static StringBuilder AppendSquareBrackets(this StringBuilder builder, object value)
		{
			return builder.Append('[').Append(value).Append(']');
		}

		public static StringBuilder AppendRootBrackets(this StringBuilder builder, object value)
		{
			// For example, value "b" appends "[/b]".
			return builder.Append("[/").Append(value).Append(']');
		}

		/// <summary>
		/// Returns the text including value, then truncates the builder to len. For example,
		/// builder "ab" with 'c' and len 0 returns "abc" and leaves the builder empty. A len beyond
		/// the current text pads with null characters.
		/// </summary>
		public static string AppendAndReset(this StringBuilder builder, char value, int len = 0)
		{
			string str = builder.Append(value).ToString();
			builder.Length = len;
			return str;
		}

		public static string AppendAndReset(this StringBuilder builder, object value, int len = 0)
		{
			string str = builder.Append(value).ToString();
			builder.Length = len;
			return str;
		}

		/// <summary>
		/// The separator goes only between items, so {1,2,3} gives "1, 2, 3" and an empty sequence
		/// appends nothing. A transform replaces the default Append for each item.
		/// </summary>
		public static StringBuilder AppendEnumerable<T>(this StringBuilder builder, IEnumerable<T> iter,
			string separator = ", ", Action<StringBuilder, T> transform = null)
		{
			bool firstTime = true;
			foreach (T p in iter)
			{
				if (!firstTime)
				{
					builder.Append(separator);
				}
				firstTime = false;
				if (transform == null)
				{
					builder.Append(p);
				}
				else
				{
					transform(builder, p);
				}
			}
			return builder;
		}

		/// <summary>
		/// Recursion reaches the root first, so names come out root to leaf, for example
		/// "Root/Child/Leaf". A null object appends "null".
		/// </summary>
		public static StringBuilder AppendHierarchy(this StringBuilder builder, UnityEngine.GameObject obj, char separator = '/')
		{
			if (obj == null)
			{
				return builder.Append("null");
			}

			string nonEditorName = obj.GetNonEditorName ();

			UnityEngine.Transform xform = obj.transform.parent;
			if (xform != null)
			{
				// recurse to display all the parents, and their parents, etc
				return builder.AppendHierarchy (obj.transform.parent.gameObject, separator).Append (separator).Append (nonEditorName);
			}
			else
			{
				return builder.Append (nonEditorName);
			}
		}

		/// <summary>
		/// Each byte becomes two lower-case hex digits, so {0x0A, 0xFF} appends "0aff".
		/// </summary>
		public static StringBuilder AppendByteArrayAsHex(this StringBuilder builder, byte[] bytes)
		{
			foreach (byte b in bytes)
			{
				builder.AppendFormat ("{0:x2}", b);
			}
			return builder;
		}

		/// <summary>
		/// Same as AppendAndReset, but without appending anything first.
		/// </summary>
		public static string ToStringAndReset(this StringBuilder builder, int len = 0)
		{
			string str = builder.ToString();
			builder.Length = len;
			return str;
		}
	}
}
