namespace Lib.Core.Process
{
	/// <summary>
	/// DelayedDisposal callback interface.  Intended for use from DataRegistry, though could be used 
	/// by client code
	/// </summary>
	public interface IReceivesDelayedDisposeEnqueue
	{
		/// <summary>
		/// Callback for delayed delete.
		/// </summary>
		void OnDelayedDisposeEnqueue();
	}
}
