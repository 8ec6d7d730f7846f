/*
 * Declares typed dialog initialisation from DialogInitProperties data, plus a delegate type that
 * takes a tag string.
 */
using UnityEngine;

namespace Lib.Engine.UIManagement
{
	public interface IPropertyInitialisableDialog <T> where T : DialogInitProperties
	{

		void InitDialog(T data);

	}

	public delegate void UIManagerOnDialogTagLoadedDelegate(string tag);
}
