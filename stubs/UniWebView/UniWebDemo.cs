// Stands in for the UniWebView plugin's demo: the page that shows an alert when the demo cube hits
// its target. No page is shown here, so the alert is written to the log.
using UnityEngine;

public class UniWebDemo : MonoBehaviour
{
	public void ShowAlertInWebview(float time, bool first)
	{
		string text = "You hit the target in " + time.ToString("0.00") + " seconds" + (first ? " (first hit)" : string.Empty);
		Debug.Log("UniWebDemo alert: " + text);
	}
}
