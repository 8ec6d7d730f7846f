/*
 * A setting read without its type argument: a boxed value with GetValueType, SetValueFromString
 * returning a bool, and display visibility, value text and the name of a hide flag.
 */
using System;
using Game.Comms;
using Game.Data;
using Game.Data.GameState;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Engine.GameData;

namespace Lib.Engine.ClientSettings {
	/// <summary>
	/// Allows for type-erasure on specializations of ClientSettings<T>.
	/// </summary>
	public interface IClientSettingValue
	{
		object GetBoxedObject();
		bool SetValueFromString(string value);
		bool VisibleInSettings { get; }
		string SettingsDisplayValue { get; }
		string HideBehindFlag { get; }
		Type GetValueType();
	}
}
