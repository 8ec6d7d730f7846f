using UnityEngine;

namespace Game.UIControllers.NUX
{
	/// <summary>
	/// Shows how the check of an entered code stands: nothing, in progress, valid or invalid; one
	/// marker at a time.
	/// </summary>
	public class SocialCodeFeedback : MonoBehaviour
	{
		[SerializeField]
		private GameObject m_Processing;

		[SerializeField]
		private GameObject m_Valid;

		[SerializeField]
		private GameObject m_Invalid;

		public void SetNone()
		{
			Show(null);
		}

		public void SetProcessing()
		{
			Show(m_Processing);
		}

		public void SetValid()
		{
			Show(m_Valid);
		}

		public void SetInvalid()
		{
			Show(m_Invalid);
		}

		private void Show(GameObject marker)
		{
			SetActive(m_Processing, marker == m_Processing && marker != null);
			SetActive(m_Valid, marker == m_Valid && marker != null);
			SetActive(m_Invalid, marker == m_Invalid && marker != null);
		}

		private static void SetActive(GameObject marker, bool active)
		{
			if (marker != null)
			{
				marker.SetActive(active);
			}
		}
	}
}
