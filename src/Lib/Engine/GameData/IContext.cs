/*
 * Declares serializable keyed contexts that expose a value, string-indexed entries and their keys,
 * plus a separate list contract.
 */
using System;
using System.Collections.Generic;
using Lib.Core.Data;

namespace Lib.Engine.GameData
{
	/// <summary>
	/// Implementing this interface requires the containings child contexts to be immutable.
	/// </summary>
	public interface IContext : ISerializable 
	{
		object this[string key] { get; set; }

		object Value { get; set; }

		object GetRawValue(string key);

		IContext Exists(string key);

		IContext Exists(IEnumerable<string> keys);

		IEnumerable<string> Keys { get; }
	}

	public interface IContextList 
	{
		int ListCount { get; }

		/// <summary>
		/// The callback receives each entry's integer index together with its value.
		/// </summary>
		void ForEachListValue(Action<int, object> func);

		IEnumerable<object> GetValueIterator();

		IEnumerable<KeyValuePair<int, object>> GetKeyValueIterator();

		/// <summary>
		/// Takes a standard Comparison delegate, where a negative, zero or positive result orders
		/// two values.
		/// </summary>
		void Sort(Comparison<object> func);
	}
}
