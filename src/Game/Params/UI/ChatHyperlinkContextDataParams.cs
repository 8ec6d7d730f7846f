/*
 * Holds chat message definitions grouped by situation, with walkers that hand each nested message
 * array to a callback. LoadConditionFunctions resolves condition strings into predicates through
 * ExpressionManager, then gathers every message into AllMessages keyed by Id. The containers are
 * mostly structs, so resolved values are written back into arrays rather than into local copies.
 */
using System;
using System.Collections.Generic;

using UnityEngine;

using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Core.Math;
using Lib.Engine.Params;
using Lib.Engine.GameData;

namespace Game.Params.UI
{
    public class ChatHyperlinkContextDataParams : ParamsBase
    {
		private	static	Lib.Core.Logging.Logger	log		= Log.GetLoggerForClass(typeof(ChatHyperlinkContextDataParams));

		/// <summary>
		/// Must run before AllMessages is read, since AllMessages stays null until this fills it.
		/// The tagged groups have their conditions resolved first, then every message array is
		/// resolved and flattened.
		/// </summary>
		public void LoadConditionFunctions()
		{
			var mgr									= Singleton<ExpressionManager>.Inst;
			// Resolves each message's Condition in place in the array and clears Condition only
			// when a predicate was found, so a later pass skips resolved messages and retries
			// unresolved ones. The array passed in must be non-null.
			var actor								= new System.Action<ChatMessageFormat[]>( messages=> {
				for (int i = 0; i < messages.Length; ++i)
				{
					if ( messages[i].Condition != null )
					{
						messages[i].Expression	= mgr.Lookup( messages[i].Condition );
						if ( messages[i].Expression != null )
						{
							messages[i].Condition	= null;
						}
					}
				}
			} );
			for (int i = 0; i < Messages.Length; ++i)
			{
				// g and d are struct copies, so changes reach the data only through the stores
				// back into g.Data and Messages.
				var g								= Messages[i];
				for (int j = 0; j < g.Data.Length; ++j)
				{
					var d							= g.Data[j];
					if ( d.Condition != null )
					{
						d.Expression				= mgr.Lookup( d.Condition );
						if ( d.Expression != null )
						{
							d.Condition				= null;
						}
					}
					if (d.Messages != null)
					{
						// These arrays are resolved here and walked again later, where their
						// cleared Conditions make the second pass skip them.
						actor( d.Messages );
					}
					// Without this store, the resolved Expression and cleared Condition would be
					// lost with the copy d.
					g.Data[j]						= d;
				}
				Messages[i]							= g;
			}
			// Rebuilt from scratch on every call.
			AllMessages								= new Dictionary<string, ChatMessageFormat>();
			// Adds copies of each message by Id. Ids longer than 3 characters fail the assert, and
			// a duplicate Id is logged remotely and skipped, so the first message added with that
			// Id stays.
			var flatpack							= new System.Action<ChatMessageFormat[]>( array=> {
				foreach (var m in array)
				{
					DebugUtils.Assert( m.Id.Length <= 3, "Message ID is too long, must be 3 characters or less" );
					if ( AllMessages.ContainsKey( m.Id ) )
					{
						log.Remote( "ERROR.ChatHyperlinkContextDataDescr.LoadConditionFunctions",
							"Duplicate key ignored: ", m.Id );
						continue;
					}
					AllMessages.Add( m.Id, m );
				}
			} );
			// The conditions are resolved before the messages are flattened, so the copies that
			// AllMessages holds carry their Expression.
			var actorFlatpack						= new System.Action<ChatMessageFormat[]>( array=> {
				actor( array );
				flatpack( array );
			} );
			// The walk order decides which duplicate wins: battle, empty space, combat, base
			// object and generic messages, then the tagged groups.
			BattleMessages.WalkMessageArrays( actorFlatpack );
			EmptySpace.WalkMessageArrays( actorFlatpack );
			CombatMessages.WalkMessageArrays( actorFlatpack );
			actorFlatpack( BaseObjectMessages );
			actorFlatpack( GenericResponses );
			foreach (var g in Messages)
			{
				g.WalkMessageArrays(actorFlatpack);
			}
		}


		[Serializable]
		public struct QueryCommandData
		{
			public string					Command;
			public QueryCommandArgs[]		Args;
			/// <summary>
			/// Returns the Value of the first argument whose Param equals arg, converted with
			/// Convert.ChangeType; for example, a Value of "5" read as int gives 5. No match gives
			/// orElse, and a Value that cannot be converted makes ChangeType throw.
			/// </summary>
			public T GetArgOrElse<T>( string arg, T orElse )
			{
				foreach( var a in Args )
					if ( a.Param == arg )
						return (T)Convert.ChangeType(a.Value, typeof(T));
				return orElse;
			}
		}
		
