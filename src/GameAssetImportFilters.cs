/*
 * Holds serialized groups of import filters, each pairing a filter string and comment with an
 * ImporterTemplate GameObject.
 */
using UnityEngine;
using System;

public class GameAssetImportFilters : MonoBehaviour {
	[Flags]
	public enum AssetDestination {

		/// <summary>
		/// Separate from GameAssetFilters.AssetDestination, with three bits and no PreloadBundle
		/// value.
		/// </summary>
		Resources           = 1 << 0,
		Exclude             = 1 << 1,
		Bundle              = 1 << 2
	}

	[Serializable]
	public class AssetImportFilter {
		public string Filter;
		public string Comment;
		public GameObject ImporterTemplate;
	}

	[Serializable]
	public class AssetFilterGroup { 	
		public string GroupName;
		public string Comment;
		public AssetImportFilter[] Filters;
	}
	public AssetFilterGroup[] FilterGroups;
}
