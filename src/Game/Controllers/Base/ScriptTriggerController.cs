/*
 * Runs tutorial script triggers keyed by string. It listens for dialog tags and context-menu
 * clicks, passes each candidate trigger through a per-code special condition and a tech-dependency
 * check, and asks Controller.BaseComms to start the first one that passes. Trigger state lives in
 * mTriggerContext under "<key>.state", where 0 means pending and 1 means completed, and the
 * running script id lives in CurrentContext under "activeId". Starting a trigger locks UI input
 * and schedules a timeout that unlocks it; the timer is dropped once a script id becomes active.
 * Dependency expressions are parsed into TechDepends trees, evaluated against the root "objects"
 * context, and their keys become context binds.
 */
using Lib.Core;
using System;
using System.Linq;
using Lib.Core.Process;
using Lib.Core.Utils;
using Game.Entity;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Logging;
using Game.Controllers.Interfaces;
using Game.UIControllers.ContextMenu;
using System.Text;

namespace Game.Controllers.Base
{
    public sealed class ScriptTriggerController : BaseObjectController, IBindable
    {
		#region Const/Static/LOG
		/// <summary>
		/// When this value is the event name in tokens[2], the event marks a completion and
		/// tokens[3] holds the trigger name.
		/// </summary>
		private const string SCRIPT_TRIGGER_COMPLETE = "stc";
		/// <summary>
		/// A non-empty value under this key means a script is running; a change to it is handled in
		/// OnBasePropertySet.
		/// </summary>
		private const string ACTIVE_SCRIPT_ID_CONTEXT = "activeId";

		// if the start tutorial event is never called (because ui is invalid or something), cancel the lock
		private const float START_SCRIPT_TIMEOUT = 2.0f;

		/// <summary>
		/// Gate called with the object involved, which is null for dialog-tag triggers; returning
		/// false stops that trigger from firing.
		/// </summary>
		private delegate bool CheckSpecialCondition(ObjectController targetObject);

		/// <summary>
		/// Ties a context menu button to a trigger, optionally restricted by object Kind and by
		/// "type.type" values; an empty restriction matches any object.
		/// </summary>
		struct ContextMenuButtonEvent
		{
			internal ContextMenuController.ContextButton ButtonType;
			internal string RequiredControllerTag;
			internal string[] RequiredControllerTypes;
			internal string TriggerKey;
		}

		/// <summary>
		/// Ties a trigger to a module category or to controller types. ShowOnModule includes it in
		/// module listings, and the last flag lets a button icon show without the module matching.
		/// </summary>
		struct ContextMenuBreadcrumb
		{
			internal string ModuleCategory;
			internal string[] RequiredControllerTypes;
			internal string TriggerKey;
			internal bool ShowOnModule;
			internal bool ContextMenuIconIgnoresModuleRestriction;
		}

		/// <summary>
		/// Parsed dependency expression: IsCompleted checks counters in the "objects" context, and
		/// GetBindString appends the same keys in brackets for binding.
		/// </summary>
		private abstract class TechDepends : SyviTia
		{
			internal abstract bool IsCompleted(Context objectContext);
			internal abstract StringBuilder GetBindString(StringBuilder builder);
		}

		private sealed class TechDependsAlwaysTrue : TechDepends
		{
			internal static readonly TechDependsAlwaysTrue Inst = new TechDependsAlwaysTrue();
			internal override bool IsCompleted(Context objectContext)
			{
				return true;
			}
			internal override StringBuilder GetBindString(StringBuilder builder)
			{
				return builder;
			}
		}

		private sealed class TechDependsAlwaysFalse : TechDepends
		{
			internal static readonly TechDependsAlwaysFalse Inst = new TechDependsAlwaysFalse();
			internal override bool IsCompleted(Context objectContext)
			{
				return false;
			}
			internal override StringBuilder GetBindString(StringBuilder builder)
			{
				return builder;
			}
		}

		/// <summary>
		/// A single dependency "X" becomes the key "X.cur" and completes when that integer exists
		/// and is above zero; for "LAB", a value of 2 completes, while 0 or a missing key fails.
		/// </summary>
		private sealed class TechDependsOne : TechDepends
		{
			private string mCondition;
			internal TechDependsOne(string depends)
			{
				DebugUtils.Assert(!String.IsNullOrEmpty(depends), "Dependency should not be null");
				mCondition = StringUtil.EmptyStringBuilder.Append(depends).Append(".cur").ToString();
			}
			internal override bool IsCompleted(Context objectContext)
			{
				int paramCount;
				return objectContext.TryGetValue(mCondition, out paramCount) && paramCount > 0;
			}
			internal override StringBuilder GetBindString(StringBuilder builder)
			{
				return builder.Append('[').Append(mCondition).Append(']');
			}
		}

