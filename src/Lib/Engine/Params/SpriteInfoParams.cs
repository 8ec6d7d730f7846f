using UnityEngine;

namespace Lib.Engine.Params
{
	[System.Serializable]
	public struct SpriteInfoParams {
	    public float Umin;
        public float Umax;
        public float Vmin;
        public float Vmax;

	    public float HotspotX;
	    public float HotspotY;

        // x & y is top left uv of sprite (0,0,0,0) would be top left pixel of texture
        [System.NonSerialized, HideInInspector] public float X;
        [System.NonSerialized, HideInInspector] public float Y;

        //w & h is size of sprite uv of (0,0,1,1) is the whole texture
        [System.NonSerialized, HideInInspector] public float Width;
        [System.NonSerialized, HideInInspector] public float Height;
	} 
}
