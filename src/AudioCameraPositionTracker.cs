/*
 * Places this object, and the audio listener position, at the tracked camera's x and y. The depth
 * is mapped from the ScrollCamera's zoom, between MinDistance and MaxDistance.
 */
using UnityEngine;
using Lib.Core.Components;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Graphics;

public class AudioCameraPositionTracker : TaldevexBehaviour
{
    public Camera CameraToTrack;
    public float MinDistance = 100.0f;
    public float MaxDistance = 3000.0f;
    private ScrollCamera mScrollCamera;
    
    void Start()
    {
		 // Cached once so that Update does not look up the component every frame.
		 mScrollCamera = CameraToTrack.GetComponent<ScrollCamera>();
    }
    
    void Update()
    {
      Vector3 position = CameraToTrack.transform.position;
	    // Mathf.Lerp clamps the zoom to 0..1, so with the defaults a zoom of 0.5 gives 100 + 0.5 *
	    // 2900 = 1550.
	    position.z = Mathf.Lerp(MinDistance, MaxDistance, mScrollCamera.GetZoom()); 
      transform.position = position;
      Singleton<AudioEngine>.Inst.ListenerPosition = position;
    }
}
