/*
 * Holds per-dialog load options: an optional layer override pairing a priority queue with a
 * sub-priority, tag and prefab overrides, and virtual hooks that subclasses override to veto,
 * observe or adjust a load; the base hooks do nothing or return true.
 */
namespace Lib.Engine.UIManagement
{
	using UnityEngine;
	using Lib.Core;

	public sealed class DialogInitLayerOverride : SyviTia
	{
		public DialogInitLayerOverride(int priorityQueue, int subPriority)
		{
			PriorityQueue = priorityQueue;
			SubPriority = subPriority;
		}
		/// <summary>
		/// Private setters fix both values once the constructor has run.
		/// </summary>
		public int PriorityQueue { get; private set; }
		public int SubPriority { get; private set; }
	}

	public abstract class DialogInitProperties : SyviTia
	{
		protected DialogInitProperties()
		{
		}


		/// <summary>
		/// Stays null unless assigned.
		/// </summary>
		private DialogInitLayerOverride mLayerOverride;

		public DialogInitLayerOverride DialogLayerOverride
		{
			get { return mLayerOverride; }
			set { mLayerOverride = value; }
		}

		private string mTagOverride = string.Empty;

		public string DialogTagOverride
		{
			get { return mTagOverride; }
			set { mTagOverride = value; }
		}

		private string mPrefabOverride = string.Empty;

		public string DialogPrefabOverride
		{
			get { return mPrefabOverride; }
			set { mPrefabOverride = value; }
		}

		public virtual void PreInit()
		{
		}

		public virtual bool CanLoadDialog()
		{
			return true;
		}

		public virtual void DialogWillBeQueued()
		{
		}

		/// <summary>
		/// A null or empty override falls back to the caller's path: with no override set, "X"
		/// comes back unchanged.
		/// </summary>
		public virtual string GetPrefabOverride(string prefab)
		{
			if (!string.IsNullOrEmpty(mPrefabOverride))
			{
				return mPrefabOverride;
			}
			return prefab;
		}

		public virtual bool PrefabReadyShouldContinueLoad()
		{
			return true;
		}

		public virtual void OnDialogLoaded(DialogController controller)
		{
		}
	}
}
