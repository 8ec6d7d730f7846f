/*
 * Wraps a query type's parameterless constructor behind a non-generic base, so factories for
 * different query types can share one collection. New builds an instance, runs Init and returns
 * null when Init reports failure.
 */
using Lib.Core;
using Lib.Engine.GameData;
using Game.Params.UI;

namespace Game.UIControllers.ChatDialog.Components.HyperlinkInfoQuery.Detail
{
	public abstract class Creator : SyviTia
	{
		public abstract IHyperlinkInfoQuery New(Context context, ChatHyperlinkContextDataParams.QueryCommandData command);
	}

	public class Creator<T> : Creator where T : IHyperlinkInfoQuery, new()
	{
		public override IHyperlinkInfoQuery New(Context context, ChatHyperlinkContextDataParams.QueryCommandData command)
		{
			T instance = new T();

			if (instance.Init(context, command))
			{
				return instance;
			}

			return null;
		}
	}
}
