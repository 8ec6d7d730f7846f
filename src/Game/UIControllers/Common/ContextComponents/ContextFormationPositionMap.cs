/*
 * Sets up a FormationPositionMap from three context values: the type name, the current piece count
 * and the total piece count. When the current count reaches the total the map is shown as
 * "equipped", otherwise as "blueprint". The three context paths make up the bind string, and
 * SetPath lets another component point them elsewhere.
 */
using Game.UIControllers.FleetFormation.Components;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.Common.ContextComponents
{
	public class ContextFormationPositionMap : ContextBindComponent
	{
    public void SetFormationMap(FormationPositionMap map)
    {
      m_FormationMap = map;
    }

    public override string GetBindString()
		{
			// Built on first request from the three context paths and reused on later calls; it is
			// only rebuilt while the field is null.
			if (this.mGeneratedBindString == null)
			{
				this.mGeneratedBindString = StringUtil.EmptyStringBuilder.AppendSquareBrackets(this.m_TypeNameContextPath).AppendSquareBrackets(this.m_CurPiecesContextPath).AppendSquareBrackets(this.m_TotalPiecesContextPath).ToString();
			}
			return this.mGeneratedBindString;
		}

		public void SetPath(string imagePath, string curPieces, string totalPieces)
		{
			this.m_TypeNameContextPath = imagePath;
			this.m_CurPiecesContextPath = curPieces;
			this.m_TotalPiecesContextPath = totalPieces;
			this.mGeneratedBindString = string.Empty;
			this.RefreshContext();
		}

		protected override void UpdateValue(Context context)
		{
			// Unity's overloaded comparison also treats a destroyed map as null, so this branch
			// covers both cases and leaves the map untouched.
			if (this.m_FormationMap == null)
			{
				ContextFormationPositionMap.log.Error("Formation map is either null or has been destroyed", new object[0]);
			}
			else
			{
				string typeName = context.GetValueOrElse(this.m_TypeNameContextPath, string.Empty);
				int curPieces = context.GetValueOrElse(this.m_CurPiecesContextPath, 0);
				int totalPieces = context.GetValueOrElse(this.m_TotalPiecesContextPath, 0);
				// Missing counts both default to 0, so 0 >= 0 shows "equipped"; with 3 of 5 pieces
				// the map shows "blueprint".
				if (curPieces >= totalPieces)
				{
					this.m_FormationMap.Init(typeName, "equipped", false);
				}
				else
				{
					this.m_FormationMap.Init(typeName, "blueprint", false);
				}
			}
		}

		private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(ContextFormationPositionMap));

		[SerializeField]
		private FormationPositionMap m_FormationMap;

		[SerializeField]
		private string m_TypeNameContextPath = "type";

		[SerializeField]
		private string m_CurPiecesContextPath = "instance.curPieces";

		[SerializeField]
		private string m_TotalPiecesContextPath = "pieces";

		private string mGeneratedBindString;
	}
}
