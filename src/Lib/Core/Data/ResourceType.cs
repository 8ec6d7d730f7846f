namespace Lib.Core.Data
{
	public enum ResourceType
	{
		/// <summary>
		/// None is 0, the default value of an unset field.
		/// </summary>
		None,
		Image,
		Text,
		Prefab,
		BinaryDescriptorPack,
		UnityAssetBundle,
		UnityScriptableObject,
		Audio,
		Material,
		Mesh,
	}
}
