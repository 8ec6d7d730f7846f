using UnityEngine;

namespace Game
{
    /// <summary>
    /// Shared asset folder paths. Every folder path ends in "/" so that names can be appended
    /// directly.
    /// </summary>
    public static class AssetPaths
    {
        //
        // ROOT FOLDERS
        //
        public static string AssetsRootPath							= "Assets/";									// Root Assets.  E.g. Assets
        /// <summary>
        /// Each path builds on a root above it, so changing a root moves every folder derived from
        /// it.
        /// </summary>
        public static string GameAssetsRootPath                     = AssetsRootPath + "GameAssets/";               // Root GameAssets. E.g. Assets/GameAssets
        public static string GameTempRootPath						= AssetsRootPath + "GameTemp/";			        // Root temp file structure (not version controlled). E.g. Assets/GameTemp
		/// <summary>
		/// This sits under GameTemp, which is not version controlled, so anything stored here can
		/// be regenerated.
		/// </summary>
		public static string BuildResourcesRootPath					= GameTempRootPath + "Resources/";				// Intermediate folder containing all modular assets being built into individual bundles separated into project folders.
																													// E.g. Assets/GameTemp/Resources
		public static string BuildResourcesGameAssetsRootPath		= BuildResourcesRootPath + "GameAssets/";		// Intermediate folder containing all modular assets being built into individual bundles separated into GameAssets folders.
																													// E.g. Assets/GameTemp/Resources/GameAssets
		public static string BundlesTempRootPath					= GameTempRootPath + "Bundles/";				// Temp location for built bundles.
																													// E.g. Assets/GameTemp/Bundles
        public static string StreamingAssetTempRootPath				= AssetsRootPath + "StreamingAssets/";			// Temp location for built bundles.
																													// E.g. Assets/StreamingAssets

        //
        // GAMEASSET FOLDERS
        //
		public static string FolderShip									= GameAssetsRootPath + "Ship/";										// Ship folder. E.g. Assets/GameAssets/Ship/
		/// <summary>
		/// The folder name does not match the field name. This one resolves to
		/// Assets/GameAssets/MetaObjects/.
		/// </summary>
		public static string FolderFleetFlagship						= GameAssetsRootPath + "FleetFlagship/";							// FleetFlagship folder. E.g. Assets/GameAssets/FleetFlagship/
		public static string FolderBatchedMeshes						= GameAssetsRootPath + "BatchedMeshes/";							// BatchedMeshes folder. E.g. Assets/GameAssets/BatchedMeshes/
		public static string FolderMetaObject							= GameAssetsRootPath + "MetaObjects/";								// MetaObject folder. E.g. Assets/GameAssets/MetaObjects/

        // go-to folder for all special effects
        public static string FolderFX = GameAssetsRootPath + "FX/";

        // Naming Suffixes
        public static string FilenameSufixLOD							= "_lod";
    }
}
