using System;
using Lib.Engine.Components.GUI;

namespace Lib.Engine.Components.GUI.TaldevexTable
{
	/// <summary>
	/// Taldevex table data view.
	/// </summary>
	public interface ITaldevexTableDataView
	{
		/// <summary>
		/// Sets the table.
		/// </summary>
		/// <value>The table.</value>
		DynamicTaldevexTableComponent Table { set; }

		/// <summary>
		/// Gets the count.
		/// </summary>
		/// <value>The count.</value>
		int Count { get; }

		/// <summary>
		/// Gets the object with the specified key.
		/// </summary>
		/// <param name="key">Key.</param>
		object this[int key] { get; }

		/// <summary>
		/// Adds the item.
		/// </summary>
		/// <param name="obj">Object.</param>
		void AddItem(object obj);

		/// <summary>
		/// Removes the item.
		/// </summary>
		/// <param name="obj">Object.</param>
		void RemoveItem(object obj);

		/// <summary>
		/// Gets the item.
		/// </summary>
		/// <returns>The item.</returns>
		/// <param name="index">Index.</param>
		object GetItem(int index);

		/// <summary>
		/// Overloads object.GetType() by parameter and returns a string rather than a System.Type.
		/// Likewise, GetItem with an int picks the index overload, while an int held in an object
		/// variable goes to GetItem(object).
		/// </summary>
		string GetType( int index );

		/// <summary>
		/// Gets the item.
		/// </summary>
		/// <returns>The item.</returns>
		/// <param name="obj">Object.</param>
		object GetItem( object obj );

		/// <summary>
		/// Contains the specified object.
		/// </summary>
		/// <param name="obj">Object.</param>
		bool Contains(object obj);

		/// <summary>
		/// Raises the visuals changed event.
		/// </summary>
		void OnVisualsChanged();

		/// <summary>
		/// Clear this instance.
		/// </summary>
		void Clear();
	}
}
