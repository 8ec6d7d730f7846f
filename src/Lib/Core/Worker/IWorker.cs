using System;

namespace Lib.Core.Worker
{
	/// <summary>
	/// Work result.
	/// </summary>
	public enum WorkResult
	{
		/// <summary>
		/// Running is 0, so a default WorkResult reads as still running. DoWork is called again
		/// until it returns Completed or Failed.
		/// </summary>
		Running,
		/// <summary>
		/// Another name for Running.
		/// </summary>
		InProgress = Running,
		Completed,
		Failed
	}

	/// <summary>
	/// Interface for Worker objects
	/// </summary>
	public interface IWorker
	{
		System.Text.StringBuilder WorkerInfo(System.Text.StringBuilder builder);
		System.Text.StringBuilder HierarchyInfo(System.Text.StringBuilder builder, char tabSeparator='\t', int tabIndent=0);
	   
		/// <summary>
		/// Process one unit of work.
		/// </summary>
		/// <returns>.Completed if the full task is complete</returns>
		WorkResult DoWork();
		void ForAllWorkers( Action<IWorker> callback );
	}
}
