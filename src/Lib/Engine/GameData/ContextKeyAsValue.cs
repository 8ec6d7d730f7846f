/*
 * A context whose value for any key is the key itself. The indexer, GetRawValue and string reads
 * return the key, and int and float reads parse it. Writes, removals and node additions are
 * ignored, and it lists no keys.
 */
using System.Collections;
using System.Collections.Generic;
using Lib.Core.Logging;

namespace Lib.Engine.GameData
{
	public class ContextKeyAsValue : ContextContainer
	{
		
		public ContextKeyAsValue()
			: base()
		{
		}

		public ContextKeyAsValue(string n)
			: base(n)
		{
		}

		public override object this[string key]
		{
			get { return key; }
			set { }
		}
		
		protected override void RemoveKey(string key)
		{
		}

		public override object GetRawValue(string key)
		{
			return key;
		}

		/// <summary>
		/// A key that does not parse, such as "abc", returns false with value 0.
		/// </summary>
		public override bool TryGetValue(string key, out float value)
		{
			return float.TryParse(key, out value);
		}

		public override bool TryGetValue(string key, out int value)
		{
			return int.TryParse(key, out value);
		}

		public override bool TryGetValue(string key, out string value)
		{
			value = key;
			return true;
		}

		protected override void AddNodeValue(string key, ContextNode node)
		{
		}

		public override IEnumerable<string> Keys
		{
			get
			{
				yield break;
			}
		}

		public override void TriggerRebind()
		{
		}

	}
}
