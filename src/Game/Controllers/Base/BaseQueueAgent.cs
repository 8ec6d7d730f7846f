using System;
using System.Collections.Generic;
using Game.Entity;
using Game.Entity.Base;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;

namespace Game.Controllers.Base
{
	/// <summary>
	/// Watches the base's work queues (build, research per lab, ship construction, crafting,
	/// repair, edit) and recommends what to do next: a module to upgrade, research a lab can
	/// start, a recipe that can be crafted. The base view shows the recommendations as calls to
	/// action (CTAs), at most one per queue and one per module.
	/// </summary>
	public class BaseQueueAgent : Disposable
	{
		private static readonly Logger log = Log.GetLoggerForClass(typeof(BaseQueueAgent));

		public const string CTA_UPGRADE = "upgrade";
		public const string QUEUE_RESEARCH_PREFIX = "research_";
		public const string NONE = "none";

		private static readonly string[] QUEUES = new string[]
		{
			BaseController.BUILD_QUEUE_BUILD, BaseController.BUILD_QUEUE_RESEARCH_TAL, BaseController.BUILD_QUEUE_RESEARCH_NAL, BaseController.BUILD_QUEUE_RESEARCH_WEL,
			BaseController.BUILD_QUEUE_SHIP_CONSTRUCTION, BaseController.BUILD_QUEUE_REPAIR, BaseController.BUILD_QUEUE_CRAFTING, BaseController.BUILD_QUEUE_EDIT
		};

		private BaseController mBase;
		private List<ModuleController> mModules = new List<ModuleController>();
		private Dictionary<string, Module> mCTAs = new Dictionary<string, Module>();
		private HashSet<string> mBusyQueues = new HashSet<string>();
		private bool mCTAUpdateRequested;

		public event Action OnCTAUpdate;
		public event Action<ModuleController> OnModuleAdded;
		public event Action<ModuleController> OnModuleRemoved;
		public event Action OnProcessCommence;
		public event Action OnProcessComplete;
		public event Action OnUnblocked;

		/// <summary>
		/// Whether recommendations are shown at all.
		/// </summary>
		public bool EnableCTA { get; set; }

		public BaseQueueAgent()
		{
			EnableCTA = true;
		}

		/// <summary>
		/// Attaches to the current base; calling it again re-attaches.
		/// </summary>
		public void Init()
		{
			Detach();
			mBase = Singleton<RootView>.Inst.BaseControl;
			if (mBase == null)
			{
				log.Warn("Queue agent initialised without a base");
				return;
			}
			mBase.OnNewBaseObject += HandleOnNewBaseObject;
			mBase.OnObjectRemoved += HandleOnObjectRemoved;
			mBase.HandleOnConstructionStateChange += HandleOnConstructionStateChange;
			foreach (ModuleController module in mBase.FindAllObjectsOf<ModuleController>())
			{
				AddModule(module);
			}
			mBusyQueues.Clear();
			for (int i = 0; i < QUEUES.Length; ++i)
			{
				if (!IsQueueEmpty(QUEUES[i]))
				{
					mBusyQueues.Add(QUEUES[i]);
				}
			}
			mCTAUpdateRequested = true;
		}

		public override void Dispose()
		{
			Detach();
			OnCTAUpdate = null;
			OnModuleAdded = null;
			OnModuleRemoved = null;
			OnProcessCommence = null;
			OnProcessComplete = null;
			OnUnblocked = null;
			base.Dispose();
		}

		/// <summary>
		/// Raises one OnCTAUpdate for all the changes since the last frame.
		/// </summary>
		public void Update()
		{
			if (mCTAUpdateRequested)
			{
				mCTAUpdateRequested = false;
				if (OnCTAUpdate != null)
				{
					OnCTAUpdate();
				}
			}
		}

		/// <summary>
		/// Drops modules that are gone since the last look.
		/// </summary>
		public void UpdateModuleData()
		{
			mModules.RemoveAll(m => m == null || m.IsDisposed);
		}

		#region Queues
		public ModuleController GetModuleInQueue(string queue)
		{
			if (mBase == null || mBase.IsDisposed)
			{
				return null;
			}
			if (queue == CTA_UPGRADE)
			{
				ModuleController building = mBase.GetCurrentBuildingModule(BaseController.BUILD_QUEUE_BUILD);
				return building != null && building.GetCurrentStateTag() == CTA_UPGRADE ? building : null;
			}
			ModuleController module = mBase.GetCurrentBuildingModule(queue);
			return module != null && !module.IsDisposed ? module : null;
		}

