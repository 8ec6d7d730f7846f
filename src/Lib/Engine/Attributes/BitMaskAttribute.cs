using System;
using UnityEngine;

namespace Lib.Engine.Attributes
{
	/// <summary>
	/// Marks a field with the enum type it holds as bit flags. The attribute only stores the type;
	/// it does not read it.
	/// </summary>
	public sealed class BitMaskAttribute : PropertyAttribute
	{
		private Type mEnumType;

		public BitMaskAttribute(Type enumType)
		{
			mEnumType = enumType;
		}

		public Type EnumType
		{
			get 
			{
				return mEnumType;
			}
		}
	}
}
