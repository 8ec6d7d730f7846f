/*
 * Reads a player id from a context path named by the command, asks the player info manager for
 * that player's data, and then serves fields of the response by name. Init starts the request. The
 * response callback stores the result, sets IsReady and raises OnReady. Only after that does
 * GetParam return real values.
 */
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Core.Process;
using Game.Entity;
using Game.Params.UI;
using System;
using System.Reflection;

namespace Game.UIControllers.ChatDialog.Components.HyperlinkInfoQuery
{
	public sealed class HyperlinkRequestPlayerInfoQuery : SyviTia, IHyperlinkInfoQuery
	{
		private static Logger log = Log.GetLoggerForClass(typeof(HyperlinkRequestPlayerInfoQuery));

		private bool mIsReady;

		private PlayerInfoQueryResponse mResult;

		public bool IsReady
		{
			get { return mIsReady; }
		}

		public bool Init(Context context, ChatHyperlinkContextDataParams.QueryCommandData command)
		{
			string playerIdPath = command.GetArgOrElse("playerIdPath", string.Empty);

			if (string.IsNullOrEmpty(playerIdPath))
			{
				log.Error("Missing valid playerIdPath parameter");
				return false;
			}

			string playerId;

			// Init returns true even when no id is found at the path. In that case no request is
			// sent, so IsReady stays false.
			if (context.TryGetValue(playerIdPath, out playerId) && !string.IsNullOrEmpty(playerId))
			{
				SendRequestForPlayerInfo(playerId);
			}
			else
			{
				log.Error("Unable to find player id at path: ", playerIdPath);
			}

			return true;
		}

		private void SendRequestForPlayerInfo(string playerId)
		{
			Singleton<RootView>.Inst.PlayerInfoManager.RequestInfo(playerId, Call<PlayerInfoQueryResponse>.Make(OnPlayerInfoResponse));
		}

		private void OnPlayerInfoResponse(PlayerInfoQueryResponse resp)
		{
			mResult = resp;
			mIsReady = true;

			if (OnReady != null)
			{
				OnReady();
			}
		}

		public string GetParam(string paramName)
		{
			if (!mIsReady)
			{
				log.Remote("ERROR.HyperlinkRequestPlayerInfoQuery.GetParam", "Requested for parameter '", paramName, "' before data is ready");
				return string.Empty;
			}

			// Reflection looks for a public field with exactly this name. Properties are not
			// found, and a match is returned as its ToString text.
			FieldInfo fieldInfo = mResult.GetType().GetField(paramName);

			if (fieldInfo != null)
			{
				object valueContainer = fieldInfo.GetValue(mResult);

				if (valueContainer == null)
				{
					log.Warn("Member '", paramName, "' is null");
					return string.Empty;
				}

				return valueContainer.ToString();
			}

			log.Remote("ERROR.HyperlinkRequestPlayerInfoQuery.GetParam", "Unable to find parameter: ", paramName);
			return string.Empty;
		}

		public event Action OnReady;
	}
}
