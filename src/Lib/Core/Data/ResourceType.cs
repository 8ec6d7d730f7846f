namespace Lib.Core.Data
{
	public enum ResourceType
	{
		/// <summary>
		/// None is 0, the default value of an unset field.
		/// </summary>
		None,
		/// <summary>
		/// The type of a url whose extension GetResourceType does not know; the same value as None.
		/// </summary>
		Unknown = None,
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
