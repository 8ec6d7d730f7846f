using System.Collections.Generic;
using Game.Controllers.Interfaces;
using Game.Entity;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game.Controllers.Base
{
	/// <summary>
	/// A component the player owns as an object on the base and moves between ships, instead of
	/// one used up on equipping. It remembers the ship it is fitted to; the ship factory can
	/// reserve it for the job it is running. The static helpers answer ownership questions about
	/// an item type over all such components of the base.
	/// </summary>
	public class PersistentComponentController : ComponentController
	{
		public const string TAG_PERSISTENT_COMPONENT = "PersistentComponent";
		public const string TAG_PERSISTENT_WEAPON = "PersistentWeapon";
		public const string CONTEXT_RESERVED = "reserved";
		public const string CONTEXT_EQUIPPED = "equipped";

		private IComponentController mEquippedTo;
		private bool mReserved;

		/// <summary>
		/// The ship or module the component is fitted to, null when it is free.
		/// </summary>
		public IComponentController EquippedTo
		{
			get { return mEquippedTo; }
		}

		public bool IsReserved
		{
			get { return mReserved; }
			set
			{
				mReserved = value;
				if (CurrentContext != null)
				{
					CurrentContext[CONTEXT_RESERVED] = value ? 1 : 0;
				}
			}
		}

		/// <summary>
		/// Neither fitted nor reserved, so it can be fitted somewhere.
		/// </summary>
		public bool IsUnused
		{
			get { return !IsDisposed && mEquippedTo == null && !mReserved; }
		}

		/// <summary>
		/// The type name, e.g. the "type.type" of the instance.
		/// </summary>
		public string ComponentType
		{
			get { return CurrentContext == null ? string.Empty : CurrentContext.GetValueOrElse("type.type", string.Empty); }
		}

		public override void Init(BaseController controller, string context, bool isPlacement)
		{
			base.Init(controller, context, isPlacement);
			CurrentContext[CONTEXT_RESERVED] = 0;
			CurrentContext[CONTEXT_EQUIPPED] = 0;
		}

		public override void OnEquippedTo(IComponentController obj, string slotId)
		{
			base.OnEquippedTo(obj, slotId);
			if (obj is EditHullController || obj is EditModuleController)
			{
				return;
			}
			mEquippedTo = obj;
			CurrentContext[CONTEXT_EQUIPPED] = 1;
		}

		public override void OnUnequippedFrom(IComponentController obj, string slotId)
		{
			base.OnUnequippedFrom(obj, slotId);
			if (mEquippedTo == obj)
			{
				mEquippedTo = null;
				if (CurrentContext != null)
				{
					CurrentContext[CONTEXT_EQUIPPED] = 0;
				}
			}
		}

		public override void Dispose()
		{
			mEquippedTo = null;
			base.Dispose();
		}

		public static bool IsTagPersistentComponent(string tag)
		{
			return tag == TAG_PERSISTENT_COMPONENT || tag == TAG_PERSISTENT_WEAPON;
		}

		/// <summary>
		/// Whether the context describes a persistent component: an object type (its "tag") or an
		/// instance (its "type.tag").
		/// </summary>
		public static bool IsPersistentComponent(Context context)
		{
			if (context == null)
			{
				return false;
			}
			string tag;
			if (context.TryGetValue("tag", out tag) && IsTagPersistentComponent(tag))
			{
				return true;
			}
			return context.TryGetValue("type.tag", out tag) && IsTagPersistentComponent(tag);
		}

		public static bool IsPersistentComponent(IContext context)
		{
			return IsPersistentComponent(context as Context);
		}

		/// <summary>
		/// Whether the player owns at least one component of the context's type.
		/// </summary>
		public static bool PlayerHasComponent(Context context)
		{
			return FindOfType(TypeOf(context), false) != null;
		}

		/// <summary>
		/// Whether the player owns a component of the context's type that is neither fitted nor
		/// reserved.
		/// </summary>
		public static bool HasUnusedComponent(Context context)
		{
			return FindOfType(TypeOf(context), true) != null;
		}

		/// <summary>
		/// One instance path per owned component type, preferring an unused instance.
		/// </summary>
		public static List<string> GetUniquePersistentComponents()
		{
			List<string> result = new List<string>();
			Dictionary<string, int> indexByType = new Dictionary<string, int>();
			foreach (PersistentComponentController component in AllComponents())
			{
				string type = component.ComponentType;
				int index;
				if (!indexByType.TryGetValue(type, out index))
				{
					indexByType[type] = result.Count;
					result.Add(component.FullContextStr);
				}
				else if (component.IsUnused)
				{
					result[index] = component.FullContextStr;
				}
			}
			return result;
		}

		/// <summary>
		/// The instance paths of the ships that have a component of the type fitted.
		/// </summary>
		public static List<string> GetEquippedListOfType(string itemType)
		{
			List<string> result = new List<string>();
			foreach (PersistentComponentController component in AllComponents())
			{
				if (component.ComponentType == itemType && component.mEquippedTo != null
				    && !result.Contains(component.mEquippedTo.FullContextStr))
				{
					result.Add(component.mEquippedTo.FullContextStr);
				}
			}
			return result;
		}

		/// <summary>
		/// Marks the components with the ids as reserved for (or released from) the current ship
		/// factory job. A null list does nothing.
		/// </summary>
		public static void ReserveComponents(string[] componentIds, bool reserve)
		{
			BaseController baseController = Singleton<RootView>.Inst.BaseControl;
			if (componentIds == null || baseController == null)
			{
				return;
			}
			for (int i = 0; i < componentIds.Length; ++i)
			{
				PersistentComponentController component = baseController.FindObj<PersistentComponentController>(componentIds[i]);
				if (Disposable.IsAlive(component))
				{
					component.IsReserved = reserve;
				}
			}
		}

		private static string TypeOf(Context context)
		{
			if (context == null)
			{
				return string.Empty;
			}
			string type;
			if (context.TryGetValue("type.type", out type) || context.TryGetValue("type", out type))
			{
				return type;
			}
			return string.Empty;
		}

		private static PersistentComponentController FindOfType(string type, bool unusedOnly)
		{
			if (string.IsNullOrEmpty(type))
			{
				return null;
			}
			foreach (PersistentComponentController component in AllComponents())
			{
				if (component.ComponentType == type && (!unusedOnly || component.IsUnused))
				{
					return component;
				}
			}
			return null;
		}

		private static IEnumerable<PersistentComponentController> AllComponents()
		{
			BaseController baseController = Singleton<RootView>.Inst.BaseControl;
			if (baseController == null)
			{
				yield break;
			}
			foreach (PersistentComponentController component in baseController.FindAllObjectsOf<PersistentComponentController>())
			{
				if (!component.IsDisposed)
				{
					yield return component;
				}
			}
		}
	}
}
