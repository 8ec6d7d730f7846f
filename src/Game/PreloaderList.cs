/*
 * Supplies the preload list, which is a new, empty list on every call.
 */
using System.Collections.Generic;
using UnityEngine;
using Lib.Core;

namespace Game
{
	public class PreloaderList
	{
		public static List<string> PreloadList()
		{
			return new List<string>();
		}
	}
}
