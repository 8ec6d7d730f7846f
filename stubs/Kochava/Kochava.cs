// Stands in for the Kochava attribution SDK: the component that the scene's "_Kochava Analytics"
// object carries, and identity links. Attribution can't be reported from here; the links are kept.
using System.Collections.Generic;
using UnityEngine;

public class Kochava : MonoBehaviour
{
	private static readonly Dictionary<string, string> sIdentityLinks = new Dictionary<string, string>();

	public string kochavaAppId;
	public bool debugMode;

	/// <summary>Links the device to the game's own id for the user, under the given key.</summary>
	public static void IdentityLink(string key, string value)
	{
		sIdentityLinks[key] = value;
	}
}
