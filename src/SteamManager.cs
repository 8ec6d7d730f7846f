/*
 * Empty MonoBehaviour component with no fields and no behaviour.
 */
using UnityEngine;

public class SteamManager : MonoBehaviour {
	public SteamManager() { }
}
