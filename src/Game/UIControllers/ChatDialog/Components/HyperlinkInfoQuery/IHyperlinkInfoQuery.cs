/*
 * Init from a context and a query command returns a bool; OnReady and IsReady report readiness;
 * GetParam reads values by name.
 */
using System;
using Lib.Engine.GameData;
using Game.Params.UI;

namespace Game.UIControllers.ChatDialog.Components.HyperlinkInfoQuery
{
	public interface IHyperlinkInfoQuery
	{
		event Action OnReady;
		bool IsReady { get; }
		bool Init(Context c, ChatHyperlinkContextDataParams.QueryCommandData command);
		string GetParam(string paramName);
	}
}
