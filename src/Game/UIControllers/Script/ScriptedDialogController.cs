/*
 * Empty DialogController subclass that scripted dialogs derive from.
 */
using UnityEngine;
using Lib.Engine.UIManagement;

namespace Game.UIControllers.Script {
	public class ScriptedDialogController : DialogController {

	}
}
