/*
 * Redirects the context path that child components bind to. The full path is Path alone when it
 * starts with '/', otherwise the parent's full path and Path joined with a dot. Setting Path
 * forces a full rebind, and RefreshContext only raises OnContextChanged.
 */
using System;
using Lib.Core.Logging;
using UnityEngine;
using Log = Lib.Core.Logging.Log;
using Logger = Lib.Core.Logging.Logger;

namespace Lib.Engine.Components
{
	[AddComponentMenu("Context/Context Path Redirect")]
	public class ContextPathComponent : ContextComponent
	{
		private static Logger log = Log.GetLoggerForClass(typeof(ContextPathComponent));

		public string Path
		{
			get { return m_Path; }
			set
			{
				m_Path = value;
				// Null is stored as empty so GenerateFullContextPath can read Path.Length safely.
				if (m_Path == null)
				{
					log.Warn("Context path being set to null, please use String.Empty instead");
					m_Path = String.Empty;
				}
				ForceFullRebind();
			}
		}

		[SerializeField] private string m_Path = String.Empty;

		public event Action OnContextChanged;

		protected override string GenerateFullContextPath()
		{
			// Examples: "/a.b" gives "/a.b"; parent "x" with "y" gives "x.y"; an empty Path gives
			// the parent's path; an empty parent gives Path.
			if (Path.Length > 0 && Path[0] == '/')
			{
				return Path;
			}

			string fullParentPath = base.GenerateFullContextPath();
			
			if (String.IsNullOrEmpty(Path))
			{
				return fullParentPath;
			}

			if (String.IsNullOrEmpty(fullParentPath))
			{
				return Path;
			}

			return fullParentPath + "." + Path;
		}

		[ContextMenu("Refresh Context")]
		public override void RefreshContext()
		{
			if (OnContextChanged != null)
			{
				OnContextChanged();
			}
		}
	}
}
