using System.Collections.Generic;

namespace Lib.Engine.Event
{
	/// <summary>
	/// Holds the control schemes and which one is in use. The InputManager matches its input
	/// buffer against the key maps of the current scheme to raise actions.
	/// </summary>
	public static class InputMap
	{
		/// <summary>
		/// A key map entry standing for any of the keys Alpha0 to Alpha9.
		/// </summary>
		public const int Numbers = 999;

		/// <summary>
		/// Added to a key code for its one-off form, which is in the buffer only for the press that
		/// put it there. It lies above every key code and above Numbers.
		/// </summary>
		private const int ONE_OFF_OFFSET = 1000;

		private static readonly List<ControlScheme> sSchemes = new List<ControlScheme>();
		private static int sCurrentIndex = -1;

		public static event System.Action<ControlScheme> OnSchemeChanged;

		public static ControlScheme[] ControlSchemes
		{
			get { return sSchemes.ToArray(); }
		}

		/// <summary>
		/// The position of the current scheme in ControlSchemes, or -1 before one is set.
		/// </summary>
		public static int CurrentSchemeIndex
		{
			get { return sCurrentIndex; }
		}

		public static int OneOff(int key)
		{
			return key + ONE_OFF_OFFSET;
		}

		/// <summary>
		/// Replaces the schemes and makes the one with currentId current.
		/// </summary>
		public static void SetSchemes(IEnumerable<ControlScheme> schemes, int currentId)
		{
			sSchemes.Clear();
			sSchemes.AddRange(schemes);
			sCurrentIndex = -1;
			SetSchemeFromId(currentId);
		}

		/// <summary>
		/// The current scheme; an empty scheme with id -1 while none is set.
		/// </summary>
		public static ControlScheme GetCurrentScheme()
		{
			if (sCurrentIndex < 0 || sCurrentIndex >= sSchemes.Count)
			{
				ControlScheme empty = new ControlScheme();
				empty.schemeId = -1;
				empty.keyMaps = new List<KeyMap>();
				return empty;
			}
			return sSchemes[sCurrentIndex];
		}

		/// <summary>
		/// Makes the scheme with this id current and tells the listeners; an unknown id changes
		/// nothing.
		/// </summary>
		public static void SetSchemeFromId(int id)
		{
			int index = sSchemes.FindIndex(s => s.schemeId == id);
			if (index < 0 || index == sCurrentIndex)
			{
				return;
			}
			sCurrentIndex = index;
			if (OnSchemeChanged != null)
			{
				OnSchemeChanged(sSchemes[index]);
			}
		}
	}
}
