/*
 * Binds a table to a ContextListTableDataView. Awake creates the view, gives it to the table and
 * runs one update. Every update points the view at FullContextPath and calls OnDataUpdated(false)
 * on the table.
 */
namespace Lib.Engine.Components.GUI.TaldevexTable
{
	using Core.Utils;
	using GameData;
	using UnityEngine;

	public class ContextListTableDataViewComponent : ContextBindComponent
	{
		[SerializeField]
		private DynamicTaldevexTableComponent m_TaldevexTable;

		[SerializeField]
		private string m_BindString = "[count]";

		private ContextListTableDataView mDataView;

		protected override void Awake()
		{
			mDataView = new ContextListTableDataView();
			m_TaldevexTable.Data = mDataView;

			UpdateValue(null);

			base.Awake();
		}

		public override string GetBindString()
		{
			// The base binding uses this string, which defaults to "[count]".
			return m_BindString;
		}

		protected override void UpdateValue(Context context)
		{
			mDataView.SetPath(FullContextPath);
			
			m_TaldevexTable.OnDataUpdated(false);
		}
	}
}
