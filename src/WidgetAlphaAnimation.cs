using UnityEngine;

using Lib.Core.Components;

[RequireComponent(typeof(UIWidget))]
[ExecuteInEditMode]
public class WidgetAlphaAnimation : TaldevexBehaviour {
    
    private UIWidget mWidget;

	/// <summary>
	/// Applied to the widget colour every frame.
	/// </summary>
	public float alpha = 1f;
	
	void Start () {
		mWidget = GetComponent<UIWidget>();
	}
    
    /// <summary>
    /// Reassigning the colour each frame, including in edit mode, forces the widget to refresh.
    /// </summary>
    void Update () {			
    	Color c = mWidget.color;
    	c.a = alpha;
    	mWidget.color = c;
    }	
}
