/*
 * Draws a gizmo grid in the z = 0 plane: horizontal lines every height units within 800 units of
 * the current camera, and vertical lines every width units within 1200.
 */
using UnityEngine;
using Lib.Core.Components;



// editing panel, draws grid lines around the scene view camera
public class EditPanel : TaldevexBehaviour
{
    public float width = 32;
    public float height = 32;

    protected void OnDrawGizmos()
    {
        Vector3 v = Camera.current.transform.position;

        float y = v.y - 800;
        while (y < v.y + 800)
        {
            // Flooring y to a multiple of height pins each line to a world position, so the grid
            // does not slide with the camera; with height 32, y = 50 draws at 32.
            Gizmos.DrawLine(new Vector3(-1000000f, Mathf.Floor(y/height)*height, 0.0f), new Vector3(1000000f, Mathf.Floor(y/height)*height, 0.0f));
            y += height;
        }

        float x = v.x - 1200;
        while (x < v.x + 1200)
        {
            Gizmos.DrawLine(new Vector3(Mathf.Floor(x / width) * width, -1000000f, 0.0f), new Vector3(Mathf.Floor(x / width) * width, 1000000f, 0.0f));
            x += width;
        }




    }
}
