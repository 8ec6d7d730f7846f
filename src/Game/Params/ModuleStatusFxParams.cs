/*
 * Unity component that picks module status effects and icons. Serialized condition strings are
 * turned into predicates over a context by the ExpressionManager singleton. The progress and
 * additional-effect predicates are built lazily and cached until ReloadConditions clears them,
 * while completion conditions are looked up on every call. Every lookup scans its array in
 * serialized order and returns the first match.
 */
namespace Game.Params
{
	using UnityEngine;
	using System;
	using System.Collections.Generic;
	using global::Game.Params.UI;
	using Lib.Core.Utils;
	using Lib.Engine.Graphics;
	using Lib.Engine.Audio;
	using Lib.Engine.GameData;

	

public class ModuleStatusFxParams : MonoBehaviour
    {

		[Serializable]
		public struct ProgressFx
        {
            /// <summary>
            /// Condition is an expression name resolved by ExpressionManager.Lookup.
            /// </summary>
            public string	Condition;
			public string	FxName;
			public float	AnimationTime;
        }

		[Serializable]
		public struct ProgressAdditionalFx
		{
			public string	Condition;
			public string	FxName;
		}

		[Serializable]
		public struct ProcessCompleteCondFx
		{
			public string	Condition;
			public string	FxName;
			public float	FxTime;
		}

		[Serializable]
		public struct ProcessCompleteStateFx
		{
			public string						State;
			/// <summary>
			/// Conditions are tried in order; an empty Condition matches unconditionally.
			/// </summary>
			public ProcessCompleteCondFx[]	    Conditions;
		}
		


		[SerializeField]
		List<StateIcons>				m_Icons;

		[Serializable]
		public struct StateIcons
		{
			public string	State;
			public string	SpriteName;
			public int		Priority;
		}

		[NonSerialized]
		private string											mCachedProgressFxBindString;
		public struct ConditionToProcessFx
		{
			public Func<IContext, bool>	Condition;
			public ProgressFx			FxData;
		}
		public ConditionToProcessFx[]							ProgressFxConditions
		{
			get
			{
				// On first read, builds one entry per serialized entry in the same order, pairing
				// the looked-up predicate with its data.
				if (mCachedProgressFxConditions == null)
				{
					ExpressionManager mgr = Singleton<ExpressionManager>.Inst;
					int len = m_ProgressFxConditions.Length;
					mCachedProgressFxConditions = new ConditionToProcessFx[len];
					for (int i = 0; i < len; i++)
					{
						var m = m_ProgressFxConditions[i];
						mCachedProgressFxConditions [i] = new ConditionToProcessFx()
						{
							Condition	= mgr.Lookup(m.Condition),
							FxData		= m,
						};
					}
				}
				return mCachedProgressFxConditions;
			}
		}
		[NonSerialized]
		private ConditionToProcessFx[]							mCachedProgressFxConditions; 
		[NonSerialized]
		private KeyValuePair<Func<IContext, bool>, string>[]	mCachedConditionToAdditionalFxName;



        [SerializeField]
		ProgressFx[]							m_ProgressFxConditions;

		[SerializeField]
		ProgressAdditionalFx[]					m_AdditionalProgressFx;

		[SerializeField]
		ProcessCompleteStateFx[]				m_ProcessCompleteFx;

		public List<StateIcons> Icons
		{
			get { return m_Icons; }
		}

		public string ProgressFxBindString
		{
			get
			{
				if (mCachedProgressFxBindString == null)
				{
					// Conditions are joined with no separator; for example, progress conditions
					// "A" and "B" and an additional condition "C" give "ABC".
					var sb = StringUtil.EmptyStringBuilder;
					foreach (var p in m_ProgressFxConditions)
					{
						sb.Append(p.Condition);
					}
					foreach (var p in m_AdditionalProgressFx)
					{
						sb.Append(p.Condition);
					}
					mCachedProgressFxBindString = sb.ToString();
				}

				return mCachedProgressFxBindString;
			}
		}

		public KeyValuePair<Func<IContext, bool>, string>[] AdditionalFxConditions
		{
			get
			{
				// Built on first read in serialized order and kept until ReloadConditions clears
				// it.
				if (mCachedConditionToAdditionalFxName == null)
				{
					ExpressionManager mgr = Singleton<ExpressionManager>.Inst;
					int len = m_AdditionalProgressFx.Length;
					mCachedConditionToAdditionalFxName = new KeyValuePair<Func<IContext, bool>, string>[len];
					for (int i = 0; i < len; i++)
					{
						var m = m_AdditionalProgressFx[i];
						mCachedConditionToAdditionalFxName [i] = new KeyValuePair<Func<IContext, bool>, string>(
							mgr.Lookup(m.Condition),
							m.FxName);
					}
				}
				return mCachedConditionToAdditionalFxName;
			}
		}

		/// <summary>
		/// Returns the FxName of the first additional effect whose predicate holds for the context,
		/// or an empty string; every looked-up predicate must be non-null.
		/// </summary>
		public string	GetAdditionalProgressFx(Context currentContext)
		{
			var fxToConds = AdditionalFxConditions;
			for (int i = 0; i < fxToConds.Length; ++i)
			{
				if (fxToConds[i].Key(currentContext))
				{
					return fxToConds[i].Value;
				}
			}
			return string.Empty;
		}

	    /// <summary>
	    /// Finds the first entry whose State equals stateName, then returns its first condition
	    /// that is empty or true for the context; no match gives a default struct with a null name
	    /// and zero time.
	    /// </summary>
	    public ProcessCompleteCondFx GetProcessCompleteFx(string stateName, Context currentContext)
	    {
	        for (int j = 0; j < m_ProcessCompleteFx.Length; ++j)
	        {
	            if (m_ProcessCompleteFx[j].State == stateName)
				{
					foreach (var fx in m_ProcessCompleteFx[j].Conditions)
					{
						if (string.IsNullOrEmpty(fx.Condition))
			            {
			                return fx;
						}
						var expr = Singleton<ExpressionManager>.Inst.Lookup(fx.Condition);
			            if (expr(currentContext))
			            {
			                return fx;
						}
			        }
	                // Once a state matches, the search ends here even if none of its conditions
	                // held, so later entries with the same State are never checked.
	                return new ProcessCompleteCondFx();
	            }
	        }
            return new ProcessCompleteCondFx();
	    }

		/// <summary>
		/// ContextMenu exposes this in the Inspector; clearing the two caches makes the next read
		/// rebuild them from the serialized data.
		/// </summary>
		[ContextMenu("Reload Conditions")]
		void ReloadConditions()
		{
			mCachedProgressFxConditions = null;
			mCachedConditionToAdditionalFxName = null;
		}
    }

	
}
