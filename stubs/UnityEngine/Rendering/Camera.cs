// Stands in for the Unity engine: UnityEngine.Camera. Nothing is rendered; the camera keeps its
// settings and does the real projection maths between world, screen and viewport space.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public enum CameraClearFlags
	{
		Skybox = 1,
		Depth = 3
	}

	public enum TransparencySortMode
	{
		Orthographic = 2
	}

	public sealed class Camera : Behaviour
	{
		private static readonly List<Camera> sCameras = new List<Camera>();

		private float mAspect = -1f;
		private Matrix4x4? mProjection;

		public Camera()
		{
			lock (sCameras) sCameras.Add(this);
		}

		public float fieldOfView { get; set; } = 60f;
		public float nearClipPlane { get; set; } = 0.3f;
		public float farClipPlane { get; set; } = 1000f;
		public bool orthographic { get; set; }
		public float orthographicSize { get; set; } = 5f;
		public float depth { get; set; }
		public int cullingMask { get; set; } = -1;
		public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
		public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
		public RenderTexture targetTexture { get; set; }
		public TransparencySortMode transparencySortMode { get; set; }

		/// <summary>The enabled camera tagged "MainCamera" on an active object, or null.</summary>
		public static Camera main
		{
			get
			{
				lock (sCameras)
				{
					sCameras.RemoveAll(c => c.IsDestroyed);
					foreach (Camera c in sCameras)
					{
						if (c.isActiveAndEnabled && c.gameObject.tag == "MainCamera") return c;
					}
				}
				return null;
			}
		}

		/// <summary>The camera being rendered; nothing ever renders here.</summary>
		public static Camera current { get { return null; } }

		private int pixelWidth { get { return targetTexture != null ? targetTexture.width : Screen.width; } }
		private int pixelHeight { get { return targetTexture != null ? targetTexture.height : Screen.height; } }

		public float aspect
		{
			get { return mAspect > 0f ? mAspect : pixelHeight == 0 ? 1f : pixelWidth / (float)pixelHeight; }
			set { mAspect = value; }
		}

		public Matrix4x4 projectionMatrix
		{
			get { return mProjection ?? (orthographic ? Orthographic() : Perspective()); }
			set { mProjection = value; }
		}

		private Matrix4x4 Perspective()
		{
			float f = 1f / (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
			Matrix4x4 m = new Matrix4x4();
			m.m00 = f / aspect;
			m.m11 = f;
			m.m22 = -(farClipPlane + nearClipPlane) / (farClipPlane - nearClipPlane);
			m.m23 = -2f * farClipPlane * nearClipPlane / (farClipPlane - nearClipPlane);
			m.m32 = -1f;
			return m;
		}

		private Matrix4x4 Orthographic()
		{
			Matrix4x4 m = Matrix4x4.identity;
			m.m00 = 1f / (orthographicSize * aspect);
			m.m11 = 1f / orthographicSize;
			m.m22 = -2f / (farClipPlane - nearClipPlane);
			m.m23 = -(farClipPlane + nearClipPlane) / (farClipPlane - nearClipPlane);
			return m;
		}

		/// <summary>Goes back to the projection computed from the camera's settings.</summary>
		public void ResetProjectionMatrix() { mProjection = null; }

		/// <summary>The world-to-camera matrix always follows the transform here, so there is nothing to reset.</summary>
		public void ResetWorldToCameraMatrix()
		{
		}

		/// <summary>World to camera space, OpenGL style (the camera looks down -z).</summary>
		public Matrix4x4 worldToCameraMatrix
		{
			get
			{
				Quaternion inverse = Quaternion.Inverse(transform.rotation);
				return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(inverse * -transform.position, inverse, Vector3.one);
			}
		}

		// Projection between spaces (z is the distance in front of the camera)

		public Vector3 WorldToViewportPoint(Vector3 position)
		{
			Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
			float halfHeight = orthographic ? orthographicSize : local.z * (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
			if (halfHeight == 0f) halfHeight = float.Epsilon;
			return new Vector3(local.x / (halfHeight * aspect) * 0.5f + 0.5f, local.y / halfHeight * 0.5f + 0.5f, local.z);
		}

		public Vector3 ViewportToWorldPoint(Vector3 position)
		{
			float halfHeight = orthographic ? orthographicSize : position.z * (float)Math.Tan(fieldOfView * Mathf.Deg2Rad * 0.5f);
			Vector3 local = new Vector3((position.x * 2f - 1f) * halfHeight * aspect, (position.y * 2f - 1f) * halfHeight, position.z);
			return transform.position + transform.rotation * local;
		}

		public Vector3 WorldToScreenPoint(Vector3 position) { return ViewportToScreenPoint(WorldToViewportPoint(position)); }

		public Vector3 ScreenToWorldPoint(Vector3 position) { return ViewportToWorldPoint(ScreenToViewportPoint(position)); }

		private Vector3 ViewportToScreenPoint(Vector3 position) { return new Vector3(position.x * pixelWidth, position.y * pixelHeight, position.z); }

		private Vector3 ScreenToViewportPoint(Vector3 position)
		{
			return new Vector3(position.x / Math.Max(1, pixelWidth), position.y / Math.Max(1, pixelHeight), position.z);
		}

		/// <summary>A ray from the near plane through the viewport point.</summary>
		public Ray ViewportPointToRay(Vector3 position)
		{
			Vector3 origin = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
			Vector3 direction = orthographic ? transform.forward : origin - transform.position;
			return new Ray(origin, direction);
		}

		public Ray ScreenPointToRay(Vector3 position) { return ViewportPointToRay(ScreenToViewportPoint(position)); }
	}
}
