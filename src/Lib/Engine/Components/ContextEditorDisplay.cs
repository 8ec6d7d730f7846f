/*
 * Holds a shared string builder and two name strings for a behaviour that is kept out of the Add
 * Component menu.
 */
using Lib.Core.Components;
using UnityEngine;

namespace Lib.Engine.Components
{
	[AddComponentMenu("")]
	public class ContextEditorDisplay : TaldevexBehaviour
	{
        private static System.Text.StringBuilder sLocalStringBuilder = null;
        private string mOriginalName;
        private string mLastNameSet;
	}
}
