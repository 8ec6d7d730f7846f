/*
 * Picks an effect name from an inventory category and a rarity index, then spawns that effect on a
 * target named in a comma-separated string. Each spawned object is kept in the inherited effect
 * list. If SetEffect has not run first, PlayArrayEffect uses the default effect.
 */
using Game.Entity;
using Game.UIControllers.Toasts;

using Lib.Core;
using Lib.Core.Utils;
using Lib.Engine.Graphics.Fx;

using System;
using System.Collections.Generic;

using UnityEngine;

namespace Game.UIController.MysteryBox
{
	public class RarityAnimation : EffectAnimation 
	{
		[Serializable]
		public struct TypeOverrides
		{
			public string Type;
			public string[] RarityValues;
			public string DefaultValue;
		}

		[SerializeField]
		private TypeOverrides[] m_TypeOverrides;
		[SerializeField]
		private string[] m_PossibleEffects;
		[SerializeField]
		private string m_DefaultEffect = string.Empty;

		private string mChosenEffectString = string.Empty;

		/// <summary>
		/// The first override whose Type matches wins: its DefaultValue is used, or
		/// RarityValues[rarity] when the rarity is in range, and the method returns. With no match,
		/// the global default or m_PossibleEffects[rarity] applies. For example, rarity 5 with
		/// three possible effects keeps the default.
		/// </summary>
		public void SetEffect(string invCategory, int rarity)
		{
			if (!string.IsNullOrEmpty(invCategory) && m_TypeOverrides != null)
			{
				for (int i = 0; i < m_TypeOverrides.Length; i++)
				{
					if (m_TypeOverrides[i].Type == invCategory)
					{
						mChosenEffectString = m_TypeOverrides[i].DefaultValue;
						if (rarity >= 0 && rarity < m_TypeOverrides[i].RarityValues.Length)
						{
							mChosenEffectString = m_TypeOverrides[i].RarityValues[rarity];
						}
						return;
					}
				}
			}
			mChosenEffectString = m_DefaultEffect;
			if (rarity >= 0 && rarity < m_PossibleEffects.Length)
			{
				mChosenEffectString = m_PossibleEffects[rarity];
			}
		}

		public void PlayArrayEffect(string effectData)
		{
			if (string.IsNullOrEmpty(mChosenEffectString))
			{
				mChosenEffectString = m_DefaultEffect;
			}
			// Only input with exactly two comma-separated parts plays; the second part names the
			// target, and the first part is ignored.
			var split = effectData.Split(new char[]{','});
			if (split.Length == 2)
			{
				var effectTarget = FindEffectTarget(split[1]);
				if (effectTarget != null)
				{
					var animEffect = Singleton<RootView>.Inst.CurrentView.PlayUIEffect(mChosenEffectString, effectTarget);
					if (animEffect != null)
					{
						if (mEffects == null)
						{
							mEffects = new List<FxObject>();
						}
						mEffects.Add(animEffect);
					}
				}
			}
		}
	}
}
