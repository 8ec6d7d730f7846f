/*
 * Holds inspector-editable groups of asset filters; each filter pairs a filter string and comment
 * with target platform flags and a destination, and DefaultDestination starts as Exclude.
 */
using UnityEngine;
using System;

public class GameAssetFilters : MonoBehaviour {
/// <summary>
/// Use these flags if you want to compile filters for a particular platform(s)
/// </summary>
[Flags]
public enum BuildPlatformFlags {
	/// <summary>
	/// Each platform takes its own bit, so combinations OR together, e.g. iOS | Android = 3.
	/// </summary>
	iOS		= 1 << 0,
	Android	= 1 << 1,
	Standalone	= 1 << 2,
	WSA		= 1 << 3,
	WebGL		= 1 << 4,
	WebPlayer = 1 << 5,
}
[Flags]
public enum AssetDestination {

    /// <summary>
    /// Destinations are single bits too, e.g. Bundle | PreloadBundle = 12.
    /// </summary>
    Resources           = 1 << 0,
    Exclude             = 1 << 1,
	Bundle              = 1 << 2,
	PreloadBundle		= 1 << 3,
}

[Serializable]
public class AssetFilter {
	public string Filter;
	public string Comment;
    [EnumFlags]
    public BuildPlatformFlags Platform;
    public AssetDestination Destination;
}

[Serializable]
public class AssetFilterGroup { 	
	public string GroupName;
	public string Comment;
	public AssetFilter[] Filters;
}
	// 资源过滤器，文件匹配规则
	public AssetFilterGroup[] FilterGroups;
	// 资源默认配置处理规则
    public AssetDestination DefaultDestination = AssetDestination.Exclude;
}
