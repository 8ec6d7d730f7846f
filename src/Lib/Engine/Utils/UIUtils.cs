/*
 * Enables or disables Unity objects according to their type, checking UIButton,
 * IContextConditionEnableable, GameObject, Behaviour and Collider in that order, so the first
 * matching type decides how the object is toggled. GameObjects use SetActive, null entries are
 * skipped, and unsupported types are logged as errors. The array version applies this to every
 * element.
 */
using System;
using Lib.Core.Logging;
using Lib.Engine.Components;
using Lib.Engine.Components.Interfaces;
using UnityEngine;
using Logger = Lib.Core.Logging.Logger;

namespace Lib.Engine.Utils
{
	public static class UIUtils
	{
		private static Logger log = Log.GetLoggerForClass(typeof(UIUtils));

		public static void EnableUnityEngineObject(UnityEngine.Object obj, bool enabled)
		{
			if (obj == null){
				return;
			}

			if (obj is UIButton){
				((UIButton) obj).isEnabled = enabled;
			} else if (obj is IContextConditionEnableable){
				((IContextConditionEnableable) obj).OnContextConditionEnabled(enabled);
			} else if (obj is GameObject){
				GameObject newObj = obj as GameObject;
				if (newObj != null) {
					newObj.SetActive( enabled );
				}
			} else if (obj is Behaviour){
				((Behaviour) obj).enabled = enabled;
			} else if (obj is Collider){
				((Collider) obj).enabled = enabled;
			} else{
				log.Error("Unknown target type: ", obj.GetType().FullName);
			}
		}

		public static void SetUnityObjectArrayActive(UnityEngine.Object[] objs, bool enabled)
		{
			if (objs == null || objs.Length == 0) { return; }
			
			int numUnits = objs.Length;
			for (int i = 0; i < numUnits; ++i){

				EnableUnityEngineObject(objs[i], enabled);
			}
		}
	}
}
