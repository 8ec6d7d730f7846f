/*
 * Page-flip callback types: OnFlipPage receives the direction and returns one of three responses,
 * return to normal, return at once or play the flip animation; OnFlipComplete takes no arguments.
 */
using Lib.Core.Process;
using Lib.Engine.Components.GUI;
using Game.Data;
using Lib.Core.Logging;

namespace Game.UIControllers.Common
{
	/// <summary>
	/// Scroll flip page delegate.
	/// </summary>
	public delegate void ScrollFlipPageDelegate(bool forward);

	/// <summary>
	/// Return response.
	/// </summary>
	public enum ScrollViewFlipPageResponse
	{
		ReturnToNormal,
		ReturnToNormalImmediate,
		DoFlipAnimation
	}


	public interface IScrollViewPageFlipController
	{
		ScrollViewFlipPageResponse OnFlipPage(bool forward);
		void OnFlipComplete();
	}
}
