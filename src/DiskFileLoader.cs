/*
 * Caches Unity's folder paths in static fields and reads file bytes through the Android
 * raw-resource bridge. If that call throws, it logs a warning and returns null.
 */
using System;
using System.IO;
using Lib.Core.Logging;
using UnityEngine;

public class DiskFileLoader
{
	private static Logger log = Log.GetLoggerForClass(typeof(DiskFileLoader));

	private static string sStreamingAssetsFolder;
	private static string sDataPath;
	private static string sPersistentDataPath;

	public DiskFileLoader()
	{}

	public static void SetupPaths()
	{
		// The streaming and data paths keep a trailing separator so a file name can be appended
		// directly; the persistent path has none.
		sStreamingAssetsFolder = Application.streamingAssetsPath + Path.DirectorySeparatorChar;
		sDataPath = Application.dataPath + Path.DirectorySeparatorChar;
		sPersistentDataPath = Application.persistentDataPath;
	}

	public static byte[] LoadBytesFromDisk(string filename, bool relative = true)
	{
		try
		{
			return Game.Platform.Android.VCAndroidBridge.LoadResourceFromAndroidResRaw(filename);
		}
		catch (Exception e)
		{
			log.Warn("LoadBytesFromDisk.Exception filename: ", filename, " exception: ", e);
		}
		return null;
	}
}
