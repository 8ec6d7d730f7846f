/*
 * Parses launch arguments of the form +key or +key=value into a lookup, lowercasing keys and
 * mapping aliases so that userid is stored as mockid. Arguments without a leading + are ignored,
 * and a later duplicate key overwrites an earlier one. Queries lowercase and alias the name the
 * same way, and conversions that fail are logged and yield the default.
 */
using System;
using System.Collections.Generic;
using Lib.Core.Logging;
using Lib.Core.Utils;

namespace Lib.Engine.Utils
{
	public sealed class CommandLineArgs : Singleton<CommandLineArgs>
	{
		private static readonly Dictionary<string, string> COMMAND_ALIASES = new Dictionary<string, string> {
			{"userid", "mockid"}
		};

		private static Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof (CommandLineArgs));

		private Dictionary<string, string> mCommandLineArgs = new Dictionary<string, string>();

		public void Init(string[] args)
		{
			mCommandLineArgs.Clear();
			foreach(string arg in args){
				if (arg.StartsWith("+")){
					// A value containing '=' splits into more than two parts and the argument is
					// dropped; for example +Level=3 stores level with "3", while +a=b=c stores
					// nothing.
					string[] kv = arg.Substring(1).Split ('=');
					if (kv.Length == 1){
						// Flag with no value
						mCommandLineArgs[GetAlias(kv[0].ToLower())] = string.Empty;
					} else if (kv.Length == 2){
						// Command with a value
						mCommandLineArgs[GetAlias(kv[0].ToLower())] = kv[1];
					}
				}
			}
		}

		private string GetAlias(string command)
		{
			return COMMAND_ALIASES.GetValueOrElse(command, command);
		}

		public bool HasOption(string opt)
		{
			opt = GetAlias(opt.ToLower());
			return mCommandLineArgs.ContainsKey(opt);
		}

		public T GetOption<T>(string opt, T defaultResult) where T : IConvertible
		{
			opt = GetAlias(opt.ToLower());

			try{
				string val = string.Empty;
				if (mCommandLineArgs.TryGetValue(opt, out val)){
					// A bare flag stores an empty string, so converting it to a number or bool
					// throws and the default is returned; HasOption is the check that suits flags.
					return (T)Convert.ChangeType(val, typeof(T));
				}
			} catch (Exception e){
				log.Error("Failed to convert command line opt ", opt, " to type ", typeof (T).Name, ". Exception: ", e);
			}

			return defaultResult;
		}

		public bool TryGetOption<T>(string opt, out T finalResult) where T : IConvertible
		{
			opt = GetAlias(opt.ToLower());

			try {
				string val = string.Empty;
				if (mCommandLineArgs.TryGetValue(opt, out val)) {
					finalResult = (T)Convert.ChangeType(val, typeof(T));
					return true;
				}
			} catch (Exception e) {
				log.Error("Failed to convert command line opt ", opt, " to type ", typeof (T).Name, ". Exception: ", e);
			}
			finalResult = default(T);
			return false;
		}
	}
}