		public bool IsQueueEmpty(string queue)
		{
			return GetModuleInQueue(queue) == null;
		}

		/// <summary>
		/// The queue the module is working in, empty when it works in none.
		/// </summary>
		public string GetActiveQueueFromModule(ModuleController module)
		{
			if (module != null)
			{
				for (int i = 0; i < QUEUES.Length; ++i)
				{
					if (GetModuleInQueue(QUEUES[i]) == module)
					{
						return QUEUES[i];
					}
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// Whether the base has the module that runs the queue.
		/// </summary>
		public bool IsQueueUnlocked(string queue)
		{
			switch (queue)
			{
				case BaseController.BUILD_QUEUE_BUILD:
				case CTA_UPGRADE:
					return GetFirstModuleWithTag(BaseController.TAG_OUTPOST) != null;
				case BaseController.BUILD_QUEUE_CRAFTING:
					return GetFirstModuleWithTag(BaseController.TAG_WORKSHOP) != null;
				case BaseController.BUILD_QUEUE_SHIP_CONSTRUCTION:
				case BaseController.BUILD_QUEUE_EDIT:
					return GetFirstModuleWithTag(BaseController.TAG_SHIPFACTORY) != null;
				case BaseController.BUILD_QUEUE_REPAIR:
					return GetFirstModuleWithTag(BaseController.TAG_REPAIRYARD) != null;
				default:
					return queue.StartsWith(QUEUE_RESEARCH_PREFIX)
						&& GetLabControllerWithTechType(queue.Substring(QUEUE_RESEARCH_PREFIX.Length)) != null;
			}
		}

		/// <summary>
		/// Whether the path names the fleet repair queue.
		/// </summary>
		public bool IsShipRepairQueue(string path)
		{
			return !string.IsNullOrEmpty(path) && (path == BaseController.BUILD_QUEUE_REPAIR || path.EndsWith("." + BaseController.BUILD_QUEUE_REPAIR));
		}

		/// <summary>
		/// Whether fleets may be repaired while the repair yard itself is damaged (a global game
		/// setting).
		/// </summary>
		public bool AllowRepairShipIfRepairYardDamaged()
		{
			return Context.Root.GetValueOrElse("global.vars.allowRepairShipIfRepairYardDamaged", 0) == 1;
		}
		#endregion

		#region Modules
		public ModuleController GetFirstModuleWithTag(string tag)
		{
			return GetFirstModuleWithTag(tag, false, false);
		}

		/// <summary>
		/// The first module of the kind, optionally only an idle (or producing) and only a powered
		/// one.
		/// </summary>
		public ModuleController GetFirstModuleWithTag(string tag, bool idleOnly, bool poweredOnly)
		{
			for (int i = 0; i < mModules.Count; ++i)
			{
				ModuleController module = mModules[i];
				if (module.IsDisposed || module.IsPlacement || module.Kind != tag)
				{
					continue;
				}
				if ((idleOnly && !IsModuleIdleOrProducing(module)) || (poweredOnly && !IsPowered(module)))
				{
					continue;
				}
				return module;
			}
			return null;
		}

		/// <summary>
		/// The research lab of the tech type (TAL, NAL, WEL), optionally only an idle one.
		/// </summary>
		public ModuleController GetLabControllerWithTechType(string techType, bool idleOnly = false)
		{
			for (int i = 0; i < mModules.Count; ++i)
			{
				ResearchModuleController lab = mModules[i] as ResearchModuleController;
				if (lab != null && !lab.IsDisposed && lab.CurrentContext.GetValueOrElse("type.techType", string.Empty) == techType
				    && (!idleOnly || IsModuleIdleOrProducing(lab)))
				{
					return lab;
				}
			}
			return null;
		}

		public bool IsDamagedOrRepairing(ModuleController module)
		{
			if (module == null || module.IsDisposed)
			{
				return false;
			}
			string state = module.GetCurrentStateTag();
			return module.Health < 1f || state == "damaged" || state == "repair";
		}

		public bool IsPowered(ModuleController module)
		{
			return module != null && !module.IsDisposed && module.IsPowered;
		}

		public bool IsModuleIdleOrProducing(ModuleController module)
		{
			if (module == null || module.IsDisposed)
			{
				return false;
			}
			string state = module.GetCurrentStateTag();
			return state == "idle" || state == "prod";
		}
		#endregion

		#region Recommendations
		/// <summary>
		/// Whether more modules may be built at the outpost's level.
		/// </summary>
		public bool CanBuildModules()
		{
			return Context.Root.GetValueOrElse("hud.availabletobuild", 0) > 0;
		}

		/// <summary>
		/// The type path ("objects.&lt;type&gt;") of the first module type that may still be
		/// built, empty when none may.
		/// </summary>
		public string RecommendOptimalBuildItem()
		{
			Context outpost = Context.Root.Exists(BaseController.INSTANCE_CONTEXT_PATH + "." + BaseController.TAG_OUTPOST) as Context;
			int outpostLevel;
			if (outpost == null || !outpost.TryGetValue("type.level", out outpostLevel))
			{
				return string.Empty;
			}
			string[] modules = Singleton<RootView>.Inst.ModuleList();
			for (int i = 0; i < modules.Length; ++i)
			{
				string path = "objects." + modules[i];
				Context type = Context.Root.Get(path);
				int count, max, level;
				if (type.TryGetValue("cur", out count) && type.TryGetValue("max" + outpostLevel, out max)
				    && type.TryGetValue("level", out level) && level == 1 && count < max
				    && type.GetValueOrElse("race", string.Empty) != "federation")
				{
					return path;
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// CTA_UPGRADE when some module can be upgraded, NONE otherwise.
		/// </summary>
		public string UpgradableModulesExist()
		{
			return RecommendUpgradeTarget(false) != null ? CTA_UPGRADE : NONE;
		}

		/// <summary>
		/// The lowest level powered, undamaged module that has a next level, optionally only an
		/// idle one.
		/// </summary>
		public ModuleController RecommendUpgradeTarget(bool idleOnly)
		{
			ModuleController best = null;
			int bestLevel = int.MaxValue;
			for (int i = 0; i < mModules.Count; ++i)
			{
				ModuleController module = mModules[i];
				if (module.IsDisposed || module.IsPlacement || module.IsMaxLevel || !IsPowered(module) || IsDamagedOrRepairing(module)
				    || (idleOnly && !IsModuleIdleOrProducing(module)))
				{
					continue;
				}
				int level = module.CurrentContext.GetValueOrElse("type.level", 0);
				if (level < bestLevel)
				{
					best = module;
					bestLevel = level;
				}
			}
			return best;
		}

		/// <summary>
		/// The first powered, idle module with an empty equipment slot.
		/// </summary>
		public ModuleController RecommendOptimalRefitItem()
		{
			for (int i = 0; i < mModules.Count; ++i)
			{
				ModuleController module = mModules[i];
				if (module.IsDisposed || !IsPowered(module) || !IsModuleIdleOrProducing(module))
				{
					continue;
				}
				int slots = 0;
				string[] slotKinds = { "turretslots", "armorslots", "shieldslots", "specialslots", "hangarslots" };
				for (int s = 0; s < slotKinds.Length; ++s)
				{
					slots += module.CurrentContext.GetValueOrElse("type." + slotKinds[s], 0);
				}
				if (module.EquipedComponents.Count < slots)
				{
					return module;
				}
			}
			return null;
		}

		public bool UnresearchedTechReadyForQueue(string queue)
		{
			return queue.StartsWith(QUEUE_RESEARCH_PREFIX) && UnresearchedTechReadyForLabType(queue.Substring(QUEUE_RESEARCH_PREFIX.Length));
		}

		public bool UnresearchedTechReadyForLabType(string labType)
		{
			return !string.IsNullOrEmpty(RecommendOptimalLabItem(labType));
		}

		/// <summary>
		/// The first item of the lab's tech that is not researched yet and valid for this game
		/// version; empty when there is none.
		/// </summary>
		public string RecommendOptimalLabItem(string labType)
		{
			ResearchHelper research = Singleton<ResearchHelper>.Inst;
			string[] items = research.GetResearchItemsForTechType(labType);
			if (items == null)
			{
				return string.Empty;
			}
			for (int i = 0; i < items.Length; ++i)
			{
				Context researchContext = Context.Root.Exists(research.GetResearchContext(items[i])) as Context;
				if (researchContext != null && researchContext.GetValueOrElse("cur", 0) < 1 && research.ValidTechVersion(researchContext))
				{
					return items[i];
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// Whether the player holds every part of some recipe.
		/// </summary>
		public bool DoesCompleteRecipeExist()
		{
			string[] recipes = Singleton<RootView>.Inst.RecipeList();
			for (int i = 0; i < recipes.Length; ++i)
			{
				Context parts = Context.Root.Exists("objects." + recipes[i] + ".parts") as Context;
				if (parts == null)
				{
					continue;
				}
				bool complete = true;
				bool any = false;
				for (int p = 0; complete; ++p)
				{
					Context part = parts.Exists(p.ToString()) as Context;
					if (part == null)
					{
						break;
					}
					any = true;
					string partType = part.GetValueOrElse("typeName", string.Empty);
					int owned = Context.Root.GetValueOrElse("objects." + partType + ".cur", 0);
					complete = owned >= part.GetValueOrElse("quantity", 1);
				}
				if (any && complete)
				{
					return true;
				}
			}
			return false;
		}
		#endregion

		#region CTAs
		/// <summary>
		/// Records the module as the queue's CTA. Returns true, recording nothing, when the module
		/// already carries the CTA of another queue.
		/// </summary>
		public bool SetCTA(string queue, Module module)
		{
			foreach (KeyValuePair<string, Module> cta in mCTAs)
			{
				if (cta.Value == module && cta.Key != queue)
				{
					return true;
				}
			}
			mCTAs[queue] = module;
			return false;
		}

		public void ClearCTA(string queue)
		{
			mCTAs.Remove(queue);
		}
		#endregion

		private void Detach()
		{
			if (mBase != null)
			{
				mBase.OnNewBaseObject -= HandleOnNewBaseObject;
				mBase.OnObjectRemoved -= HandleOnObjectRemoved;
				mBase.HandleOnConstructionStateChange -= HandleOnConstructionStateChange;
				mBase = null;
			}
			for (int i = 0; i < mModules.Count; ++i)
			{
				mModules[i].OnIsPoweredChanged -= HandleOnIsPoweredChanged;
				mModules[i].OnStateChanged -= HandleOnModuleStateChanged;
			}
			mModules.Clear();
			mCTAs.Clear();
		}

		private void AddModule(ModuleController module)
		{
			if (module == null || mModules.Contains(module))
			{
				return;
			}
			mModules.Add(module);
			module.OnIsPoweredChanged += HandleOnIsPoweredChanged;
			module.OnStateChanged += HandleOnModuleStateChanged;
			mCTAUpdateRequested = true;
			if (OnModuleAdded != null)
			{
				OnModuleAdded(module);
			}
		}

		private void HandleOnNewBaseObject(BaseObjectController obj)
		{
			AddModule(obj as ModuleController);
		}

		private void HandleOnObjectRemoved(ObjectController obj)
		{
			ModuleController module = obj as ModuleController;
			if (module == null || !mModules.Remove(module))
			{
				return;
			}
			module.OnIsPoweredChanged -= HandleOnIsPoweredChanged;
			module.OnStateChanged -= HandleOnModuleStateChanged;
			List<string> cleared = new List<string>();
			foreach (KeyValuePair<string, Module> cta in mCTAs)
			{
				if (cta.Value != null && cta.Value.Controller == module)
				{
					cleared.Add(cta.Key);
				}
			}
			for (int i = 0; i < cleared.Count; ++i)
			{
				mCTAs.Remove(cleared[i]);
			}
			mCTAUpdateRequested = true;
			if (OnModuleRemoved != null)
			{
				OnModuleRemoved(module);
			}
		}

		/// <summary>
		/// A queue that starts work raises OnProcessCommence, one that ends raises
		/// OnProcessComplete.
		/// </summary>
		private void HandleOnConstructionStateChange()
		{
			bool commenced = false;
			bool completed = false;
			for (int i = 0; i < QUEUES.Length; ++i)
			{
				bool busy = !IsQueueEmpty(QUEUES[i]);
				if (busy && mBusyQueues.Add(QUEUES[i]))
				{
					commenced = true;
				}
				else if (!busy && mBusyQueues.Remove(QUEUES[i]))
				{
					completed = true;
				}
			}
			mCTAUpdateRequested = true;
			if (commenced && OnProcessCommence != null)
			{
				OnProcessCommence();
			}
			if (completed && OnProcessComplete != null)
			{
				OnProcessComplete();
			}
		}

		private void HandleOnIsPoweredChanged(bool powered)
		{
			mCTAUpdateRequested = true;
			if (powered && OnUnblocked != null)
			{
				OnUnblocked();
			}
		}

		private void HandleOnModuleStateChanged(string state)
		{
			mCTAUpdateRequested = true;
			if (state == "idle" && OnUnblocked != null)
			{
				OnUnblocked();
			}
		}
	}
}