		/// <summary>
		/// AND term: the expression is split on '&amp;', and each trimmed part gets ".cur". For "A
		/// &amp; B &amp;" this gives ["A.cur", "B.cur", ""], and it completes only when both
		/// counters are positive.
		/// </summary>
		private sealed class TechDependsAnd : TechDepends
		{
			private string[] mConditions;
			internal TechDependsAnd(string depends)
			{
				mConditions = depends.Split('&');
				StringBuilder builder = StringUtil.EmptyStringBuilder;
				for (int i = 0; i < mConditions.Length; i++)
				{
					string currentDepend = mConditions[i].Trim();
					if (!String.IsNullOrEmpty(currentDepend))
					{
						// The builder is reused for every part, so its length is reset first;
						// otherwise each key would carry the text of the previous ones.
						builder.Length = 0;
						mConditions[i] = builder.Append(currentDepend).Append(".cur").ToString();
					}
					else
					{
						mConditions[i] = String.Empty;
					}
				}
			}
			internal override bool IsCompleted(Context objectContext)
			{
				int conditionLength = mConditions.Length;
				for (int i = 0; i < conditionLength; i++)
				{
					// Empty entries are skipped, so an expression made only of separators counts
					// as completed.
					if (!String.IsNullOrEmpty(mConditions[i]))
					{
						int paramCount;
						if (!objectContext.TryGetValue(mConditions[i], out paramCount) || paramCount <= 0)
							return false;
					}
				}
				return true;
			}
			internal override StringBuilder GetBindString(StringBuilder builder)
			{
				foreach (string singleCond in mConditions)
				{
					if (!String.IsNullOrEmpty(singleCond))
					{
						builder.Append('[').Append(singleCond).Append(']');
					}
				}
				return builder;
			}
		}

		/// <summary>
		/// OR of terms split on '|', where each term is an AND or a single dependency. "A&amp;B |
		/// C" becomes [And(A,B), One(C)]. Empty terms become AlwaysFalse; if every term is empty,
		/// as with "" or "|", the whole set is replaced by a single AlwaysTrue.
		/// </summary>
		private sealed class TechDependsOr : TechDepends
		{
			private TechDepends[] mSubConditions;
			internal TechDependsOr(string depends)
			{
				string[] dependsSplit = depends.Split('|');

				int dependsSplitCount = dependsSplit.Length;
				mSubConditions = new TechDepends[dependsSplitCount];

				bool allTrueConditions = true;
				for (int i = 0; i < dependsSplitCount; i++)
				{
					string depend = dependsSplit[i].Trim();
					if (depend.Contains('&'))
					{
						mSubConditions[i] = new TechDependsAnd(depend);
						allTrueConditions = false;
					}
					else if (depend.Length == 0)
					{
						mSubConditions[i] = TechDependsAlwaysFalse.Inst;
					}
					else
					{
						mSubConditions[i] = new TechDependsOne(depend);
						allTrueConditions = false;
					}
				}

				if (allTrueConditions)
				{
					mSubConditions = new TechDepends[] { TechDependsAlwaysTrue.Inst };
				}
			}
			/// <summary>
			/// The first term that is complete makes the whole expression complete.
			/// </summary>
			internal override bool IsCompleted(Context objectContext)
			{
				int conditionLength = mSubConditions.Length;
				for (int i = 0; i < conditionLength; i++)
				{
					if (mSubConditions[i].IsCompleted(objectContext))
						return true;
				}
				return false;
			}
			/// <summary>
			/// Appends the keys of every term; the AlwaysTrue and AlwaysFalse terms add nothing.
			/// </summary>
			internal override StringBuilder GetBindString(StringBuilder builder)
			{
				foreach (TechDepends singleCond in mSubConditions)
				{
					builder = singleCond.GetBindString(builder);
				}
				return builder;
			}
		}
		#endregion

		/// <summary>
		/// Maps trigger codes to their gates. CheckSpecialConditions looks up trigger keys and
		/// breadcrumb codes in this table, and any code not in it passes.
		/// </summary>
		public ScriptTriggerController()
		{
			SpecialConditions = new Dictionary<string, CheckSpecialCondition>
			{
				{ "CS3", SpecialCond_CS3 },
				{ "RM2", SpecialCond_RM2 },
				{ "DA1", SpecialCond_DA1 },
				{ "WS1", SpecialCond_WS1 },
			};
		}

