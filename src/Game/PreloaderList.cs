using System.Collections.Generic;
using UnityEngine;
using Lib.Core;

namespace Game
{
	public class PreloaderList
	{
		public static List<string> PreloadList()
		{
			List<string> ret = new List<string>();

			return ret;
		}
	}
}
