// Stands in for the Unity engine: UnityEngine.Transform, position, rotation and scale in a real
// parent/child hierarchy; world values are computed through the parent chain.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Transform : Component, IEnumerable
	{
		private readonly List<Transform> mChildren = new List<Transform>();
		private Transform mParent;
		private Vector3 mLocalPosition = Vector3.zero;
		private Quaternion mLocalRotation = Quaternion.identity;
		private Vector3 mLocalScale = Vector3.one;

		internal Transform(GameObject owner)
		{
			Attach(owner);
		}

		// Hierarchy

		public Transform parent
		{
			get { return mParent; }
			set { SetParent(value, true); }
		}

		public void SetParent(Transform p) { SetParent(p, true); }

		public void SetParent(Transform p, bool worldPositionStays)
		{
			if (p == mParent) return;
			for (Transform t = p; t != null; t = t.mParent)
			{
				if (t == this)
				{
					Debug.LogError("Can't make a transform a child of itself or of its children.");
					return;
				}
			}
			Vector3 worldPos = position;
			Quaternion worldRot = rotation;
			Vector3 worldScale = lossyScale;
			bool wasActive = gameObject.activeInHierarchy;

			if (mParent != null) mParent.mChildren.Remove(this);
			mParent = p;
			if (p != null) p.mChildren.Add(this);

			if (worldPositionStays)
			{
				position = worldPos;
				rotation = worldRot;
				Vector3 parentScale = p != null ? p.lossyScale : Vector3.one;
				mLocalScale = new Vector3(Div(worldScale.x, parentScale.x), Div(worldScale.y, parentScale.y), Div(worldScale.z, parentScale.z));
			}

			bool nowActive = gameObject.activeInHierarchy;
			if (wasActive != nowActive) gameObject.HierarchyActivationChanged(nowActive);
		}

		internal void RemoveChild(Transform child)
		{
			mChildren.Remove(child);
			child.mParent = null;
		}

		private static float Div(float a, float b) { return b == 0f ? a : a / b; }

		public int childCount { get { return mChildren.Count; } }

		/// <summary>A copy of the children list, for walks that may change the hierarchy.</summary>
		internal Transform[] Children() { return mChildren.ToArray(); }

		/// <summary>
		/// An index out of range throws the List's ArgumentOutOfRangeException here, where Unity
		/// throws its own UnityException saying the child is out of bounds.
		/// </summary>
		public Transform GetChild(int index) { return mChildren[index]; }

		public Transform root
		{
			get
			{
				Transform t = this;
				while (t.mParent != null) t = t.mParent;
				return t;
			}
		}

		/// <summary>Finds a child (active or not) by name, or by a path such as "a/b"; ".." is the parent.</summary>
		public Transform Find(string name)
		{
			Transform current = this;
			foreach (string part in name.Split('/'))
			{
				if (part.Length == 0) continue;
				if (part == "..")
				{
					current = current.mParent;
				}
				else
				{
					Transform next = null;
					foreach (Transform child in current.mChildren)
					{
						if (child.name == part) { next = child; break; }
					}
					current = next;
				}
				if (current == null) return null;
			}
			return current;
		}

		/// <summary>Old name of Find.</summary>
		public Transform FindChild(string name) { return Find(name); }

		public IEnumerator GetEnumerator()
		{
			for (int i = 0; i < mChildren.Count; i++)
			{
				yield return mChildren[i];
			}
		}

		// Local values

		public Vector3 localPosition { get { return mLocalPosition; } set { mLocalPosition = value; } }
		public Quaternion localRotation { get { return mLocalRotation; } set { mLocalRotation = value; } }
		public Vector3 localScale { get { return mLocalScale; } set { mLocalScale = value; } }

		public Vector3 localEulerAngles
		{
			get { return mLocalRotation.eulerAngles; }
			set { mLocalRotation = Quaternion.Euler(value); }
		}

		// World values

		public Vector3 position
		{
			get { return mParent == null ? mLocalPosition : mParent.TransformPoint(mLocalPosition); }
			set { mLocalPosition = mParent == null ? value : mParent.InverseTransformPoint(value); }
		}

		public Quaternion rotation
		{
			get { return mParent == null ? mLocalRotation : mParent.rotation * mLocalRotation; }
			set { mLocalRotation = mParent == null ? value : Quaternion.Inverse(mParent.rotation) * value; }
		}

		public Vector3 lossyScale
		{
			// Each axis is the parent's lossyScale times the local scale, axis by axis, with
			// rotation ignored. Unity takes rotation into account, so its lossyScale differs from
			// this one when a child is rotated under a parent with non-uniform scale. SetParent
			// derives the kept local scale from this value.
			get { return mParent == null ? mLocalScale : Vector3.Scale(mParent.lossyScale, mLocalScale); }
		}

		public Vector3 forward { get { return rotation * Vector3.forward; } }
		public Vector3 up { get { return rotation * Vector3.up; } }

		public Matrix4x4 localToWorldMatrix
		{
			get
			{
				Matrix4x4 local = Matrix4x4.TRS(mLocalPosition, mLocalRotation, mLocalScale);
				return mParent == null ? local : mParent.localToWorldMatrix * local;
			}
		}

		public Matrix4x4 worldToLocalMatrix
		{
			get
			{
				Vector3 s = mLocalScale;
				Matrix4x4 inverse = Matrix4x4.Scale(new Vector3(Div(1f, s.x), Div(1f, s.y), Div(1f, s.z)))
					* Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(mLocalRotation), Vector3.one)
					* Matrix4x4.TRS(-mLocalPosition, Quaternion.identity, Vector3.one);
				return mParent == null ? inverse : inverse * mParent.worldToLocalMatrix;
			}
		}

		public Vector3 TransformPoint(Vector3 point)
		{
			Vector3 v = mLocalRotation * Vector3.Scale(point, mLocalScale) + mLocalPosition;
			return mParent == null ? v : mParent.TransformPoint(v);
		}

		public Vector3 TransformPoint(float x, float y, float z) { return TransformPoint(new Vector3(x, y, z)); }

		public Vector3 InverseTransformPoint(Vector3 point)
		{
			Vector3 v = mParent == null ? point : mParent.InverseTransformPoint(point);
			v = Quaternion.Inverse(mLocalRotation) * (v - mLocalPosition);
			return new Vector3(Div(v.x, mLocalScale.x), Div(v.y, mLocalScale.y), Div(v.z, mLocalScale.z));
		}

		/// <summary>Rotates a direction from local to world space (scale is not applied).</summary>
		public Vector3 TransformDirection(Vector3 direction) { return rotation * direction; }

		// Moving

		/// <summary>Rotates by angle degrees around an axis given in local space.</summary>
		public void Rotate(Vector3 axis, float angle)
		{
			mLocalRotation = mLocalRotation * Quaternion.AngleAxis(angle, axis);
		}

		public void LookAt(Vector3 worldPosition) { LookAt(worldPosition, Vector3.up); }

		public void LookAt(Vector3 worldPosition, Vector3 worldUp)
		{
			Vector3 dir = worldPosition - position;
			if (dir.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(dir, worldUp);
		}

		internal void CopyLocal(Transform from)
		{
			mLocalPosition = from.mLocalPosition;
			mLocalRotation = from.mLocalRotation;
			mLocalScale = from.mLocalScale;
		}

		internal void AttachCopy(Transform parentCopy)
		{
			mParent = parentCopy;
			parentCopy.mChildren.Add(this);
		}
	}
}
