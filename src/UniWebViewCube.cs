/*
 * Reports to the web view demo the seconds from Start to each hit on an object named "Target", and
 * flags only the first such hit.
 */
using UnityEngine;
public class UniWebViewCube : MonoBehaviour {
	public UniWebDemo webViewDemo;
	private float startTime;	
	private bool firstHit = true;	
	
	void Start()
	{
		startTime = Time.time;
	}
	
	void OnCollisionEnter(Collision col)
	{
		if (col.gameObject.name == "Target") {
			webViewDemo.ShowAlertInWebview(Time.time - startTime, firstHit);
			firstHit = false;
		}
	}
}