		/// <summary>
		/// Raised from DispatchEvent with the trigger name on every completion, for repeatable and
		/// non-repeatable triggers alike.
		/// </summary>
		public event Action<string> OnScriptTriggerComplete;

		public Context TriggerContext { get { return mTriggerContext; } }
		/// <summary>
		/// Empty when there is no context, the controller is disposed, or the key is missing or
		/// empty; otherwise the id of the running script.
		/// </summary>
		public string ActiveTrigger
		{
			get
			{
				if (CurrentContext == null || IsDisposed)
					return String.Empty;

				string current;
				if (!CurrentContext.TryGetValue(ACTIVE_SCRIPT_ID_CONTEXT, out current) || String.IsNullOrEmpty(current))
					return String.Empty;
				return current;
			}
		}

		public bool IsTriggerRunning
		{
			get { return !String.IsNullOrEmpty(ActiveTrigger); }
		}

		/// <summary>
		/// If the timeout is still scheduled, this controller set the UI lock, so the lock is
		/// released before the timer is unregistered. Nulling the context makes Trigger, Cancel and
		/// the pending checks bail out afterwards.
		/// </summary>
		public override void Dispose()
		{
			DisposeBinds();
			base.Dispose();

			if (mRevertLockedInput != null)
			{
				UICamera.LockUIInput = false;
			}
			SafeUnRegisterProcess(ref mRevertLockedInput);

			mUIManagerEvents = null;
			mTriggerContext = null;
			ClearEvents();
		}

		/// <summary>
		/// Handlers are removed first so that registering again does not attach them twice.
		/// </summary>
		private void RegisterToEvents()
		{
			ClearEvents();
			UIManager.Inst.OnDialogTagLoaded += OnUIEvent;

			if (Controller != null)
			{
				Controller.OnTutorialVersionRecieved += OnTutorialVersionReceived;
			}
		}

		private void ClearEvents()
		{
			UIManager.Inst.OnDialogTagLoaded -= OnUIEvent;

			if (Controller != null)
			{
				Controller.OnTutorialVersionRecieved -= OnTutorialVersionReceived;
			}
		}

