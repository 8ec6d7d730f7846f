/*
 * Declares a receiver that applies a keyframer result to a given target.
 */
namespace Lib.Engine.Graphics.Keyframer
{
	public interface IKeyframeTarget 
	{
		void ApplyKeyframerResult(GfxKeyframeTarget target, GfxKeyframer.Result result);
	}
}
