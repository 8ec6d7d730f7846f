using System;
using System.Collections.Generic;
using UnityEngine;

namespace Lib.Engine.Params
{
	/// <summary>
	/// A named group of effects that a Visual starts together, each effect placed on one of the
	/// visual's dummies. Groups with a GroupIndex other than None hold one kind of effect: starting
	/// such a group replaces the running one of that kind, and the kind can be removed as a whole.
	/// </summary>
	[Serializable]
	public class FxGroupParams
	{
		public enum GroupIndexType
		{
			None,
			Exhaust,
			Selection,
			Damage,
		}

		[Serializable]
		public class Item
		{
			/// <summary>The effect descriptor to create.</summary>
			public string Fx = string.Empty;

			/// <summary>The dummy the effect sits on; empty places it on the visual's position.</summary>
			public string Slot = string.Empty;

			/// <summary>The skins the effect is shown for; empty shows it for every skin.</summary>
			public string Skin = string.Empty;

			public Vector3 Offset;

			public float Scale = 1f;

			public Item Clone()
			{
				return (Item)MemberwiseClone();
			}
		}

		public string Name = string.Empty;

		public GroupIndexType GroupIndex;

		public List<Item> Items = new List<Item>();

		public FxGroupParams Clone()
		{
			FxGroupParams clone = (FxGroupParams)MemberwiseClone();
			clone.Items = new List<Item>(Items.Count);
			for (int i = 0; i < Items.Count; ++i)
			{
				clone.Items.Add(Items[i].Clone());
			}
			return clone;
		}
	}
}
