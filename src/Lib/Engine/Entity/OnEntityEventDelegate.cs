namespace Lib.Engine.Entity {
	/// <summary>
	/// On entity event delegate for signalling the chosen slot.
	/// </summary>
	public delegate void OnEntityEventDelegate( string msg, object data );
}
