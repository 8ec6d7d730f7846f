// Stands in for the uWebKit plugin: the web view component that the plugin's delegates report on.
// Nothing in the game opens one, so it only marks the object.
using UnityEngine;

public class UWKWebView : MonoBehaviour
{
}
