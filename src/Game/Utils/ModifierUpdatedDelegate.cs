/*
 * Callback that names the category, subcategory and currency of an updated modifier.
 */
using Game.Data;
using UnityEngine;

namespace Game.Utils
{
	public delegate void ModifierUpdatedDelegate(string category, string subCategory, string currency);
}
