using UnityEngine;
namespace Game
{
	//Basic Utility for changing the DataManager basePath
	public class BasePath {
		public static string UnityAssetsPath = "../temp_unity/assets/";
		public static string Path = "../out/server/cdn/assets/";
	}
}
