/*
 * Maps hyperlink command names to query factories and builds a query for a given command. Init
 * must run before GetInfoQuery, because it creates the map and registers the only built-in entry,
 * "RequestPlayerInfo". If no factory is found, or the factory returns null, the failure is sent to
 * the remote error log and the method returns null.
 */
using Lib.Core;
using Lib.Core.Logging;
using Game.UIControllers.ChatDialog.Components.HyperlinkInfoQuery.Detail;
using Lib.Engine.GameData;
using Game.Params.UI;
using System.Collections.Generic;

namespace Game.UIControllers.ChatDialog.Components.HyperlinkInfoQuery
{
	public sealed class HyperlinkInfoQueryManager : SyviTia
	{
		private static Logger log = Log.GetLoggerForClass(typeof(HyperlinkInfoQueryManager));
		private Dictionary<string, Creator> mQueryTypes;

		public HyperlinkInfoQueryManager()
		{}


		public void Init()
		{
			mQueryTypes = new Dictionary<string, Creator>();
			Register<HyperlinkRequestPlayerInfoQuery>("RequestPlayerInfo");
		}

		public IHyperlinkInfoQuery GetInfoQuery(Context context, ChatHyperlinkContextDataParams.QueryCommandData command)
		{
			Creator creator;

			if (mQueryTypes.TryGetValue(command.Command, out creator))
			{
				IHyperlinkInfoQuery ret = creator.New(context, command);

				if (ret == null)
				{
					log.Remote("ERROR.HyperlinkInfoQueryManager.GetInfoQuery",
						"Invalid data for command: ", command, ", Args: ", MiniJSON.Json.Serialize(command.Args));
				}

				return ret;
			}

			log.Remote("ERROR.HyperlinkInfoQueryManager.GetInfoQuery", 
				"Unable to find query for command: ", command.Command);
			return null;
		}

		private void Register<T>(string name) where T : IHyperlinkInfoQuery, new()
		{
			// Registering a name that already exists replaces its factory instead of adding a
			// second one.
			mQueryTypes[name] = new Creator<T>();
		}
	}
}
