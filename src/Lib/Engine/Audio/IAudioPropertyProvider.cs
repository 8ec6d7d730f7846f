using Lib.Engine.Audio;

namespace Lib.Engine.Audio
{
	/// <summary>
	/// An object that provides a plug-in audio property. Objects in the hierarchy will be checked to provide
	/// audio properties. Audio properties are extra key/value pairs that can be provided by an object that will
	/// be evaluated when an AudioMarker that yields an emitter has its OnAwake() event dispatched.
	/// </summary>
	public interface IAudioPropertyProvider
	{
		/// <summary>
		/// Checks to see if the provider has an audio property marker with the specific key and value. Returns false
		/// if either the key or the value isn't present.
		/// </summary>
		/// <param name="key">The key of the audio property.</param>
		/// <param name="value">The value of the audio property.</param>
		/// <returns></returns>
		bool HasAudioProperty(string key, string value);
	}

}
