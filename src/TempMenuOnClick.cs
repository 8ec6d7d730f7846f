/*
 * Makes a GUIText menu entry flash and fade as a countdown timer runs down. Clicking it sends its
 * text and Args to the root view's temp-menu handler. While time is at least 0.2 s the text shows
 * the full highlight colour. Over the last 0.2 s it fades to grey. After a click, the highlight
 * turns back from red to yellow once the timer passes zero.
 */
using UnityEngine;
using System.Collections.Generic;

public class TempMenuOnClick : Lib.Core.Components.TaldevexBehaviour
{
	private const float lerpRange = 0.2f;

	protected float time;

    public List<string> Args = new List<string>();

	Color32 highlight = Lib.Core.Math.Color32Utils.Yellow;

    // Use this for initialization
    void Start()
    {
		time = 1f;
    }

    // Update is called once per frame
    void Update()
    {
		time -= Lib.Core.Utils.TimeManager.GetDt();
		
	    if (time < 0f)
        {
			highlight = Lib.Core.Math.Color32Utils.Yellow;
		}
		
	    time = Mathf.Max(time, 0f);
		float lerp = 1f;
		
	    if (time < lerpRange)
        {
			// For example, time 0.1 gives lerp 0.5, a colour halfway between grey and the
			// highlight.
			lerp = time / lerpRange;
		}
		
	    GetComponent<GUIText>().color = Color32.Lerp(Lib.Core.Math.Color32Utils.Grey, highlight, lerp);
    }

    void OnMouseUpAsButton()
    {
        time = 0.5f;
		highlight = Lib.Core.Math.Color32Utils.Red;
		
	    string text = GetComponent<GUIText>().text;
        Lib.Core.Utils.Singleton<Game.Entity.RootView>.Inst.HandleTempMenu(text, Args);
    }

    void OnMouseOver()
    {
        // Sets the timer to 0.3 s, which is above lerpRange, so the entry stays fully highlighted.
        this.time = 0.3f;
    }

}
