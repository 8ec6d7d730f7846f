using Lib.Core.Components;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using UnityEngine;

namespace Lib.Engine.Components
{
	/// <summary>
	/// Loads a prefab and puts an instance of it under this widget, sized to the widget and drawn
	/// above it. Subclasses set the instance up in OnPrefabInstantiated.
	/// </summary>
	[RequireComponent(typeof(UIWidget))]
	public class WidgetPrefabLoader : TaldevexBehaviour
	{
		private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(WidgetPrefabLoader));

		[SerializeField] private string m_PrefabPath = string.Empty;

		protected virtual void Start()
		{
			if (string.IsNullOrEmpty(m_PrefabPath))
			{
				log.Error("No prefab set on ", name);
				return;
			}
			DataManager.Inst.Load(m_PrefabPath, Call<object>.Make(OnPrefabLoaded));
		}

		private void OnPrefabLoaded(object obj)
		{
			if (IsDisposed)
			{
				return;
			}
			GameObject prefab = obj as GameObject;
			if (prefab == null)
			{
				log.Error("Unable to load prefab ", m_PrefabPath, " for ", name);
				return;
			}
			OnPrefabInstantiated(NGUITools.AddChild(gameObject, prefab));
		}

		protected virtual void OnPrefabInstantiated(GameObject newObj)
		{
			UIWidget widget = GetComponent<UIWidget>();
			UIWidget child = newObj.GetComponent<UIWidget>();
			if (widget != null && child != null)
			{
				child.width = widget.width;
				child.height = widget.height;
				child.depth = widget.depth + 1;
			}
		}
	}
}
