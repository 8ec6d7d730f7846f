/*
 * Enumerates the two mute group categories, Music and Sound, as values.
 */
namespace Lib.Engine.Params
{
	public enum CategoryMuteGroup {
		Music,
		Sound,
	}
}
