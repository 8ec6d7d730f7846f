/*
 * Builds a context path by processing m_BindString against the bound context and writes it into
 * the Path of every non-null target ContextPathComponent, which rebinds each target.
 */
using Lib.Core.Logging;
using Lib.Engine.GameData;
using UnityEngine;
using Log = Lib.Core.Logging.Log;
using Logger = Lib.Core.Logging.Logger;

namespace Lib.Engine.Components
{
	public class ContextPathFromContextComponent : ContextBindComponent
	{
		private static Logger log = Log.GetLoggerForClass(typeof(ContextPathFromContextComponent));

		[SerializeField] private string m_BindString;

		[SerializeField] private ContextPathComponent[] m_TargetPaths;

		public override string GetBindString()
		{
			return m_BindString;
		}

		/// <summary>
		/// Guards against re-entry: setting a target's Path rebinds it, and if that target sits
		/// inside this component's own binding, UpdateValue is called again. The nested call is
		/// logged and dropped, and the finally block clears the flag even if Process or a rebind
		/// throws.
		/// </summary>
		private bool mCurrentlyUpdating = false;
		protected override void UpdateValue(Context context)
		{
			if (mCurrentlyUpdating)
			{
				log.Remote("CRITICAL.ContextPathFromContextComponent.UpdateValue", "Target path must not be in this items bind");
				return;
			}
			
			mCurrentlyUpdating = true;
			
			try
			{
				string path = context.Process(m_BindString);
				foreach (ContextPathComponent item in m_TargetPaths)
				{
					if (item != null)
					{
						item.Path = path;
					}   
				}
			}
			
			finally
			{
				mCurrentlyUpdating = false;
			}
		}
	}
}
