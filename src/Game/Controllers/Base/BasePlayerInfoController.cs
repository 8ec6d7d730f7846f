using System;
using Game.Entity;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game.Controllers.Base
{
	/// <summary>
	/// The local player's profile on the base: name, level, experience towards the next level,
	/// home sector and attack protection, kept from the base properties the server sets.
	/// </summary>
	public class BasePlayerInfoController : BaseObjectController
	{
		public const string PROPERTY_NAME = "name";
		public const string PROPERTY_LEVEL = "level";
		public const string PROPERTY_XP_TO_NEXT_LEVEL = "xpToNextLevel";
		public const string PROPERTY_SECTOR_ID = "sectorId";
		public const string PROPERTY_PROTECTION = "protection";

		public event Action<string> OnNameChanged;
		public event Action<int> OnLevelChanged;
		public event Action<float> OnXPtoNextLevelUpdated;

		public string PlayerName
		{
			get { return CurrentContext == null ? string.Empty : CurrentContext.GetValueOrElse(PROPERTY_NAME, string.Empty); }
		}

		/// <summary>
		/// The name as shown to players: underscores, used for spaces on the server, become spaces.
		/// </summary>
		public string PlayerNameForDisplay
		{
			get { return PlayerName.Replace('_', ' '); }
		}

		public int PlayerLevel
		{
			get { return CurrentContext == null ? 0 : CurrentContext.GetValueOrElse(PROPERTY_LEVEL, 0); }
		}

		public float XPtoNextLevel
		{
			get { return CurrentContext == null ? 0f : CurrentContext.GetValueOrElse(PROPERTY_XP_TO_NEXT_LEVEL, 0f); }
		}

		/// <summary>
		/// The player's home sector; the sector of the home planet until the server names one.
		/// </summary>
		public int SectorId
		{
			get
			{
				int sectorId;
				if (CurrentContext != null && CurrentContext.TryGetValue(PROPERTY_SECTOR_ID, out sectorId))
				{
					return sectorId;
				}
				return Singleton<RootView>.Inst.HomeSector;
			}
		}

		public bool ProtectionActive
		{
			get { return CurrentContext != null && CurrentContext.GetValueOrElse(PROPERTY_PROTECTION, 0) > 0; }
		}

		public override void Dispose()
		{
			OnNameChanged = null;
			OnLevelChanged = null;
			OnXPtoNextLevelUpdated = null;
			base.Dispose();
		}

		public override void OnBasePropertySet(string name, object value)
		{
			base.OnBasePropertySet(name, value);
			switch (name)
			{
				case PROPERTY_NAME:
					if (OnNameChanged != null)
					{
						OnNameChanged(PlayerName);
					}
					break;
				case PROPERTY_LEVEL:
					if (OnLevelChanged != null)
					{
						OnLevelChanged(PlayerLevel);
					}
					break;
				case PROPERTY_XP_TO_NEXT_LEVEL:
					if (OnXPtoNextLevelUpdated != null)
					{
						OnXPtoNextLevelUpdated(XPtoNextLevel);
					}
					break;
			}
		}
	}
}