		public ChatMessageFormat[]									BaseObjectMessages;
		
		public CombatGroup											CombatMessages;
		
		public EmptySpaceDesc														EmptySpace;
		
		public BattleModes															BattleMessages;

		public MessageGroup[]														Messages;
		
		public ChatMessageFormat[]													GenericResponses;
		
		[NonSerialized]
		public Dictionary<string, ChatMessageFormat>								AllMessages;


		[Serializable]
		public struct MessageCondition
		{
			public string																Condition;
			public ChatMessageFormat[]													Messages;
			[NonSerialized]
			public Func<IContext,bool>													Expression;
			/// <summary>
			/// Every walker passes its arrays as they stand, including null ones.
			/// </summary>
			public void WalkMessageArrays(System.Action<ChatMessageFormat[]> func)
			{
				func(Messages);
			}
		}

		[Serializable]
		public struct MessageGroup
		{
			public string																Tag;
			public MessageCondition[]													Data;
			public void WalkMessageArrays(System.Action<ChatMessageFormat[]> func)
			{
				foreach (var m in Data)
				{
					m.WalkMessageArrays(func);
				}
			}
		}
		
		[Serializable]
		public struct CombatMessageStrings
		{
			public ChatMessageFormat[]													VersusVega;
			public ChatMessageFormat[]													VersusPlayer;
			public void WalkMessageArrays(System.Action<ChatMessageFormat[]> func)
			{
				func(VersusVega);
				func(VersusPlayer);
			}
		}

		[Serializable]
		public struct CombatGroup
		{
			public CombatMessageStrings													Spectating;
			public CombatMessageStrings													Participating;
			public void WalkMessageArrays(System.Action<ChatMessageFormat[]> func)
			{
				Spectating.WalkMessageArrays(func);
				Participating.WalkMessageArrays(func);
			}
		}
		
		[Serializable]
		public struct EmptySpaceDesc
		{
			public ChatMessageFormat[]													Sector;
			public ChatMessageFormat[]													Planet;
			public void WalkMessageArrays(System.Action<ChatMessageFormat[]> func)
			{
				func(Sector);
				func(Planet);
			}
		}

		[Serializable]
		public class BattleVariations: SyviTia
		{
			public ChatMessageFormat[]													EnemyVsEnemy;
			public ChatMessageFormat[]													PlayerVsEnemy;
			public ChatMessageFormat[]													EnemyVsPlayer;
			public ChatMessageFormat[]													EnemyVsVega;
			public ChatMessageFormat[]													VegaVsEnemy;
			public ChatMessageFormat[]													VegaVsPlayer;
			public ChatMessageFormat[]													PlayerVsVega;
			public void WalkMessageArrays(System.Action<ChatMessageFormat[]> func)
			{
				func(EnemyVsEnemy);
				func(PlayerVsEnemy);
				func(EnemyVsPlayer);
				func(EnemyVsVega);
				func(VegaVsEnemy);
				func(VegaVsPlayer);
				func(PlayerVsVega);
			}
		}
		
		[Serializable]
		public struct BattleModes
		{
			public ChatMessageFormat[]													InsectorAdditions;
			public BattleVariations														FvB;
			public BattleVariations														FvF;
			public void WalkMessageArrays(System.Action<ChatMessageFormat[]> func)
			{
				func(InsectorAdditions);
				// Only the two class-typed members are null-checked before walking.
				if ( FvB != null ) FvB.WalkMessageArrays(func);
				if ( FvF != null ) FvF.WalkMessageArrays(func);
			}
		}

		[Serializable]
		public struct ChatMessageFormat
		{
					/// <summary>
					/// Id is the AllMessages key and is asserted to be at most 3 characters.
					/// </summary>
					public	string												Id;
			        public	string												Msg;
				 	/// <summary>
				 	/// Condition is cleared once it resolves, and Expression, which is not
				 	/// serialized, holds the predicate from then on.
				 	/// </summary>
				 	public	string												Condition;
					public	bool												SendDisabled;
					public	int													MacroVersion;
					public	QueryCommandData									QueryCommand;
					[NonSerialized]
					public	Func<IContext, bool>								Expression;
					public	string[]											Params;
		}


		[Serializable]
		public struct QueryCommandArgs
		{
			public string							Param;
			public string							Value;
		}
	}
}