		/// <summary>
		/// Triggers mapped to the loaded dialog tag are tried in list order with a null target
		/// object, stopping at the first one Trigger accepts.
		/// </summary>
		public void OnUIEvent(string tag)
		{
			List<string> triggers;
			if (mUIManagerEvents != null && mUIManagerEvents.TryGetValue(tag, out triggers) && triggers != null)
			{
				foreach (string trigger in triggers)
				{
					if (CheckSpecialConditions(trigger, null))
					{
						if (Trigger(trigger))
						{
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// The stored version is compared by IsTutorialValid against each trigger's version range.
		/// </summary>
		private void OnTutorialVersionReceived(int version)
		{
			mTutorialVersion = version;
		}

		/// <summary>
		/// tokens[2] selects the event, and anything else goes to the base class. A completed
		/// trigger whose "type.repeatable" is 0 or missing gets state 1, so Trigger refuses it from
		/// then on; repeatable triggers keep their state and can fire again.
		/// </summary>
		public override bool DispatchEvent(string[] tokens)
		{
			switch (tokens[2])
			{
				case SCRIPT_TRIGGER_COMPLETE:
					string triggerName = tokens[3];
					Context triggerContext = mTriggerContext.Exists(triggerName) as Context;
					if (triggerContext != null && triggerContext.GetValueOrElse("type.repeatable", 0) == 0)
					{
						mTriggerContext[triggerName + ".state"] = 1;
					}

					if (OnScriptTriggerComplete != null)
					{
						OnScriptTriggerComplete(triggerName);
					}
					return true;
			}
			return base.DispatchEvent(tokens);
		}

		public void OnContextMenuClick(ObjectController selectedObject, ContextMenuController.ContextButton buttonType)
		{
			if (mContextMenuEvents == null || mContextMenuEvents.Length == 0)
				return;

			// Without a selected object these stay null, so events restricted by tag or type do
			// not match.
			string objectKind = null;
			string objectType = null;

			if (selectedObject != null && selectedObject.CurrentContext != null)
			{
				objectKind = selectedObject.Kind;
				if (!selectedObject.CurrentContext.TryGetValue("type.type", out objectType))
				{
					objectType = null;
				}
			}

			foreach (ContextMenuButtonEvent contextMenuEvent in mContextMenuEvents)
			{
				if (contextMenuEvent.ButtonType == buttonType)
				{
					bool controllerTagMatches = String.IsNullOrEmpty(contextMenuEvent.RequiredControllerTag) || contextMenuEvent.RequiredControllerTag == objectKind;
					// A null or empty type list matches any object; otherwise the object's
					// "type.type" must be in the list.
					bool controllerTypesMatch = contextMenuEvent.RequiredControllerTypes == null || contextMenuEvent.RequiredControllerTypes.Length == 0 || contextMenuEvent.RequiredControllerTypes.Contains<string>(objectType);
					if (controllerTagMatches && controllerTypesMatch && CheckSpecialConditions(contextMenuEvent.TriggerKey, selectedObject))
					{
						if (Trigger(contextMenuEvent.TriggerKey))
						{
							break;
						}
					}
				}
			}
		}

		/// <summary>
		/// A key with no parsed dependency counts as completed.
		/// </summary>
		public bool HasCompletedTechDepends(string key)
		{
			TechDepends techDepends;

			if (mTriggerTechDepends != null && mTriggerTechDepends.TryGetValue(key, out techDepends))
			{
				return techDepends.IsCompleted(Context.Root.Get("objects"));
			}
			return true;
		}

		/// <summary>
		/// Reads a comma list from "&lt;key&gt;.type.visualDepends". Entries starting with "MIS_"
		/// must have state "visible" or "read" in the missions controller context; every other
		/// entry is a trigger key that must not be pending. Any failure returns false. An empty
		/// setting gives one empty entry, which is never pending, so it passes.
		/// </summary>
		public bool HasCompletedVisualDepends(string key)
		{
			bool hasCompleted = true;
			string visualDepends = mTriggerContext.GetValueOrElse(key + ".type.visualDepends", string.Empty);
			string[] visualDeps = visualDepends.Split(',');

			List<string> checkMissions = new List<string>();
			List<string> checkScripts = new List<string>();

			for (int i = 0; i < visualDeps.Length; i++)
			{
				if (visualDeps[i].StartsWith("MIS_"))
				{
					checkScripts.Add(visualDeps[i]);
				}
				else
				{
					checkMissions.Add(visualDeps[i]);
				}
			}

			if (checkMissions.Count > 0)
			{
				foreach (string visualDep in checkMissions)
				{
					if (IsTriggerPendingCompletion(visualDep))
					{
						hasCompleted = false;
						break;
					}
				}
			}

			if (checkScripts.Count > 0)
			{
				// The missions controller is looked up once the base view exists and is then
				// cached; while none is found, the "MIS_" entries are not checked and cannot fail.
				if (mMissionsController == null && RootView.Inst.BaseControl != null)
				{
					mMissionsController = RootView.Inst.BaseControl.FindFirstObj<MissionsController>();
				}

				if (mMissionsController != null)
				{
					foreach (string visualDep in checkScripts)
					{
						System.Object state = mMissionsController.CurrentContext.Exists(visualDep);
						string readState;
						Context missionContext = state as Context;
						if (missionContext == null || !missionContext.TryGetValue("state", out readState) || (readState != "visible" && readState != "read"))
						{
							hasCompleted = false;
							break;
						}
					}
				}
			}

			return hasCompleted;
		}

		/// <summary>
		/// True only when the state is exactly 0. A missing key, a disposed controller or a null
		/// context gives false, so IsTriggerCompleted treats unknown keys as completed.
		/// </summary>
		public bool IsTriggerPendingCompletion(string key)
		{
			int triggerState;
			if (!IsDisposed && !String.IsNullOrEmpty(key) && mTriggerContext != null && mTriggerContext.TryGetValue(key + ".state", out triggerState))
			{
				return triggerState == 0;
			}
			return false;
		}

		public bool IsTriggerCompleted(string key)
		{
			return !IsTriggerPendingCompletion(key);
		}

		/// <summary>
		/// Reads "minVersion" and "maxVersion" from the root "scriptTriggers.&lt;key&gt;". With min
		/// 2 and max 5, version 3 is valid and version 6 is not. The defaults, Int32.MaxValue and
		/// 0, make a trigger without them invalid for any version.
		/// </summary>
		public bool IsTutorialValid(string key)
		{
			Context triggerContext = Context.Root.Exists("scriptTriggers." + key) as Context;
			int minVersion = triggerContext.GetValueOrElse("minVersion", Int32.MaxValue);
			int maxVersion = triggerContext.GetValueOrElse("maxVersion", 0);

			bool isValid = minVersion <= mTutorialVersion && maxVersion >= mTutorialVersion;
			return isValid;
		}

		/// <summary>
		/// Checks run in order: controller alive, known key not completed, no script running, tech
		/// dependencies done, version valid. True means the request was sent, not that the script
		/// started, and callers stop their loops on true.
		/// </summary>
		public bool Trigger(string key)
		{
			int triggerState;

			if (IsDisposed || Controller == null || Controller.BaseComms == null || mTriggerContext == null)			
				return false;

			if (!mTriggerContext.TryGetValue(key + ".state", out triggerState) || triggerState == 1)
				return false;
			if (IsTriggerRunning)
				return false;
			if (!HasCompletedTechDepends(key))
				return false;
			if (!IsTutorialValid(key))
				return false;

			DebugUtils.Assert(!UICamera.LockUIInput, "UI Input is locked by something else before triggering a script");
			// Input is locked only when it is free. A previous timer is unregistered first so only
			// one timer is pending; if no script reports starting within two seconds,
			// OnStartScriptTimeout unlocks input.
			if (!UICamera.LockUIInput)
			{
				SafeUnRegisterProcess(ref mRevertLockedInput);
				UICamera.LockUIInput = true;
				mRevertLockedInput = new ScheduledCall(Call.Make(OnStartScriptTimeout), START_SCRIPT_TIMEOUT);
				Scheduler.Inst.Register(mRevertLockedInput);
			}

			log.Info("Requesting script trigger: ", key, ", UI Locked: ", UICamera.LockUIInput);
			Controller.BaseComms.Trigger(Id, key);

			return true;
		}

		/// <summary>
		/// The field is cleared here so that Dispose does not unlock input a second time.
		/// </summary>
		private void OnStartScriptTimeout()
		{
			log.Error("UI Has been locked, but a tutorial script never started, cancelling input lock");
			UICamera.LockUIInput = false;
			mRevertLockedInput = null;
		}

		/// <summary>
		/// A cancel is sent only for keys present in the trigger context; no local state changes
		/// here.
		/// </summary>
		public void Cancel(string key)
		{
			int triggerState;

			if (IsDisposed || Controller == null || Controller.BaseComms == null || mTriggerContext == null)
				return;

			if (!mTriggerContext.TryGetValue(key + ".state", out triggerState))
				return;

			Controller.BaseComms.CancelProcess(Id, key);
		}

		/// <summary>
		/// Collects, across all buttons, every pending breadcrumb marked ShowOnModule whose
		/// category or type matches the module, without duplicates. Returns null if the module
		/// lacks a category or type, or if nothing matches.
		/// </summary>
		public string[] GetModuleBreadcrumbScriptCodes(ModuleController controller)
		{
			string category, type;
			if (controller == null || controller.CurrentContext == null ||
				!controller.CurrentContext.TryGetValue("type.category", out category) ||
				!controller.CurrentContext.TryGetValue("type.type", out type) ||
				String.IsNullOrEmpty(category) || String.IsNullOrEmpty(type))
			{
				return null;
			}

			List<string> outData = null;
			foreach (KeyValuePair<string, ContextMenuBreadcrumb[]> iter in mContextMenuButtonBreadcrumbs)
				outData = GetAllScriptCodes(iter.Value, category, type, true, outData);

			if (outData == null)
				return null;
			return outData.ToArray();
		}

		/// <summary>
		/// Returns the first pending breadcrumb for the named button that matches the object's
		/// category or type, or that ignores the module restriction, provided it passes its special
		/// condition; otherwise null.
		/// </summary>
		public string GetContextMenuBreadcrumbScriptCode(ObjectController controller, string buttonName)
		{
			if (controller == null || String.IsNullOrEmpty(buttonName) || controller.CurrentContext == null)
				return null;

			ContextMenuBreadcrumb[] iconBreadcrumbs;
			if (mContextMenuButtonBreadcrumbs.TryGetValue(buttonName, out iconBreadcrumbs) && iconBreadcrumbs != null)
			{
				string category;
				string type;

				if (!controller.CurrentContext.TryGetValue("type.category", out category))
				{
					category = null;
				}

				if (!controller.CurrentContext.TryGetValue("type.type", out type))
				{
					type = null;
				}

				string scriptCode = GetScriptCode(iconBreadcrumbs, category, type, false);
				if (!String.IsNullOrEmpty(scriptCode) && CheckSpecialConditions(scriptCode, controller))
				{
					return scriptCode;
				}
			}
			return null;
		}

		/// <summary>
		/// Like the single-button lookup, but over all buttons with the module restriction forced,
		/// so ignore-flag breadcrumbs must match as well; the tech dependencies must also be
		/// complete.
		/// </summary>
		public bool HasActiveContextMenuBreadcrumb(ObjectController controller)
		{
			if (controller == null || controller.IsDisposed || controller.CurrentContext == null)
				return false;

			string category;
			if (!controller.CurrentContext.TryGetValue("type.category", out category))
			{
				category = null;
			}

			string type;
			if (!controller.CurrentContext.TryGetValue("type.type", out type))
			{
				type = null;
			}

			foreach (KeyValuePair<string, ContextMenuBreadcrumb[]> iter in mContextMenuButtonBreadcrumbs)
			{
				string scriptCode = GetScriptCode(iter.Value, category, type, false, true);
				if (!String.IsNullOrEmpty(scriptCode) && CheckSpecialConditions(scriptCode, controller) && HasCompletedTechDepends(scriptCode))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Scans every root "scriptTriggers" entry, and an entry whose
		/// "triggerOnContextMenuDisplay" equals the object's type.type or type.tag is tried,
		/// stopping at the first accepted trigger. The "N/A" default means entries without the
		/// setting only match an object whose type or tag is literally "N/A".
		/// </summary>
		public void TriggerMissionOnContextMenuDisplay(ObjectController controller)
		{
			Context triggers = Context.Root.Get("scriptTriggers");
			foreach (string triggerKey in triggers.Keys)
			{
				Context triggerContext = triggers.Get(triggerKey);
				string key = triggerContext.GetValueOrElse("triggerOnContextMenuDisplay", "N/A");
				if (controller != null && controller.CurrentContext != null)
				{
					if (controller.CurrentContext.GetValueOrElse("type.type", string.Empty) == key || controller.CurrentContext.GetValueOrElse("type.tag", string.Empty) == key)
					{
						if (CheckSpecialConditions(triggerKey, controller))
						{
							if (Trigger(triggerKey))
							{
								break;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns the first match in array order, considering only pending breadcrumbs, and for
		/// module queries only those with ShowOnModule. A match needs an equal category or the type
		/// listed in RequiredControllerTypes; the ignore flag short-cuts this only for non-module
		/// queries without a forced restriction.
		/// </summary>
		private string GetScriptCode(ContextMenuBreadcrumb[] breadcrumbs, string moduleCategory, string moduleType, bool isModuleBreadcrumb, bool forceModuleRestriction = false)
		{
			foreach (ContextMenuBreadcrumb breadcrumb in breadcrumbs)
			{
				if (!isModuleBreadcrumb || breadcrumb.ShowOnModule)
				{
					if (IsTriggerPendingCompletion(breadcrumb.TriggerKey))
					{
						if (!isModuleBreadcrumb && breadcrumb.ContextMenuIconIgnoresModuleRestriction && !forceModuleRestriction)
						{
							return breadcrumb.TriggerKey;
						}
						else if ((!String.IsNullOrEmpty(breadcrumb.ModuleCategory) && breadcrumb.ModuleCategory == moduleCategory) || (!String.IsNullOrEmpty(moduleType) && breadcrumb.RequiredControllerTypes != null && breadcrumb.RequiredControllerTypes.Contains(moduleType)))
						{
							return breadcrumb.TriggerKey;
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Same filter as GetScriptCode without a forced restriction, but it collects every match.
		/// outData is created on first use and passed back in, so results accumulate across the
		/// breadcrumb arrays.
		/// </summary>
		private List<string> GetAllScriptCodes(ContextMenuBreadcrumb[] breadcrumbs, string moduleCategory, string moduleType, bool isModuleBreadcrumb, List<string> outData = null)
		{
			foreach (ContextMenuBreadcrumb breadcrumb in breadcrumbs)
			{
				if (!isModuleBreadcrumb || breadcrumb.ShowOnModule)
				{
					if (IsTriggerPendingCompletion(breadcrumb.TriggerKey))
					{
						if (!isModuleBreadcrumb && breadcrumb.ContextMenuIconIgnoresModuleRestriction)
						{
							if (outData == null)
								outData = new List<string>();
							if (!outData.Contains(breadcrumb.TriggerKey))
								outData.Add(breadcrumb.TriggerKey);
						}
						else if ((!String.IsNullOrEmpty(breadcrumb.ModuleCategory) && breadcrumb.ModuleCategory == moduleCategory) || (!String.IsNullOrEmpty(moduleType) && breadcrumb.RequiredControllerTypes != null && breadcrumb.RequiredControllerTypes.Contains(moduleType)))
						{
							if (outData == null)
								outData = new List<string>();
							if (!outData.Contains(breadcrumb.TriggerKey))
								outData.Add(breadcrumb.TriggerKey);
						}
					}
				}
			}
			return outData;
		}

		/// <summary>
		/// When "activeId" changes, an empty value means the script ended and RootView is notified.
		/// A set value means the script started, so the timeout is dropped and the lock is left to
		/// the script.
		/// </summary>
		public override void OnBasePropertySet(string name, object value)
		{
			if (name == ACTIVE_SCRIPT_ID_CONTEXT)
			{
				if (!IsTriggerRunning)
					RootView.Inst.OnScriptTriggerCompleted();
				else
					SafeUnRegisterProcess(ref mRevertLockedInput);
			}

			base.OnBasePropertySet(name, value);
		}

		/// <summary>
		/// For each trigger with a parsed dependency and its own sub-context, writes "techComplete"
		/// as 1 or 0 from the current "objects" values.
		/// </summary>
		public void UpdateBind()
		{
			Context objectContext = Context.Root.Get("objects");
			if (mTriggerTechDepends != null && mTriggerContext != null)
			{
				foreach (var triggerDepend in mTriggerTechDepends)
				{
					Context triggerContext = mTriggerContext.Exists(triggerDepend.Key) as Context;
					if (triggerContext != null && triggerDepend.Value != null)
					{
						triggerContext["techComplete"] = triggerDepend.Value.IsCompleted(objectContext) ? 1 : 0;
					}
				}
			}
		}

		/// <summary>
		/// Old binds are removed first so they do not pile up; the new binds cover the "objects"
		/// keys produced by GetBindString.
		/// </summary>
		public void RecreateBinds()
		{
			DisposeBinds();
			Context.SetContextBinds(ref mBinds, this, Context.Root, "objects", GetBindString());
		}

		/// <summary>
		/// Produces concatenated keys, for example "[A.cur][B.cur][C.cur]" for "A&amp;B|C".
		/// </summary>
		private string GetBindString()
		{
			StringBuilder builder = StringUtil.EmptyStringBuilder;
			if (mTriggerTechDepends != null)
			{
				foreach (TechDepends techDepend in mTriggerTechDepends.Values)
				{
					if (techDepend != null)
						builder = techDepend.GetBindString(builder);
				}
			}
			return builder.ToString();
		}

		private void DisposeBinds()
		{
			Context.RemoveContextBinds(ref mBinds, this);
		}

		/// <summary>
		/// A code missing from the table, or mapped to a null delegate, passes.
		/// </summary>
		public bool CheckSpecialConditions(string code, ObjectController targetObject)
		{
			CheckSpecialCondition specialCond;
			if (SpecialConditions.TryGetValue(code, out specialCond) && specialCond != null)
				return specialCond(targetObject);
			return true; // just auto-approve if there's no code-based condition
		}

		/// <summary>
		/// Needs a module with equipment, and fails when the build queue's edit type is not "none"
		/// or its build type is the listed one. Slot "DC_00" decides: it passes unless its
		/// component has the listed type. Slots lacking a component, context or id are skipped, and
		/// with no such slot the check passes.
		/// </summary>
		private bool SpecialCond_RM2(ObjectController targetObject)
		{
			ModuleController mod = targetObject as ModuleController;
			if (Controller == null || IsDisposed || mod == null || mod.IsDisposed || mod.EquipedComponents == null)
				return false;

			Context buildqueues = Context.Root.Get("buildqueues");
			if (buildqueues.GetValueOrElse("edit.type", string.Empty) != "none" || buildqueues.GetValueOrElse("build.type", string.Empty) == "MOD_REB_DEF_01")
				return false;

			foreach (EquipedComponent slot in mod.EquipedComponents)
			{
				if (slot.Component == null || slot.Component.CurrentContext == null || String.IsNullOrEmpty(slot.SlotId))
					continue;

				if (slot.SlotId == "DC_00")
				{
					string componentType = slot.Component.CurrentContext.GetValueOrElse("type.type", string.Empty);
					return componentType != "WEA_REB_MOD_GRA_01_01";
				}
			}

			return true;
		}

		/// <summary>
		/// First a side effect: outside the named dialog, with CS3 dependencies done, CS2 at state
		/// 1, CS3 at state 0 and no script running, the template hull is cleared. Then it passes if
		/// no hull of the listed type is found, or if that hull has a slot id starting with "LB_0".
		/// </summary>
		private bool SpecialCond_CS3(ObjectController targetObject)
		{
			if (Controller == null || IsDisposed)
				return false;

			string dialogTag = UIManager.Inst.CurrentOpenDialog;
			if (dialogTag != "Ship Factory" && !IsDisposed && Controller != null && Controller.BaseComms != null && HasCompletedTechDepends("CS3") && mTriggerContext != null)
			{
				int state;
				if (mTriggerContext.TryGetValue("CS2.state", out state) && state == 1 && mTriggerContext.TryGetValue("CS3.state", out state) && state == 0 && !IsTriggerRunning)
				{
					Controller.BaseComms.ClearTemplateHull("HUL_REB_LBR_MET_02");
				}
			}

			var ship = Controller.FindHullType("HUL_REB_LBR_MET_02", true);
			if (ship == null)
			{
				return true;
			}

			foreach (EquipedComponent slot in ship.Equipment)
			{
				if (String.IsNullOrEmpty(slot.SlotId) || !slot.SlotId.StartsWith("LB_0"))
					continue;
				if (slot.SlotId.StartsWith("LB_0"))
					return true;
			}

			return false;
		}

		/// <summary>
		/// Fails when disposed, without a controller, or when the current view is set and is not a
		/// BaseView. Otherwise it passes for a node whose "depleted" is 1, or when mission
		/// "MIS_CON_RES_07" is "visible" or "read".
		/// </summary>
		private bool SpecialCond_DA1(ObjectController targetObject)
		{
			BonusNodeController depletedNode = targetObject as BonusNodeController;
			if (Controller == null || IsDisposed || (RootView.Inst.CurrentView != null && !(RootView.Inst.CurrentView is BaseView)))
			{
				return false;
			}

			if (depletedNode != null && !depletedNode.IsDisposed && depletedNode.CurrentContext.GetValueOrElse("depleted", 0) == 1)
			{
				return true;
			}
			MissionsController missions = null;
			if (RootView.Inst.BaseControl != null)
			{
				missions = RootView.Inst.BaseControl.FindFirstObj<MissionsController>();
			}
			string CON_RES_07State = missions != null ? missions.GetActiveMissionState("MIS_CON_RES_07") : null;

			if (missions != null && !missions.IsDisposed)
			{
				if (CON_RES_07State == "visible" || CON_RES_07State == "read")
				{
					return true;
				}
			}

			return false;
		}

		private bool SpecialCond_WS1(ObjectController targetObject)
		{
			// Without a base view there are no mystery boxes to inspect.
			if (RootView.Inst.BaseControl == null)
				return false;
			// Passes as soon as any mystery box in the base has type "BOX_MISS_01".
			IEnumerable<MysteryBoxController> mysteryBoxControllers = RootView.Inst.BaseControl.FindAllObjectsOf<MysteryBoxController>();
			foreach (MysteryBoxController control in mysteryBoxControllers)
			{
				string boxType = control.CurrentContext.GetValueOrElse("type", string.Empty);

				if (boxType == "BOX_MISS_01")
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Button rules checked by OnContextMenuClick; when null or empty, clicks trigger nothing.
		/// </summary>
		private ContextMenuButtonEvent[] mContextMenuEvents;
		/// <summary>
		/// Set only when this controller locked UI input; Dispose uses it to know whether to
		/// unlock.
		/// </summary>
		private Lib.Engine.Event.ScheduledCall mRevertLockedInput;

		private MissionsController mMissionsController;

		/// <summary>
		/// Set by the controller's tutorial version event and 0 until that event arrives.
		/// </summary>
		private int mTutorialVersion;
		/// <summary>
		/// Per-trigger tree holding "&lt;key&gt;.state", "&lt;key&gt;.type.*" settings and the
		/// "techComplete" value written by UpdateBind.
		/// </summary>
		private Context mTriggerContext;

		private Dictionary<string, CheckSpecialCondition> SpecialConditions;
		/// <summary>
		/// Dialog tag mapped to candidate trigger keys, tried in order.
		/// </summary>
		private Dictionary<string, List<string>> mUIManagerEvents;
		/// <summary>
		/// Button name mapped to its breadcrumbs, searched in array order.
		/// </summary>
		private Dictionary<string, ContextMenuBreadcrumb[]> mContextMenuButtonBreadcrumbs;
		/// <summary>
		/// Trigger key mapped to its parsed dependency; a key missing here counts as completed.
		/// </summary>
		private Dictionary<string, TechDepends> mTriggerTechDepends;
		private IBind[] mBinds;

		private static Logger log = Log.GetLoggerForClass(typeof(ScriptTriggerController));
	}
}
