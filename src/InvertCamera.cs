/*
 * Flips a camera's image vertically: before culling it resets the camera matrices and scales the
 * projection by -1 on Y. It then inverts triangle culling for the render, because the flip
 * reverses winding order.
 */
using UnityEngine;

using Lib.Core.Components;

public class InvertCamera : TaldevexBehaviour
{
	public static bool IsInverted = false; 
	public Vector3 Axis = new Vector3(1,-1,1);
    
	void OnPreCull() 
	{
		if (GetComponent<Camera>() != null)
		{
			GetComponent<Camera>().ResetWorldToCameraMatrix();
			GetComponent<Camera>().ResetProjectionMatrix();
			GetComponent<Camera>().projectionMatrix = GetComponent<Camera>().projectionMatrix * Matrix4x4.Scale(new Vector3(1,-1,1));
		}

        IsInverted = true;
	}

    void OnPreRender()
    {
        GL.invertCulling = true;
    }

    void OnPostRender()
    {
        GL.invertCulling = false;
    }

	/// <summary>
	/// Undoes the flip and clears IsInverted.
	/// </summary>
	public static void CameraReset(Camera camera)
	{
		if (camera != null)
		{
			camera.ResetWorldToCameraMatrix();
			camera.ResetProjectionMatrix();		
		}
	
		IsInverted = false;
	}
}
