/*
 * Keeps game data in a tree of contexts addressed by string keys, where '.' separates path
 * segments, a leading '/' restarts the lookup at the static Root, and a key named "_inherits"
 * supplies a fallback context for keys a context lacks. Reads through GetData, TryGetValue, Exists
 * and GetDataNode walk the tree without changing it. Writes through the indexer setter and Get
 * create missing intermediate segments as ContextMap nodes. Process fills "[key]" placeholders in
 * text from the tree, with "@path" to look the key up in another context and ":text" for a default
 * and format. SetContextBindsInternal scans the same placeholder syntax and registers an IBindable
 * on the nodes the text reads. Storage itself comes from subclasses, which override the
 * TryGetValue node hook, RemoveKey and the Add*Value methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Text;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;

namespace Lib.Engine.GameData
{
	public abstract class Context : ContextNode
	{
		/// <summary>
		/// Depth cap shared by Process and SetContextBindsInternal. Both stop only when the depth
		/// goes above this, so depths 0 through 10 run: eleven levels in all.
		/// </summary>
		private const int PROCESS_RECURSE_MAX = 10;
		
		/// <summary>
		/// Root of the static tree that every '/'-prefixed key resolves against. Init and
		/// SetRootContext replace it, and ResetStaticDataContext sets it to null.
		/// </summary>
		protected static Context mRoot = new ContextMap("root");
		/// <summary>
		/// Cached "scratch" child of Root. It is filled lazily by Scratch and fetched again
		/// whenever the root is replaced.
		/// </summary>
		protected static Context mScratch = null;

		public Context()
		{
		}
		
		protected Context(string k)
			: base(k)
		{
		}
		
		/// <summary>
		/// Reads go through GetData, so dotted paths, '/' and "_inherits" fallbacks apply. Writes
		/// go through SetData, which creates any missing intermediate maps on a dotted key.
		/// </summary>
		public override object this[string key]
		{
			get { return GetData(key); }
			set { SetData(key, value); }
		}
		
		public static Context Root
		{
			get { return mRoot; }
		}
		
		/// <summary>
		/// Root.Get is a write lookup, so the first access creates an empty "scratch" map if the
		/// root has none.
		/// </summary>
		public static Context Scratch
		{
			get
			{
				if (mScratch == null)
				{
					mScratch = Root.Get("scratch");
				}
				return mScratch;
			}
		}

		/// <summary>
		/// Clears both statics first, then builds a fresh "root" map with an empty "scratch" child.
		/// The previous tree is no longer reachable through Root or Scratch.
		/// </summary>
		public static void Init()
		{
			log.Info("Resetting context");

			ResetStaticDataContext();

			mRoot = new ContextMap("root");
			mScratch = Root.Get("scratch");

		}
		
		/// <summary>
		/// Scratch is fetched again from the new root, and a "scratch" map is created there if it
		/// is missing.
		/// </summary>
		public static void SetRootContext(Context rootContext)
		{
			mRoot = rootContext;
			mScratch = Root.Get("scratch");
		}

		/// <summary>
		/// Walks the segments with GetDataNode and returns the last node's Value. The result is
		/// null as soon as any segment is missing.
		/// </summary>
		public object GetData(string[] keys)
		{
			ContextNode node = GetDataNode(keys);
			if (node != null)
			{
				return node.Value;
			}
			else
			{
				return null;
			}
		}

		/// <summary>
		/// Resolution order is as follows. An empty key fails. A leading '/' restarts at Root. A
		/// dotted key resolves all but the last segment as nodes and asks that context for the last
		/// one: for "stats.hp", node "stats" is read, then its TryGetValue("hp") runs. A plain key
		/// asks the storage hook (inherits included) and lets the found node convert its own value.
		/// Otherwise the "_inherits" context is asked. On failure value stays 0.
		/// </summary>
		public override bool TryGetValue(string key, out float value)
		{
			value = 0f;
			if (key.Length == 0)
			{
				return false;
			}
			if (key.Length > 0 && key[0] == '/')
			{
				key = key.Substring(1);
				return Root.TryGetValue(key, out value);
			}
		
			if (key.IndexOf('.') >= 0)
			{
				string[] keys = key.Split('.');
				ContextNode node = GetDataNode(keys.Take(keys.Length - 1));
				// A parent that is missing or is not a Context (a leaf value on the path) makes
				// the read fail.
				if (node != null && node is Context)
				{
					return (node as Context).TryGetValue(keys[keys.Length - 1], out value);
				}
				else
				{
					return false;
				}
			}
			else
			{
				ContextNode node;
				if (TryGetValue(key, out node, true))
				{
					return node.TryGetValue(key, out value);
				}
				else
				{
					Context inherits = Exists("_inherits") as Context;
					if (inherits != null)
					{
						return inherits.TryGetValue(key, out value);
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Same resolution as the float overload; value stays 0 when nothing is found.
		/// </summary>
		public override bool TryGetValue(string key, out int value)
		{
			value = 0;
			if (key.Length == 0)
			{
				return false;
			}
			if (key.Length > 0 && key[0] == '/')
			{
				key = key.Substring(1);
				return Root.TryGetValue(key, out value);
			}
			
			if (key.IndexOf('.') >= 0)
			{
				string[] keys = key.Split('.');
				ContextNode node = GetDataNode(keys.Take(keys.Length - 1));
				if (node != null && node is Context)
				{
					return (node as Context).TryGetValue(keys[keys.Length - 1], out value);
				}
				else
				{
					return false;
				}
			}
			else
			{
				ContextNode node;
				if (TryGetValue(key, out node, true))
				{
					return node.TryGetValue(key, out value);
				}
				else
				{
					Context inherits = Exists("_inherits") as Context;
					if (inherits != null)
					{
						return inherits.TryGetValue(key, out value);
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Same resolution as the float overload; value stays string.Empty when nothing is found.
		/// </summary>
		public override bool TryGetValue(string key, out string value)
		{
			value = string.Empty;
			if (key.Length == 0)
			{
				return false;
			}
			if (key.Length > 0 && key[0] == '/')
			{
				key = key.Substring(1);
				return Root.TryGetValue(key, out value);
			}

			if (key.IndexOf('.') >= 0)
			{
				string[] keys = key.Split('.');
				ContextNode node = GetDataNode(keys.Take(keys.Length - 1));
				if (node != null && node is Context)
				{
					return (node as Context).TryGetValue(keys[keys.Length - 1], out value);
				}
				else
				{
					return false;
				}
			}
			else
			{
				ContextNode node;
				if (TryGetValue(key, out node, true))
				{
					return node.TryGetValue(key, out value);
				}
				else
				{
					Context inherits = Exists("_inherits") as Context;
					if (inherits != null)
					{
						return inherits.TryGetValue(key, out value);
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Whether a read of the key finds a node here, its "_inherits" included; a dotted key walks
		/// the path.
		/// </summary>
		public bool ContainsKey(string key)
		{
			return !string.IsNullOrEmpty(key) && GetDataNode(key) != null;
		}

		/// <summary>
		/// Returns the context at the key rather than its value. An empty key yields this context,
		/// '/' restarts at Root, and a plain key yields the found node's GetContext or null. A
		/// dotted key is walked segment by segment.
		/// </summary>
		public override IContext Exists(string key)
		{
			if (string.IsNullOrEmpty(key))
				return this;

			if (key[0] == '/')
			{
				key = key.Substring(1);
				return Root.Exists(key);
			}

			if (key.IndexOf('.') == -1)
			{
				ContextNode node;
				if (TryGetValue(key, out node))
				{
					return node.GetContext();
				}
				return null;
			}
			else
			{
				string[] keys = key.Split('.');
				return Exists(keys);
			}
		}

		/// <summary>
		/// Each segment is looked up, inherits included, on the context reached so far. The walk
		/// returns null at the first missing segment or when a node gives no context. An empty
		/// sequence returns this.
		/// </summary>
		public override IContext Exists(IEnumerable<string> keys)
		{
			Context context = this;
			ContextNode node;
			foreach (string key in keys)
			{
				if (context == null) return null;

				if (context.TryGetValue(key, out node, true))
				{
					context = node.GetContext();
				}
				else
				{
					return null;
				}
			}
			return context;
		}

		/// <summary>
		/// Write-side lookup: missing segments along the path are created as new ContextMap nodes
		/// instead of yielding null.
		/// </summary>
		public Context Get(string key)
		{
			return WriteLookupGetData(key);
		}

		/// <summary>
		/// For a dotted key only the last segment is built by newNode; missing parents become plain
		/// ContextMap nodes.
		/// </summary>
		public Context Get(string key, Func<Context> newNode)
		{
			return WriteLookupGetData(key, newNode);
		}

		/// <summary>
		/// Returns null when the context found or created is not a T.
		/// </summary>
		public T Get<T>(string key) where T : Context
		{
			return Get(key) as T;
		}

		public T Get<T>(string key, Func<T> newNode) where T : Context
		{
			// The factory is wrapped to fit Func<Context>. An existing node of another type is
			// returned by the lookup, then cast to null.
			return WriteLookupGetData(key, () => newNode()) as T;
		}

		/// <summary>
		/// Writes each key of this context on its own line after the prefix; a child context follows
		/// its key one indent further in. A context met a second time, as through a redirect, is
		/// not written again.
		/// </summary>
		public StringBuilder GetDebugString(StringBuilder builder, string indent, string prefix = "", HashSet<Context> written = null)
		{
			if (written == null)
			{
				written = new HashSet<Context>();
			}
			// HashSet.Add returns false for a context already listed, which stops cycles through
			// redirects from recursing forever.
			if (!written.Add(this))
			{
				builder.Append(prefix).Append("(written above)").AppendLine();
				return builder;
			}
			IEnumerable<string> keys = Keys;
			if (keys == null)
			{
				return builder;
			}
			foreach (string key in keys)
			{
				// GetRawValue is used rather than the indexer, so a child that is itself a Context
				// is recognised and written nested.
				object value = GetRawValue(key);
				Context child = value as Context;
				builder.Append(prefix).Append(key);
				if (child != null)
				{
					builder.Append(':').AppendLine();
					child.GetDebugString(builder, indent, prefix + indent, written);
				}
				else
				{
					builder.Append(" = ").Append(value).AppendLine();
				}
			}
			return builder;
		}

		/// <summary>
		/// Same as Get(string) with pre-split segments; each missing segment is created as a
		/// ContextMap.
		/// </summary>
		public Context Get(IEnumerable<string> keys)
		{
			return WriteLookupGetData(keys);
		}

		public Context Get(IEnumerable<string> keys, Context newNode)
		{
			return WriteLookupGetData(keys);
		}

		/// <summary>
		/// The default hands the new node to AddNodeValue under the same key; Bind calls this after
		/// asking the node for its bind node.
		/// </summary>
		protected virtual void ReplaceWithBindNode(string key, ContextNode newNode)
		{
			AddNodeValue(key, newNode);
		}

		/// <summary>
		/// Registers b on key and collects the IBind objects created into binds. On a plain key,
		/// this context's custom binds come first. If the key is stored here (inherits excluded),
		/// the order is: a child-bind redirect from this context, a bind on a hierarchy-bindable
		/// node before stepping to its target, the node's custom binds, then the bind node stored
		/// back under the key. If the key is absent but "_inherits" is present, the inherits node
		/// is bound and the search repeats in its context.
		/// </summary>
		private void Bind(string key, IBindable b, List<IBind> binds)
		{
			// Handle custom context binds
			if (!key.Contains('.') && this is IBindCustom)
			{
				IBindCustom customBind = (IBindCustom)this;
				customBind.AddCustomBinds(b, binds);
			}

			// Handle standard key bind
			ContextNode node;
			// Inherits are excluded so ReplaceWithBindNode only ever writes over a key this
			// context owns; inherited keys take the branch below.
			if (TryGetValue(key, out node, false))
			{
				// bind to parent node
				if (this is IHierarchyBindableToChild)
				{
					ContextNode childBindRedir = ((IHierarchyBindableToChild)this).AddChildBind(key, b);
					if (childBindRedir != null)
					{
						// this will return a bind node unless some weirdness is going on, when it does KaBoom
						DebugUtils.Assert(childBindRedir is IBind, "IHierarchyBindableToChild: Redirect node not returning a valid IBind when binding");
						if (childBindRedir != null && childBindRedir is IBind)
							binds.Add((IBind)childBindRedir);
					}
				}
				
				// bind to node parent (will possibly add another bind node to the redirected target)
				if (node is IHierarchyBindable)
				{
					// this will return a bind node unless some weirdness is going on, when it does KaBoom
					ContextNode childBindRedir = node.Add(key, b);
					DebugUtils.Assert(childBindRedir is IBind, "Bind: Redirect node not returning a valid IBind when binding");
					if (childBindRedir != null && childBindRedir is IBind)
						binds.Add((IBind)childBindRedir);

					// always take the node for the binding below
					node = node.GetContextNode();
				}

				// notify bindable of custom binds
				if (node is IBindCustom)
				{
					IBindCustom customBind = (IBindCustom)node;
					customBind.AddCustomBinds(b, binds);
				}
				
				// Add returns the node that carries the bind. It is stored back under the key, but
				// only IBind results are collected.
				ContextNode bindNode = node.Add(key, b);
				ReplaceWithBindNode(key, bindNode);
				if (bindNode != null && bindNode is IBind)
				{
					binds.Add((IBind)bindNode);
				}
			}
			else if (TryGetValue("_inherits", out node, false))
			{
				if (node is IHierarchyBindable)
				{
					// this will return a bind node unless some weirdness is going on, when it does KaBoom
					ContextNode inheritsNode = node.Add(key, b);
					DebugUtils.Assert(inheritsNode is IBind, "Bind: Inherits redirect node not returning a valid IBind when binding");
					if (inheritsNode != null)
						binds.Add((IBind)inheritsNode);
				}

				if (node is IBindCustom)
				{
					IBindCustom customBind = (IBindCustom)node;
					customBind.AddCustomBinds(b, binds);
				}

				// Recurses with the same key, so the search follows an "_inherits" chain until
				// some context owns the key or has no "_inherits".
				node.GetContext().Bind(key, b, binds);
			}
		}

		/// <summary>
		/// Adds the binds of value for bind to binds, starting at the top recursion level.
		/// </summary>
		public static void SetContextBindsInternal(IBindable bind, Context parentContext, string contextPath, string value, List<IBind> binds)
		{
			SetContextBindsInternal(bind, parentContext, contextPath, value, binds, 0);
		}

		/// <summary>
		/// Mirrors Process's placeholder scan, but binds instead of building text. The start
		/// context is parentContext, or Root when that is null, then contextPath is walked. For
		/// each "[...]", the "@" form binds the parent path and recurses on the rebuilt inner
		/// placeholder. Otherwise the key is bound, and a bound value that is a string containing
		/// '[' is scanned in turn.
		/// </summary>
		protected static void SetContextBindsInternal(IBindable bind, Context parentContext, string contextPath, string value, List<IBind> binds, int recurseDepth)
		{
			if (recurseDepth > PROCESS_RECURSE_MAX)
			{
				log.Info("SetContextBinds has recursed too many times, current string: ", value, ", path: ", contextPath);
				log.Remote("CRITICAL.Context.SetContextBindsInternal", "SetContextBinds(...) has recursively called itself more than ", PROCESS_RECURSE_MAX, " times. (see log for more info)");
				return;
			}

			if (string.IsNullOrEmpty(value))
			{
				return;
			}

			Context context = parentContext;
			if (context == null)
			{
				context = mRoot;
			}
			if (!string.IsNullOrEmpty(contextPath))
			{
				// Walking contextPath through GetDataNodeAndBind registers bind on every segment
				// it passes, not only the last; an unresolved path ends the scan.
				context = context.GetDataNodeAndBind(context, contextPath, bind, binds) as Context;
			}
			if (context == null)
			{
				return;
			}

			// early out
			int iterStart = value.IndexOf('[');
			// Text without both a '[' and a ']' has no placeholders to bind.
			if (iterStart == -1 || value.IndexOf(']') == -1)
			{
				return;
			}
			
			int len = value.Length;
			while (iterStart < len)
			{
				int contextOpen = value.IndexOf('[', iterStart);
				int contextClose = value.IndexOf(']', iterStart + 1);
				// No more valid context places.
				if (contextOpen == -1 || contextClose == -1)
				{
					break;
				}

				// Check if next one actually comes first...
				int nextContext = value.IndexOf('[', contextOpen + 1);
				// Another '[' before the close means a nested placeholder, so the scan restarts
				// just after this '[' and the innermost pair is handled first. For "[a[b]]" the
				// scan restarts at index 1 and binds "b".
				if (nextContext != -1 && nextContext < contextClose)
				{
					iterStart = contextOpen + 1;
					continue;
				}

				// Check for default/format values
				int forcedDefaultStart = value.IndexOf(':', contextOpen + 1, Mathf.Max(contextClose - contextOpen - 1, 0));

				// Process context entities
				int bindingOpen = value.IndexOf('@', contextOpen + 1, Mathf.Max(contextClose - contextOpen - 1, 0)); // '@' indicates object property lookup
				if (bindingOpen > 0)
				{
					// IF there is no default value, or the default value is after the binding
					if (forcedDefaultStart < 0 || bindingOpen < forcedDefaultStart)
					{
						// The path runs from after '@' up to ':' or ']'. For "[name@hero:x]",
						// parentPath is "hero" and the rebuilt string is "[name" plus ":x]",
						// giving "[name:x]", which is then bound inside "hero". A ':' before the
						// '@' skips this branch, so the '@' is read as part of the default.
						string parentPath = value.Substring(bindingOpen + 1, Mathf.Max((forcedDefaultStart == -1 ? contextClose : forcedDefaultStart) - bindingOpen - 1, 0));
						Context bindParentContext = context.GetDataNodeAndBind(context, parentPath, bind, binds) as Context;
						if (bindParentContext != null)
						{
							// Pass off to the parent context for Bind
							string bindString = value.Substring(contextOpen, Mathf.Max(bindingOpen - contextOpen, 0));
							if (forcedDefaultStart == -1)
							{
								bindString += "]";
							}
							else
							{
								bindString += value.Substring(forcedDefaultStart, Mathf.Max(contextClose - forcedDefaultStart, 0) + 1);
							}
							SetContextBindsInternal(bind, bindParentContext, null, bindString, binds, recurseDepth + 1);
						}
						iterStart = contextClose + 1;
						continue; // SKIP NORMAL CONTEXT BINDING
					}
				}

				// Check for a full context path value [somecontext.somepath], used for contextualising global runtime strings
				string bindPath = value.Substring(contextOpen + 1, Mathf.Max((forcedDefaultStart == -1 ? contextClose : forcedDefaultStart) - contextOpen - 1, 0));
				string bindName = bindPath;
				Context bindContext = context;
				// For a dotted key, all but the last segment are walked with binds, and the last
				// segment is bound by Bind.
				if (bindPath.Contains('.'))
				{
					string[] keys = bindPath.Split('.');
					bindName = keys.Last();
					bindContext = context.GetDataNodeAndBind(context, keys.Take(keys.Length - 1), bind, binds) as Context;
				}

				// Regular context path
				if (bindContext != null)
				{
					bindContext.Bind(bindName, bind, binds);

					// The value is read after binding. A string holding '[' is itself a template,
					// so its keys are bound too, against the outer context rather than
					// bindContext.
					object resolved = bindContext[bindName];
					if (resolved is String && (resolved as String).IndexOf('[') > -1)
					{
						// Bind the inner context - this will not set the values just bind them
						SetContextBindsInternal(bind, context, null, (String)resolved, binds, recurseDepth + 1);
					}
				}
				iterStart = contextClose + 1;
			}
		}
		
		/// <summary>
		/// Replaces the previous binds of bind: old ones are removed first, then new ones are
		/// collected. binds is left null when nothing was bound, because RemoveContextBinds nulls
		/// it and it is only reassigned from a non-empty list.
		/// </summary>
		public static void SetContextBinds(ref IBind[] binds, IBindable bind, Context parentContext, string contextPath, string value)
		{
			if (binds != null)
			{
				RemoveContextBinds(ref binds, bind);
			}
			List<IBind> bindsList = new List<IBind>();
			SetContextBindsInternal(bind, parentContext, contextPath, value, bindsList, 0);
			if (bindsList.Count > 0)
			{
				binds = bindsList.ToArray();
			}
		}
		
		/// <summary>
		/// Detaches bind from each IBind and drops the array; a null array is left alone.
		/// </summary>
		public static void RemoveContextBinds(ref IBind[] binds, IBindable bind)
		{
			if (binds == null)
			{
				return;
			}
			int bindCount = binds.Length;
			for (int i = 0; i < bindCount; i++)
			{
				binds[i].RemoveBind(bind);
			}
			
			binds = null;
		}
		
		/// <summary>
		/// The error flag is discarded; an unresolved placeholder shows up as a single space in the
		/// result.
		/// </summary>
		public string Process(string value)
		{
			bool hasError = false;
			return Process(this, value, 0, ref hasError);
		}

		/// <summary>
		/// Example: "[level]" with level 3 gives "3" and returns 3. A missing key gives " ", which
		/// int.TryParse rejects, so orElse is returned.
		/// </summary>
		public int ProcessOrElse(string value, int orElse)
		{
			string text = Process(value);
			int retVal;
			if (!int.TryParse(text, out retVal))
			{
				retVal = orElse;
			}
			return retVal;
		}

		/// <summary>
		/// hasError ends true when any placeholder could not be resolved. Text with no placeholders
		/// returns early and leaves it as passed in.
		/// </summary>
		public string Process(string value, ref bool hasError)
		{
			return Process(this, value, 0, ref hasError);
		}

		/// <summary>
		/// Carries the string passed to its constructor, with a message naming the
		/// PROCESS_RECURSE_MAX limit.
		/// </summary>
		public class RecursiveContextProcessException : Exception
		{
			private string mCurrentString;

			public RecursiveContextProcessException(string processingStr) : base("Process(...) has recursively called itself more than "+PROCESS_RECURSE_MAX+" times. (see log for more info)")
			{
				mCurrentString = processingStr;
			}

			public string CurrentProcessingString
			{
				get { return mCurrentString; }
			}
		}

		private static string Process(Context context, string value, int recurseDepth, ref bool hasError)
		{
			if (recurseDepth > PROCESS_RECURSE_MAX)
			{
				log.Error("Process has recursed too many times, current string: ", value);
				log.Remote("CRITICAL.Context.Process", "Process(...) has recursively called itself more than ", PROCESS_RECURSE_MAX, " times. (see log for more info)");
				return String.Empty;
			}

			int iterStart = value.IndexOf('[');
			if (iterStart == -1 || value.IndexOf(']') == -1)
			{
				// early out
				return value;
			}

			int len = value.Length;
			hasError = false;
			// The builder starts with the first iterStart characters of value, with capacity for
			// the whole string.
			StringBuilder result = new StringBuilder(value, 0, iterStart, len);

			while (iterStart < len)
			{
				int contextOpen = value.IndexOf('[', iterStart);
				int contextClose = value.IndexOf(']', iterStart + 1);
				// No more valid context places.
				if (contextOpen == -1 || contextClose == -1)
				{
					// Append remaining text
					result.Append(value, iterStart, len - iterStart);
					break;
				}

				// Append text before context
				result.Append(value, iterStart, Mathf.Max(contextOpen - iterStart, 0));

				// Check if next one actually comes first...
				int nextContext = value.IndexOf('[', contextOpen + 1);
				// The outer '[' is emitted literally and scanning moves inward. With b = "x",
				// "[a[b]]" yields "[ax]" in this pass.
				if (nextContext != -1 && nextContext < contextClose)
				{
					result.Append('[');
					iterStart = contextOpen + 1;
					continue;
				}

				// Process context entities
				int bindingOpen = value.IndexOf('@', contextOpen + 1, Mathf.Max(contextClose - contextOpen - 1, 0)); // '@' indicates object property lookup
				int forcedDefaultStart = value.IndexOf(':', contextOpen + 1, Mathf.Max(contextClose - contextOpen - 1, 0));
				if (bindingOpen > 0)
				{
					// IF there is no default value, or the default value is after the binding
					if (forcedDefaultStart < 0 || bindingOpen < forcedDefaultStart)
					{
						string parentPath = value.Substring(bindingOpen + 1, Mathf.Max((forcedDefaultStart == -1 ? contextClose : forcedDefaultStart) - bindingOpen - 1, 0));
						// Exists only reads; it creates nothing. The path may be dotted or start
						// with '/'.
						Context parentContext = context.Exists(parentPath) as Context;
						if (parentContext != null)
						{
							// Pass off to the parent context for processing
							string contextString = value.Substring(contextOpen, Mathf.Max(bindingOpen - contextOpen, 0));
							if (forcedDefaultStart == -1)
							{
								contextString += "]";
							}
							else
							{
								contextString += value.Substring(forcedDefaultStart, Mathf.Max(contextClose - forcedDefaultStart, 0) + 1);
							}
							bool subHasError = false;
							string processedString = Process(parentContext, contextString, recurseDepth+1, ref subHasError);
							hasError = hasError || subHasError;
							result.Append(processedString);
						}
						else
						{
							// Could not find parent key
							result.Append(' ');
							hasError = true;
						}
						iterStart = contextClose + 1;
						continue; // SKIP NORMAL PROCESSING
					}
				}

				string key = value.Substring(contextOpen + 1, Mathf.Max((forcedDefaultStart == -1 ? contextClose : forcedDefaultStart) - contextOpen - 1, 0));

				// The indexer goes through GetData, so the key may be dotted, start with '/', or
				// come from "_inherits".
				object contextValue = (context != null) ? context[key] : null;
				if (contextValue == null && forcedDefaultStart != -1)
				{
					// The default is used only when the lookup gives null. The text after ':' goes
					// to StringUtil.ExtractDefaultValue.
					contextValue = StringUtil.ExtractDefaultValue(value.Substring(forcedDefaultStart + 1, Mathf.Max(contextClose - forcedDefaultStart-1, 0)));
				}

				if (contextValue != null)
				{
					string defaultedStr = contextValue.ToString();
					// A value holding '[' is treated as a template and expanded in the same
					// context before any formatting.
					if (defaultedStr.IndexOf('[') > -1)
					{
						bool subHasError = false;
						defaultedStr = Process(context, defaultedStr, recurseDepth + 1, ref subHasError);
						hasError = hasError || subHasError;
					}

					// The same text after ':' serves as both the default source and the format
					// passed to ProcessTextFormat.
					if (forcedDefaultStart != -1)
					{
						result.Append(StringUtil.ProcessTextFormat(defaultedStr, value.Substring(forcedDefaultStart+1, Mathf.Max(contextClose - forcedDefaultStart-1, 0))));
					}
					else
					{
						result.Append(defaultedStr);
					}
				}
				else
				{
					result.Append(' ');
					hasError = true;
				}

				iterStart = contextClose + 1;
			}

			// Process the result in case it has some recursive context things
			string finalResult = result.ToString();
			// Runs the output again one level deeper when a '[' is still followed by a later ']'.
			// This is how "[ax]" from "[a[b]]" gets looked up as key "ax". After any error the
			// text is returned without this pass.
			if (!hasError && finalResult.IndexOf('[') > -1 && finalResult.LastIndexOf(']') > finalResult.IndexOf('['))
			{
				return Process(context, finalResult, recurseDepth+1, ref hasError);
			}

			return finalResult;
		}

		public override ContextNode GetContextNode()
		{
			return this;
		}

		public override Context GetContext()
		{
			return this;
		}

		/// <summary>
		/// A leading '/' removes from Root, and a plain key is removed here. A dotted key walks
		/// read-only through ReadLookup, which follows "_inherits", so the last segment may be
		/// removed from an inherited context. A missing or non-context parent does nothing.
		/// </summary>
		public void ClearData(string key)
		{
			if (key.Length == 0)
			{
				return;
			}
			if (key[0] == '/')
			{
				key = key.Substring(1);
				Root.ClearData(key);
				return;
			}
			if (key.IndexOf('.') == -1)
			{
				RemoveKey(key);
			}
			else
			{
				string[] keys = key.Split('.');
				ContextNode context = this;
				int keysLen = keys.Length;
				for (int i = 0; context != null && i < keysLen - 1; i++)
				{
					context = ReadLookup(context, keys[i]);
				}
				if (context != null && context is Context)
				{
					string subkey = keys[keysLen - 1];
					Context contextData = (context as Context);
					contextData.RemoveKey(subkey);
				}
			}
		}
		
		/// <summary>
		/// An empty key returns this context itself. A dotted key reads the last segment through
		/// the parent node's indexer. A plain key returns the node's Value, falls back to the
		/// "_inherits" context's indexer, and returns null when neither exists.
		/// </summary>
		protected object GetData(string key)
		{
			if (key.Length == 0)
			{
				return this;
			}
			if (key.Length > 0 && key[0] == '/')
			{
				key = key.Substring(1);
				return Root.GetData(key);
			}

			if (key.IndexOf('.') >= 0)
			{
				string[] keys = key.Split('.');
				ContextNode node = GetDataNode(keys.Take(keys.Length - 1));
				if (node != null)
				{
					return node[keys[keys.Length - 1]];
				}
				else
				{
					return null;
				}
			}
			else
			{
				ContextNode node = GetDataNode(key);
				if (node != null)
				{
					return node.Value;
				}
				else
				{
					Context inherits = Exists("_inherits") as Context;
					if (inherits != null)
					{
						return inherits[key];
					}
					else
					{
						return null;
					}
				}
			}
		}

		/// <summary>
		/// Path handling matches GetData, but each step asks for raw values. A stored plain key
		/// returns node.GetRawValue(""). A key missing here and without "_inherits" falls back to
		/// this[key].
		/// </summary>
		public override object GetRawValue(string key)
		{
			if (key.Length == 0)
			{
				return this;
			}

			if (key.Length > 0 && key[0] == '/')
			{
				key = key.Substring(1);
				return Root.GetRawValue(key);
			}

			if (key.IndexOf('.') >= 0)
			{
				string[] keys = key.Split('.');
				ContextNode node = GetDataNode(keys.Take(keys.Length - 1));
				if (node != null)
				{
					return node.GetRawValue(keys[keys.Length - 1]);
				}
				else
				{
					return null;
				}
			}
			else
			{
				ContextNode node;
				if (TryGetValue(key, out node, true))
				{
					if (node == null)
					{
						TryGetValue(key, out node, true);
					}
					return node.GetRawValue(string.Empty);
				}
				else
				{
					Context inherits = Exists("_inherits") as Context;
					if (inherits != null)
					{
						return inherits.GetRawValue(key);
					}
					else
					{
						return this[key];
					}
				}
			}
		}

		/// <summary>
		/// A plain key goes straight to ReadLookup, which handles '/' and "_inherits". A dotted key
		/// is split and walked.
		/// </summary>
		public ContextNode GetDataNode(string key)
		{
			if (key.IndexOf('.') == -1)
			{
				return ReadLookup(this, key);
			}
			else
			{
				string[] keys = key.Split('.');
				return GetDataNode(keys);
			}
		}

		/// <summary>
		/// Each step reads from the node reached so far, and a null step makes the result null. An
		/// empty sequence yields this.
		/// </summary>
		private ContextNode GetDataNode(IEnumerable<string> keys)
		{
			ContextNode context = this;
			foreach (string key in keys)
			{
				if (context == null)
				{
					break;
				}
				else
				{
					context = ReadLookup(context, key);
				}
			}
			return context;
		}

		/// <summary>
		/// Same walk as GetDataNode, but each found segment also registers bind. In order, this
		/// means a child-bind redirect from the parent, a bind on a hierarchy-bindable node, and
		/// the node's custom binds, before moving on to node.GetContextNode(). Unlike Bind it never
		/// stores bind nodes back. A missing key, or a lookup on a non-context, returns null.
		/// </summary>
		private ContextNode GetDataNodeAndBind(Context parentContext, string contextPath, IBindable bind, List<IBind> binds)
		{
			if (contextPath.Contains('.'))
			{
				return GetDataNodeAndBind(parentContext, contextPath.Split('.'), bind, binds);
			}
			ContextNode context = parentContext;

			// An empty segment leaves the walk where it is.
			if (contextPath.Length == 0)
			{
				return context;
			}
		
			if (contextPath[0] == '/')
			{
				contextPath = contextPath.Substring(1);
				return GetDataNodeAndBind(mRoot, contextPath, bind, binds);
			}
			else
			{
				Context argctx = context as Context;
				if (argctx == null)
				{
					log.Error("key lookup [", contextPath, "] on non-context");
					return null;
				}
				ContextNode node;
				if (argctx.TryGetValue(contextPath, out node, true))
				{
					if (context is IHierarchyBindableToChild)
					{
						ContextNode childBindRedir = ((IHierarchyBindableToChild)context).AddChildBind(contextPath, bind);
						if (childBindRedir != null)
						{
							if (childBindRedir is IBind)
							{
								binds.Add((IBind)childBindRedir);
							}
							else
							{
								log.Remote("CRITICAL.Context.GetDataNodeAndBind", "IHierarchyBindableToChild did not return a valid IBind. Instead returned ", childBindRedir.GetType().Name);
							}
						}
					}
					if (node is IHierarchyBindable)
					{
						ContextNode bindNode = node.Add(contextPath, bind);
						if (bindNode != null)
						{
							if (bindNode is IBind)
							{
								binds.Add((IBind)bindNode);
							}
							else
							{
								log.Remote("CRITICAL.Context.GetDataNodeAndBind", "IHierarchyBindable did not return a valid IBind. Instead returned ", bindNode.GetType().Name);
							}
						}
					}

					if (node is IBindCustom)
					{
						IBindCustom customBind = (IBindCustom)node;
						customBind.AddCustomBinds(bind, binds);
					}

					context = node.GetContextNode();
				}
				else
				{
					context = null;
				}
			}
			
			return context;
		}
		
		/// <summary>
		/// Segments are walked in order, and the walk stops with null at the first missing segment
		/// or non-context node.
		/// </summary>
		private ContextNode GetDataNodeAndBind(Context parentContext, IEnumerable<string> keys, IBindable bind, List<IBind> binds)
		{
			ContextNode context = parentContext;
			foreach (string key in keys)
			{
				Context argctx = context as Context;
				if (argctx == null)
				{
					log.Error("key lookup [", key, "] on non-context");
					context = null;
					break;
				}
				else
				{
					context = GetDataNodeAndBind(argctx, key, bind, binds);
					if (context == null)
					{
						break;
					}
				}
			}
			return context;
		}
		
		/// <summary>
		/// An empty key only does anything on a ContextList; other contexts ignore it. A leading
		/// '/' writes into Root. For a dotted key, intermediate segments are created by WriteLookup
		/// where missing. The existing node is updated when possible, otherwise SetLeaf adds one.
		/// Example: this["a.b.c"] = 3 creates maps "a" and "b" if absent and stores an int node
		/// "c".
		/// </summary>
		private void SetData(string key, object value)
		{
			if (key.Length == 0)
			{
				if (this is ContextList)
				{
					if (!TryUpdate(key, value))
					{
						SetLeaf(key, value);
					}
				}
				return;
			}

			string subkey = key;
			Context contextData = this;
			if (key[0] == '/')
			{
				Root.SetData(key.Substring(1), value);
				return;
			}
			if (key.IndexOf('.') != -1)
			{
				string[] keys = key.Split('.');
				int keysLen = keys.Length;
				for (int i = 0; contextData != null && i < keysLen - 1; i++)
				{
					contextData = WriteLookup(contextData, keys[i]);
				}
				subkey = keys[keysLen - 1];
			}
			if (!contextData.TryUpdate(subkey, value))
			{
				contextData.SetLeaf(subkey, value);
			}
		}
		
		/// <summary>
		/// Chooses the node type from the value. Redirect strings become redirect nodes with the
		/// marker prefix stripped, other strings are interned, and int and float get typed nodes.
		/// Anything else, including double or bool, goes to AddAnyValue.
		/// </summary>
		protected virtual void SetLeaf(string property, object value)
		{
			string strVal = value as string;
			if (strVal != null)
			{
				RedirectedContextNode.RedirectionType redirType = RedirectedContextNode.IsRedirectString(strVal);
				switch (redirType)
				{
				case RedirectedContextNode.RedirectionType.GlobalRedirect:
					AddRedirValue(property, strVal.Substring(2)); // ignore the #/
					break;
				case RedirectedContextNode.RedirectionType.ConstantGlobalRedirect:
					AddConstantRedirValue(property, strVal.Substring(3)); // ignore the ##/
					break;
				default:
					AddStringValue(property, string.Intern(strVal));
					break;
				}
			}
			else if (value is int)
			{
				int intVal = (int)value;
				AddIntValue(property, intVal);
			}
			else if (value is float)
			{
				float floatVal = (float)value;
				AddFloatValue(property, floatVal);
			}
			else
			{
				AddAnyValue(property, value);
			}
		}
		
		/// <summary>
		/// Acts only on a key this context owns, inherits excluded. Returning false sends SetData
		/// to SetLeaf. When a string changes the node's kind (constant redirect and redirect
		/// swapped, plain string to redirect or back, context to redirect), a new node is added and
		/// the old node's TriggerRebind is called. Otherwise Value is set on the existing node.
		/// </summary>
		protected virtual bool TryUpdate(string property, object value)
		{
			ContextNode node;
			if (TryGetValue(property, out node, false) && node != null)
			{
				if (value is string)
				{
					string strVal = (string)value;
					RedirectedContextNode.RedirectionType redirType = RedirectedContextNode.IsRedirectString(strVal);
					if (node is ConstantGlobalRedirectedContextNode && redirType == RedirectedContextNode.RedirectionType.GlobalRedirect)
					{
						log.Warn("Changing property '", property, "' from Constant Redirect (", node.GetRawValue(property), ") to Normal Redirect (", value, ")");
						AddRedirValue(property, strVal);
						node.TriggerRebind();
					}
					else if (node is GlobalRedirectedContextNode && redirType == RedirectedContextNode.RedirectionType.ConstantGlobalRedirect)
					{
						log.Warn("Changing property '", property, "' from Normal Redirect (", node.GetRawValue(property), ") to Constant Redirect (", value, ")");
						AddConstantRedirValue(property, strVal);
						node.TriggerRebind();
					}
					else if ((node is ValueStringContextNode || node is BoundStringContextNode) 
					         && redirType != RedirectedContextNode.RedirectionType.None)
					{
						log.Warn("Changing property '", property, "' from a string context node to a redirect. Original: ", node.GetRawValue(property), ", New: ", value);
						if (redirType == RedirectedContextNode.RedirectionType.GlobalRedirect)
						{
							AddRedirValue(property, strVal);
						}
						else
						{
							DebugUtils.Assert(redirType == RedirectedContextNode.RedirectionType.ConstantGlobalRedirect, "Redirect is invalid: ", strVal);
							AddConstantRedirValue(property, strVal);
						}
						node.TriggerRebind();
					}
					else if (node is RedirectedContextNode && redirType == RedirectedContextNode.RedirectionType.None) // redirection type none means that its not a valid redirectstring
					{
						log.Warn("Changing property '", property, "' from a redirect to a string. Original: ", node.GetRawValue(property), ", New: ", value);
						AddStringValue(property, strVal);
						node.TriggerRebind();
					}
					else if (node is Context && redirType != RedirectedContextNode.RedirectionType.None)
					{
						log.Error("Changing property '", property, "' from a ", node.GetType().Name, " to a redirect to the following context: ", value, " (some binds may not update correctly)");
						if (redirType == RedirectedContextNode.RedirectionType.GlobalRedirect)
						{
							AddRedirValue(property, strVal);
						}
						else
						{
							DebugUtils.Assert(redirType == RedirectedContextNode.RedirectionType.ConstantGlobalRedirect, "Redirect is invalid: ", strVal);
							AddConstantRedirValue(property, strVal);
						}
						node.TriggerRebind();
					}
					else
					{
						node.Value = value;
					}
				}
				else
				{
					node.Value = value;
				}
				return true;
			}
			return false;
		}
		
		/// <summary>
		/// The key is interned, and a missing key gets a new empty ContextMap. The lookup includes
		/// inherits, so an existing inherited node is returned instead of a local one being
		/// created.
		/// </summary>
		private Context WriteLookup(Context context, string key)
		{
			key = string.Intern(key);

			ContextNode node;
			if (!context.TryGetValue(key, out node, true))
			{
				Context newContext = new ContextMap(key);
				context.AddNodeValue(key, newContext);
				return newContext;
			}
			else
			{
				return node.GetContext();
			}
		}

		/// <summary>
		/// Same as the overload above, except newNode builds the missing context.
		/// </summary>
		private Context WriteLookup(Context context, string key, Func<Context> newNode)
		{
			key = string.Intern(key);

			ContextNode node;
			if (!context.TryGetValue(key, out node, true))
			{
				Context newContext = newNode();
				context.AddNodeValue(key, newContext);
				return newContext;
			}
			else
			{
				return node.GetContext();
			}
		}

		/// <summary>
		/// An empty key returns this context. A leading '/' restarts at Root, and dotted keys are
		/// walked with each missing segment created.
		/// </summary>
		private Context WriteLookupGetData(string key)
		{
			if (key.Length == 0)
			{
				return this;
			}

			if (key[0] == '/')
			{
				return Root.WriteLookupGetData(key.Substring(1));
			}
		
			if (key.IndexOf('.') == -1)
			{
				return WriteLookup(this, key);
			}
			else
			{
				string[] keys = key.Split('.');
				return WriteLookupGetData(keys);
			}
		}

		/// <summary>
		/// For a dotted key, the parents are made as ContextMap nodes and only the last segment
		/// uses newNode. For example, Get("a.b", f) creates "a" as a map if missing and "b" through
		/// f.
		/// </summary>
		private Context WriteLookupGetData(string key, Func<Context> newNode)
		{
			if (key == String.Empty)
			{
				return this;
			}

			if (key.Length > 0 && key[0] == '/')
			{
				return Root.WriteLookupGetData(key.Substring(1), newNode);
			}

			string[] keys = key.Split('.');
			int len = keys.Length;
			if (len > 1)
			{
				Context parent = WriteLookupGetData(keys.Take(len - 1));
				return parent.WriteLookupGetData(keys[len - 1], newNode);
			}
			return WriteLookupGetData(keys, newNode);
		}

		/// <summary>
		/// Once a segment yields null, the remaining segments are skipped and null is returned.
		/// </summary>
		private Context WriteLookupGetData(IEnumerable<string> lookup, Func<Context> newNode)
		{
			Context context = this;
			foreach (string key in lookup)
			{
				if (context != null)
				{
					context = WriteLookup(context, key, newNode);
				}
			}
			return context;
		}

		/// <summary>
		/// Same walk as above, with missing segments created as ContextMap nodes.
		/// </summary>
		private Context WriteLookupGetData(IEnumerable<string> lookup)
		{
			Context context = this;
			foreach (string key in lookup)
			{
				if (context != null)
				{
					context = WriteLookup(context, key);
				}
			}
			return context;
		}
		
		/// <summary>
		/// A leading '/' restarts at Root. A non-context node logs an error and is returned as is.
		/// A found key returns its GetContextNode. Otherwise the "_inherits" context is searched
		/// recursively, and null means neither was found.
		/// </summary>
		private ContextNode ReadLookup(ContextNode context, string key)
		{
			if (key.Length == 0)
			{
				return this;
			}

			if (key[0] == '/')
			{
				return ReadLookup(Root, key.Substring(1)) as Context;
			}
		
			Context argctx = context as Context;
			if (argctx == null)
			{
				log.Error("key lookup [", key, "] on non-context");
				return context;
			}
			ContextNode retVal;
			if (argctx.TryGetValue(key, out retVal, true))
			{
				return retVal.GetContextNode();
			}
		
			if (argctx.TryGetValue("_inherits", out retVal, true))
			{
				return ReadLookup(retVal.GetContext(), key);
			}

			return null;
		}

		/// <summary>
		/// The base class stores nothing, so it removes nothing; storage subclasses override this.
		/// </summary>
		protected virtual void RemoveKey(string key)
		{
		}

		/// <summary>
		/// Storage hook that every lookup in this class depends on. The base finds nothing, so a
		/// context that does not override it always reads as empty.
		/// </summary>
		protected virtual bool TryGetValue(string key, out ContextNode val, bool includeInherits = true)
		{
			val = null;
			return false;
		}

		/// <summary>
		/// Copies the public fields of data into this context, skipping null values. Floats, ints
		/// and strings become leaves, and bools become 1 or 0. Any other object is copied the same
		/// way into a child context of the field's name, which Get creates if missing.
		/// </summary>
		public void WriteTypeReflected(object data, bool debug = false)
		{
			if (data == null)
			{
				log.Warn("Unable to write reflected data for a null object");
				return;
			}

			System.Reflection.FieldInfo [] fields = data.GetType().GetFields();
			
			foreach(System.Reflection.FieldInfo field in fields) 
			{
				string fieldName = field.Name;
				object fieldValue = field.GetValue(data);

				if(fieldValue == null || string.IsNullOrEmpty(fieldName))
				{
					continue;
				}
				
				if(fieldValue is float || fieldValue is int || fieldValue is string) 
				{
					this[fieldName] = fieldValue;
				}
				else if(fieldValue is bool)
				{
					this[fieldName] = ((bool)fieldValue) ? 1 : 0;
				}
				else
				{
					Get(fieldName).WriteTypeReflected(fieldValue, false);
				}
			}
		}
		
		/// <summary>
		/// Root returns null after this until Init or SetRootContext sets a new tree.
		/// </summary>
		public static void ResetStaticDataContext()
		{
			mRoot = null;
			mScratch = null;
		}
		
	}
}
