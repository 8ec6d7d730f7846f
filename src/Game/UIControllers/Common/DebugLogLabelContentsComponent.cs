/*
 * Writes the hierarchy path and text of each configured label, framed by separator lines, to the
 * Unity console and/or this class's trace logger. Logging runs when LogContents is called from
 * code or on a click. While m_DisableInFinal is set, both entry points return without logging
 * anything.
 */
using UnityEngine;

using Lib.Core.Components;
using Lib.Core.Logging;
using Lib.Core.Utils;

namespace Game.UIControllers.Common
{
	public sealed class DebugLogLabelContentsComponent : TaldevexBehaviour
	{
		#region Serialized Fields
		[SerializeField]
		private UILabel[] m_Labels;
		[SerializeField]
		private bool m_UnityEngineLog = true;
		[SerializeField]
		private bool m_TaldevexLogger = true;
		[SerializeField]
		private bool m_DisableInFinal = true;
		#endregion
	
		public void LogContents()
		{
			if(m_DisableInFinal) return;
			
			foreach(var label in m_Labels)
			{
				LogLine("=====================");
				// Null array entries are still reported, as the word Null, rather than skipped.
				if(label == null)
				{
					LogLine("Null");
				}
				else
				{
					LogLine(StringUtil.EmptyStringBuilder.Append("Game Object: ").AppendHierarchy(label.gameObject).ToString());
					LogLine("Contents: ");
					LogLine(label.text);
				}
				LogLine("=====================");
			}
		}
		
		public void OnClick()
		{
			if(m_DisableInFinal) return;
			
			LogContents();
		}
		
		private void LogLine(string msg)
		{
			if(m_UnityEngineLog)
			{
				Debug.Log(msg);
			}
			
			if(m_TaldevexLogger)
			{
				log.Trace(msg);
			}
		}
		
		private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(DebugLogLabelContentsComponent));
	}
}
