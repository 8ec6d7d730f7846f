// Stands in for the UniWebView plugin: the web view component. No web page can be shown here; the
// game's own WebView wrapper reports WEBVIEW_CLOSED for a view that closes.
using UnityEngine;

public class UniWebView : MonoBehaviour
{
	/// <summary>The result a web view reports when it closes before its page answered.</summary>
	public const string WEBVIEW_CLOSED = "UniWebView.WebViewClosed";
}
