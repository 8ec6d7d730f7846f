/*
 * Coordinates every dialog and toast on screen. Dialogs are prefab-backed packages held in
 * DialogQueue layers, kept sorted by ascending Priority, and a lower number counts as more
 * important. QueueDialog buffers requests until OnGameReady, then wraps each one in a
 * DialogPackage and either opens it at once or leaves it waiting. Opening starts an asynchronous
 * DataManager load that ends in OnDialogLoaded, which instantiates the prefab under the queue's
 * Layer and publishes the fullscreen tag. Closing ends in SearchForNextDialogAndOpenIfNotHidden,
 * which restores or opens the next waiting dialog or, failing that, brings back the HUD and
 * toasts. Toasts go through a separate one-at-a-time pipeline that pauses while a fullscreen
 * dialog or the loading screen is showing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Game;
using Game.Entity;
using Game.UIControllers.Toasts;
using Game.UIControllers.Toasts.BattleResultToast;
using Lib.Core.Data;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement.Registration;
using UnityEngine;

namespace Lib.Engine.UIManagement
{
    /// <summary>
    /// Other code reaches the manager through Singleton&lt;UIManager&gt;.Inst, as
    /// CurrentBattleToast does. The constructor only leaves the game marked as not ready.
    /// </summary>
    public class UIManager : Singleton<UIManager>
    {
        /// <summary>
        /// Key in Context.Root that holds the tag of the fullscreen dialog last loaded or restored.
        /// SetHUDVisible resets it to an empty string.
        /// </summary>
        public const string OPEN_DIALOG_PATH = "dialog.currentOpenDialog";
        static readonly Logger log = Log.GetLoggerForClass(typeof(UIManager));
        /// <summary>
        /// Every QueueSimpleToast request loads this prefab and then plays the caller's
        /// toastAnimation on it.
        /// </summary>
        public const string DefaultToastLocation = "UIAssets/Prefabs/Toasts/DefaultToast.prefab";

        public static int DIALOG_WIDTH = 1024;
        public static int DIALOG_HEIGHT = 768;

        /// <summary>
        /// Raised at the end of OnDialogLoaded with the package tag, for dialogs on any layer,
        /// after depths are adjusted and debug queues are pushed to the front.
        /// </summary>
        public event UIManagerOnDialogTagLoadedDelegate OnDialogTagLoaded;

        /// <summary>
        /// While false, the five-argument QueueDialog buffers its requests and QueueToast drops its
        /// requests. QueueSimpleToast does not check this flag.
        /// </summary>
        bool mIsGameReady;
        public bool IsInitialised => mIsGameReady;

        /// <summary>
        /// When on, QueueDialog drops any request aimed at a user-spawned dialog layer. Other
        /// layers are unaffected.
        /// </summary>
        bool mServerSpamProtectionOn;

        public bool ServerSpamProtectionOn { set { mServerSpamProtectionOn = value; } }

        GameObject mUIRoot;

        public GameObject UIRoot { get { return mUIRoot; } }

        /// <summary>
        /// Resolves DialogInitProperties types to loaders that supply the tag, prefab, priority and
        /// load callback. If it is null, the typed QueueDialog refuses to queue, and
        /// CloseDialogWithInitData calls through it.
        /// </summary>
        DialogRegistration mDialogRegistration;

        /// <summary>
        /// Read only by DebugUIManagerStatus. DEBUGToggleLogging changes it at runtime.
        /// </summary>
        bool DEBUGGING_MANAGER = false;

        /// <summary>
        /// AddQueue keeps this list sorted by ascending Priority. Loops that return on the first
        /// match therefore give the most important layer precedence, as in ProcessInput,
        /// IsPackageHighestPriority and the depth offsets computed in QueueDialog.
        /// </summary>
        List<DialogQueue> mDialogQueues = new List<DialogQueue>();

        /// <summary>
        /// Mirrors Context.Root[OPEN_DIALOG_PATH] so callers can read the fullscreen tag without
        /// the context.
        /// </summary>
        string mCurrentOpenDialog = string.Empty;

        /// <summary>
        /// Receives the fullscreen dialog tag when one loads or is restored. When SetHUDVisible
        /// clears the tag, it receives the name of the RootView view type instead.
        /// </summary>
        public Call<string> OnDialogTagChanged;

        public string CurrentOpenDialog { get { return mCurrentOpenDialog; } }

        /// <summary>
        /// Tags whose prefab load has started but whose OnDialogLoaded has not yet run. List.Remove
        /// drops one matching entry per completed or cancelled load.
        /// </summary>
        List<string> mDialogsLoading = new List<string>();

        /// <summary>
        /// Holds QueueDialog arguments received before OnGameReady. OnGameReady replays them once
        /// and then sets this list to null, so it is only valid while mIsGameReady is false.
        /// </summary>
        List<PendingQueueCall> mGameReadyPendingCalls = new List<PendingQueueCall>();

        /// <summary>
        /// Prefab cache keyed by prefab name; OnDisconnect empties it. A destroyed Unity object
        /// compares equal to null, so a stale entry counts as a miss and is reloaded.
        /// </summary>
        Dictionary<string, GameObject> mCachedCommonPrefabs = new Dictionary<string, GameObject>();

        public UIManager()
        {
            mIsGameReady = false;
        }

        #region Loading State

        /// <summary>
        /// Sets the root that DisableUI and EnableUI toggle, and the registration that the typed
        /// QueueDialog and CloseDialogWithInitData use.
        /// </summary>
        public void Init(GameObject root, DialogRegistration uiRegistration)
        {
            mUIRoot = root;
            mDialogRegistration = uiRegistration;
            if (mDialogRegistration != null)
            {
                mDialogRegistration = uiRegistration;
            }
        }

        /// <summary>
        /// On a cache hit the callback runs synchronously. On a miss the prefab name and callback
        /// travel with the load into OnCachedCommonPrefabLoaded. Two misses for the same name
        /// before the first load finishes start two loads, and the later result overwrites the
        /// cache entry.
        /// </summary>
        public void LoadCachedCommonPrefab(string prefabName, Call<GameObject> callback)
        {
            GameObject prefab;
            if (mCachedCommonPrefabs.TryGetValue(prefabName, out prefab) && prefab != null)
            {
                callback.Process(prefab);
            }
            else
            {
                DataManager.Inst.Load(prefabName, Call<object>.Make<string, Call<GameObject>>(OnCachedCommonPrefabLoaded, prefabName, callback));
            }
        }

        /// <summary>
        /// If the loaded object is not a GameObject, the result is only logged and reported
        /// remotely. The callback is never invoked and nothing is cached.
        /// </summary>
        void OnCachedCommonPrefabLoaded(object obj, string prefabName, Call<GameObject> callback)
        {
            GameObject prefab = obj as GameObject;
            if (prefab == null)
            {
                log.Info("Invalid object type for common prefab '", prefabName, "'. Expected: GameObject, Got: ", (obj == null ? "null" : obj.GetType().Name));
                log.Remote("ERROR.UIManager.OnCachedCommonPrefabLoaded", "Invalid object type for common prefab: ", prefabName);
                return;
            }
            mCachedCommonPrefabs[prefabName] = prefab;
            callback.Process(prefab);
        }

        /// <summary>
        /// Disable View. Should only be used by functions dealing with window focus change.
        /// </summary>
        public void DisableUI()
        {
            // Does nothing before Init has supplied a root. The dialog queues and toast state stay
            // as they are; only the root's active flag changes.
            if (mUIRoot != null)
            {
                NGUITools.SetActive(mUIRoot, false);
            }
        }

        /// <summary>
        /// Enable View. Should only be used by functions dealing with window focus change.
        /// </summary>
        public void EnableUI()
        {
            if (mUIRoot != null)
            {
                NGUITools.SetActive(mUIRoot, true);
            }
        }

        /// <summary>
        /// Runs only once, because the flag check makes later calls return immediately. The loading
        /// icon load starts before any buffered dialog is replayed.
        /// </summary>
        public void OnGameReady()
        {
            if (mIsGameReady)
            {
                return;
            }

            // preload loading icon
            InitLoadingIcon();

            // now allow opening
            mIsGameReady = true;

            // Reports full progress (1.0) for this loading item when a loading screen exists.
            if (Game.Game.Inst.LoadingScreen != null)
            {
                Game.Game.Inst.LoadingScreen.ItemFinishedLoading(1.0f);
            }

            // The flag is already true here, so each replayed QueueDialog call takes the normal
            // path. If the flag were set after this loop, each replayed call would try to add to
            // the list that was just set to null. Replay keeps the original call order.
            List<PendingQueueCall> pendingCalls = mGameReadyPendingCalls;
            int count = pendingCalls.Count;
            mGameReadyPendingCalls = null;

            for (int i = 0; i < count; i++)
            {
                PendingQueueCall call = pendingCalls[i];
                QueueDialog(call.Tag, call.Path, call.OnLoad, call.PriorityQueue, call.SubPriority);
            }
        }

        /// <summary>
        /// Closes everything except HUD, debug and ImmuneToViewSwitchClosure queues, then re-shows
        /// the HUD and resumes toasts through CloseAll.
        /// </summary>
        public void LockView()
        {
            CloseAll();
        }

        public void UnlockView()
        {
            
        }

        #endregion

        /// <summary>
        /// The list is re-sorted after every add. List.Sort is not stable, so two queues with the
        /// same Priority can end up in either order, and FindQueueWithPriority returns whichever
        /// comes first.
        /// </summary>
        public void AddQueue(DialogQueue queue)
        {
            mDialogQueues.Add(queue);
            SortQueuesByPriority();
        }

        private void SortQueuesByPriority()
        {
            mDialogQueues.Sort((DialogQueue d1, DialogQueue d2) => { return d1.Priority.CompareTo(d2.Priority); });
        }

        /// <summary>
        /// Toasts are cleared first and then every queue except debug layers is closed, HUD layers
        /// included. Emptying the prefab cache makes common prefabs load fresh on the next use.
        /// </summary>
        public void OnDisconnect()
        {
            ClearToasts();
            CloseAll(true);
            mCachedCommonPrefabs.Clear();
        }

        /// <summary>
        /// Debug layers are never closed. HUD and ImmuneToViewSwitchClosure queues close only when
        /// includingHUD is true. Game objects are re-shown only if no fullscreen queue still holds
        /// dialogs.
        /// </summary>
        public void CloseAll(bool includingHUD = false)
        {
            for (int i = 0; i < mDialogQueues.Count; i++)
            {
                if (!mDialogQueues[i].IsDebugLayer)
                {
                    if (includingHUD || (!mDialogQueues[i].IsHUDLayer && !mDialogQueues[i].ImmuneToViewSwitchClosure))
                    {
                        mDialogQueues[i].CloseAllDialogs();
                    }
                }
            }
            ShowGameObjects(true);

            // On the disconnect path (includingHUD true) the HUD stays hidden and no toast is
            // started, because ClearToasts has just emptied the toast queue.
            if (!includingHUD)
            {
                SetHUDVisible();
                PlayNextToast();
            }
        }

        /// <summary>
        /// Asks the queues in priority order to close the dialog. The loop stops at the first queue
        /// that reports success.
        /// </summary>
        public void CloseDialog(DialogController dialog)
        {
            bool found = false;
            // found is assigned in the loop's increment step, so it is tested after each queue's
            // CloseDialog call. For example, if queue 0 returns false and queue 1 returns true,
            // the loop stops with i = 2.
            for (int i = 0; !found && i < mDialogQueues.Count; found = mDialogQueues[i].CloseDialog(dialog), i++) ;

            // A dialog that no queue owns is logged and its GameObject destroyed directly, so it
            // is not left on screen.
            if (!found)
            {
                log.Error("Tried to close a dialog that is not in the manager");
                UnityEngine.Object.Destroy(dialog.gameObject);
                dialog = null;
            }
            // Closing may uncover a waiting dialog, and the search opens or restores it.
            // ShowGameObjects(true) then brings back world objects only if no fullscreen queue
            // still holds dialogs.
            SearchForNextDialogAndOpenIfNotHidden();
            
            ShowGameObjects(true);
        }

        /// <summary>
        /// Processes the input for all queues.
        /// </summary>
        /// <param name="action">Action.</param>
        public bool ProcessInput(int action)
        {
            // Queues receive the input in ascending Priority order, and the first queue whose
            // ProcessInput returns true consumes it, so later queues never see that action.
            for (int i = 0; i < mDialogQueues.Count; i++)
            {
                if (mDialogQueues[i].ProcessInput(action))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Closes the current visible fullscreen dialog. Currently this is only used for mobile device to close the dialog using the back button
        /// </summary>
        /// <returns><c>true</c>, if current visible full screen dialog was closed, <c>false</c> otherwise.</returns>
        public bool CloseCurrentVisibleFullscreenDialog()
        {
            // Any queue that is neither HUD nor debug counts here, fullscreen or not. The first
            // such queue with an open dialog decides the result. If that dialog is missing or not
            // dismissable, the method still returns true, so the back press is consumed without
            // closing anything.
            if (mDialogQueues == null)
            {
                return false;
            }

            for (int i = 0; i < mDialogQueues.Count; i++)
            {
                if (!mDialogQueues[i].IsHUDLayer && !mDialogQueues[i].IsDebugLayer)
                {
                    DialogPackage p = mDialogQueues[i].GetFirstOpenDialogInQueue();
                    if (p != null)
                    {
                        if (p.Dialog != null && p.Dialog.IsDismissable)
                        {
                            log.Info("Closing Current Dialog via BACK");
                            p.Dialog.BackButtonClose();
                            return true;
                        }
                        return true;
                    }
                }
            }

            return false;
        }


        /// <summary>
        /// Gets the current dialog tag.
        /// </summary>
        /// <returns>The tag.</returns>
        public string GetCurrentVisibleFullscreenDialogTag()
        {
            // Follows the same rule as CloseCurrentVisibleFullscreenDialog. It returns the tag of
            // the first open package in the most important non-HUD, non-debug queue, or an empty
            // string when none is open.
            if (mDialogQueues == null)
            {
                return string.Empty;
            }

            for (int i = 0; i < mDialogQueues.Count; i++)
            {
                if (!mDialogQueues[i].IsHUDLayer && !mDialogQueues[i].IsDebugLayer)
                {

                    DialogPackage p = mDialogQueues[i].GetFirstOpenDialogInQueue();
                    if (p != null)
                    {
                        return p.Tag;
                    }
                }
            }
            return string.Empty;
        }


        /// <summary>
        /// Searches for any open dialog of type T
        /// If it exists, will return reference
        /// Otherwise will reutnr null
        /// </summary>
        /// <typeparam name="T">The 1st type parameter.</typeparam>
        public T GetOpenDialogOfType<T>() where T : DialogController
        {
            // HUD and debug queues are searched too, in ascending Priority order, and the first
            // match wins.
            for (int i = 0; i < mDialogQueues.Count; i++)
            {
                T dlg = mDialogQueues[i].GetOpenDialogOfType<T>();
                if (dlg != null)
                {
                    return dlg;
                }
            }

            return null;
        }

        /// <summary>
        /// Walks the non-HUD, non-debug queues from most to least important until one of them
        /// yields a dialog. Afterwards, if nothing fullscreen was found, it reveals the hideable
        /// HUD, the HUD layers and the toasts.
        /// </summary>
        private void SearchForNextDialogAndOpenIfNotHidden()
        {
            // Nothing is reopened once the game has quit.
            if (Game.Game.GameHasQuit)
            {
                return;
            }
            bool isFullScreen = false;
            bool loadableDialogFound = false;
            bool isFullscreenDialogOpen = false;
            // isFullscreenDialogOpen only reflects the queues visited before the loop stops, so
            // less important fullscreen queues behind the stopping point are never inspected.
            for (int i = 0; !loadableDialogFound && i < mDialogQueues.Count; i++)
            {
                DialogQueue queue = mDialogQueues[i];
                if (queue.IsHUDLayer || queue.IsDebugLayer)
                {
                    continue;
                }
                if (queue.IsFullScreen && queue.DialogCount > 0)
                {
                    isFullscreenDialogOpen = true;
                }

                // When RestoreNextDialog reports QUEUESTATE_OPENNEXT, the search stops at this
                // queue and nothing is loaded from it here.
                int result = queue.RestoreNextDialog();
                loadableDialogFound = result == DialogQueue.QUEUESTATE_OPENNEXT;

                // Otherwise a queue that holds packages stops the search. Its next package is
                // opened only if it is not already open. An empty queue lets the search fall
                // through to the next, less important queue.
                if (!loadableDialogFound)
                {
                    // Just a normal dialog we can load
                    if (queue.DialogCount > 0)
                    {
                        if (!queue.GetNextDialogInQueue().IsOpen)
                        {
                            OpenNextDialogInQueue(queue);
                            // isFullScreen is set only when a dialog is actually opened here. If
                            // the next package was already open, it stays false, and the HUD is
                            // then held back only by isFullscreenDialogOpen.
                            isFullScreen = queue.IsFullScreen;
                        }
                        loadableDialogFound = true;
                        continue;
                    }

                    // No dialog in the queue, let it load from below
                    continue;
                }
                else
                {
                    // Fullscreen dialog is loaded, no other fullscreen dialogs can open
                    isFullScreen = queue.IsFullScreen;
                    // Only a fullscreen queue republishes the open-dialog tag on restore. A
                    // restored non-fullscreen dialog leaves the tag unchanged.
                    if (isFullScreen)
                    {
                        DialogPackage currentOpenFullscreen = queue.GetCurrentOpenFullscreenPackage();

                        if (currentOpenFullscreen != null)
                        {
                            Context.Root[OPEN_DIALOG_PATH] = currentOpenFullscreen.Tag;
                            mCurrentOpenDialog = currentOpenFullscreen.Tag;
                            if (OnDialogTagChanged != null)
                            {
                                OnDialogTagChanged.Process(currentOpenFullscreen.Tag);
                            }
                        }

                    }
                }
            }
            // Example: with queues 45 (empty) and 50 (fullscreen, one closed package waiting),
            // queue 45 falls through. Queue 50 sets isFullscreenDialogOpen, opens its package and
            // sets isFullScreen, so the HUD stays hidden. If both queues were empty, the HUD would
            // be shown and toasts resumed.
            if (!loadableDialogFound || !isFullScreen)
            {
                if (!isFullscreenDialogOpen)
                {
                    HideConcealableHUDLayerDialogs(false);
                    SetHUDVisible();
                    PlayNextToast();
                }
            }
        }

        /// <summary>
        /// Starts the asynchronous load of the queue's next package, which then finishes in
        /// OnDialogLoaded. A package that is already loaded is only warned about, with the stack
        /// trace, and skipped.
        /// </summary>
        private void OpenNextDialogInQueue(DialogQueue queue)
        {
            DebugUtils.Assert(queue.Layer != null, "Attempting to open a dialog in queue[priority = " + queue.Priority + "] with a null Layer.");

            var nextDialogPackage = queue.GetNextDialogInQueue();
            if (nextDialogPackage.HasBeenLoaded)
            {
                log.Warn("Attempting to load a dialog that is already loaded: ", nextDialogPackage.Tag, "\n ", Environment.StackTrace);
                return;
            }
            // A dialog opening pre-empts toasts. The current toast is closed and any toast still
            // loading is abandoned; toasts waiting in the queue are kept.
            ClearCurrentToast();
            nextDialogPackage.OnOpenDialog();
            mDialogsLoading.Add(nextDialogPackage.Tag);
            // The queue and package are passed through the load so that OnDialogLoaded can parent
            // the prefab under queue.Layer and bind it to this package.
            DataManager.Inst.Load(nextDialogPackage.Path, OnDialogLoaded, queue, nextDialogPackage);

            // Hides lower dialogs inside the same queue and the open dialogs of every queue with a
            // larger Priority number. Queues with smaller numbers are left alone.
            if (queue.DialogsHideLowerPriorityDialogs)
            {
                queue.HideLowerPriorityDialogs();
                for (int i = 0; i < mDialogQueues.Count; i++)
                {
                    DialogQueue q = mDialogQueues[i];
                    if (q.Priority > queue.Priority)
                    {
                        q.HideOpenDialogs();
                    }
                }
            }

            // Any non-HUD dialog conceals the hideable HUD layers.
            // SearchForNextDialogAndOpenIfNotHidden reveals them again later.
            if (!queue.IsHUDLayer)
            {
                HideConcealableHUDLayerDialogs(true);
            }

        }

        /// <summary>
        /// The tag is removed from the loading list before the disposed check. A load that was
        /// cancelled or disposed therefore never leaves a stale entry, yet still creates no
        /// instance.
        /// </summary>
        private void OnDialogLoaded(object obj, DialogQueue queue, DialogPackage package)
        {

            if (package != null && !string.IsNullOrEmpty(package.Tag) && mDialogsLoading != null)
            {
                mDialogsLoading.Remove(package.Tag);
            }
            if (package == null || package.IsDisposed )
                return;

            log.Info("Dialog package: ", package.Tag, " loaded. (", package.Path, ")");

            DebugUtils.Assert(!(obj == null), "Dialog object failed to load: " + package.Tag);

            // NGUITools.AddChild instantiates the prefab as a child of the queue's layer. The
            // assert above only reports a failed load; it does not stop execution.
            GameObject dialog = NGUITools.AddChild(queue.Layer, obj as GameObject);

            DialogController controller = dialog.GetComponent<DialogController>();
            if (controller == null)
            {
                log.Fatal("Dialog controller not found on prefab: ", package.Path);
                return;
            }

            // The controller gets a reference to this manager before the package binds the
            // instance and normalizes and adjusts widget depths.
            controller.SetUIManager(this);
            package.OnLoadDialog(dialog, controller);
            package.NormalizeDialogWidgetDepths(dialog);
            if (package.Dialog == null)
            {
                log.Warn("Attempting to find Dialog in package with Tag = [", package.Tag, "] but dialog is not in package");
            }
            package.AdjustDepth();
            // Debug queues are brought to the front after every dialog load so they stay above
            // newly added dialogs.
            PushDebugQueuesToTop();

            if (OnDialogTagLoaded != null)
            {
                OnDialogTagLoaded(package.Tag);
            }

            // Only fullscreen queues clear the input lock and publish their tag to Context.Root,
            // mCurrentOpenDialog and OnDialogTagChanged.
            if (queue.IsFullScreen)
            {
                log.Info("Fullscreen dialog opened. Unlocking Input target");
                Singleton<InputManager>.Inst.SetLocked (null);
                Context.Root[OPEN_DIALOG_PATH] = package.Tag;
                mCurrentOpenDialog = package.Tag;
                if (OnDialogTagChanged != null)
                {
                    OnDialogTagChanged.Process(package.Tag);
                }
            }

            // set this as the focus layer...
            if (queue.IsUserSpawnedDialogLayer && !queue.CloseLowerPriorityUserSpawnedDialogs)
            {
                // Focus moves to the new package. The first open package of each non-empty
                // user-spawned queue with an equal or larger Priority number loses focus. Packages
                // in more important queues keep their focus flag.
                for (int i = 0; i < mDialogQueues.Count; i++)
                {
                    DialogQueue q = mDialogQueues[i];

                    if (q.IsUserSpawnedDialogLayer && q.DialogCount > 0 && q.Priority >= queue.Priority)
                    {
                        DialogPackage p = q.GetFirstOpenDialogInQueue();
                        if (p != null && p != package)
                        {
                            p.HasFocus = false;
                        }
                    }
                }

                package.HasFocus = true;
            }
        }

        /// <summary>
        /// Only the first package of each debug queue is brought to the front.
        /// </summary>
        private void PushDebugQueuesToTop()
        {
            for (int i = 0; i < mDialogQueues.Count; i++)
            {
                if (mDialogQueues[i].IsDebugLayer)
                {
                    mDialogQueues[i].BringFirstToFront();
                }
            }
        }

        /// <summary>
        /// Compares the given queue with all other dialog queues that are not debug queues.
        /// All queues of lower priority are examined along with any package of the same priority.
        /// For example, if this queue is one than no queue fo higher priorty or the same priorty with a higher subpriority can be open.
        /// </summary>
        private bool IsPackageHighestPriority(int queue, int subqueue)
        {

            // Only debug layers are skipped, and the first non-empty queue decides. If that queue
            // is the target queue, the answer depends on its sub-priority ranking; any other
            // non-empty queue, HUD included, makes the package wait. An empty queue with a larger
            // number than the target means nothing more important is open.
            for (int i = 0; i < mDialogQueues.Count; i++)
            {
                DialogQueue q = mDialogQueues[i];
                if (!q.IsDebugLayer)
                {
                    // If this queue is empty, skip it
                    if (q.DialogCount == 0)
                    {
                        // Example: queues 10 (empty), 45 (empty) and 50 (target, holding the
                        // just-added package). Queues 10 and 45 are empty and not larger than 50,
                        // so the loop continues. At queue 50 the result is 50 == 50 &&
                        // IsPackageHighestPriorityInQueue(sub). If queue 45 held a dialog, the
                        // result would be false at queue 45.
                        if (queue < q.Priority)
                        {
                            // forget waiting
                            return true;
                        }
                    }
                    else
                    {
                        // Check to see if this queue has a higher priority
                        return (queue == q.Priority) && q.IsPackageHighestPriorityInQueue(subqueue);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Gives back the dialog queue of the given priority
        /// </summary>
        /// <returns>The queue with priority.</returns>
        /// <param name="priority">Priority.</param>
        private DialogQueue FindQueueWithPriority(int priority)
        {
            for (int i = 0; i < mDialogQueues.Count; i++)
            {
                if (mDialogQueues[i].Priority == priority)
                {
                    return mDialogQueues[i];
                }
            }

            return null;
        }

        public bool QueueDialog(DialogInitProperties initProperties)
        {            
            // The steps run in this order: PreInit, a CanLoadDialog veto, the loader lookup, the
            // DialogWillBeQueued notice, overrides, and the prefab path. A true result means the
            // request reached the string overload, even if that overload then buffers or drops it.
            if (mDialogRegistration != null)
            {
                initProperties.PreInit();
                if (!initProperties.CanLoadDialog()) return false;

                DialogRegistration.DialogPropertyLoader loader = mDialogRegistration.GetLoader(initProperties);

                if (loader == null)
                {
                    log.Remote("ERROR.UIManager.QueueDialog", "QueueDialog is being called with init properties for an unregistered type: ", initProperties.GetType());
                    return false;
                }

                // Tell the init properties that it will be opened soon (DOES NOT GUARANTEE THAT THE DIALOG WILL BE OPENED, QUEUE SYSTEM MAY DELAY IT OR DROP IT)
                initProperties.DialogWillBeQueued();

                int priorityQueue = loader.PriorityQueue;
                int subPriority = loader.SubPriority;

                string tag = loader.Tag;

                // Check for overrides
                if (initProperties.DialogLayerOverride != null)
                {
                    // A layer override replaces both the queue and the sub-priority. The loader's
                    // sub-priority is not kept.
                    priorityQueue = initProperties.DialogLayerOverride.PriorityQueue;
                    subPriority = initProperties.DialogLayerOverride.SubPriority;
                }

                if (!string.IsNullOrEmpty(initProperties.DialogTagOverride))
                {
                    tag = initProperties.DialogTagOverride;
                }

                string path = initProperties.GetPrefabOverride(loader.Prefab);

                //queue system
                QueueDialog(tag, path, loader.GetLoadCallback(path, initProperties), priorityQueue, subPriority);

                return true;
            }
            else
            {
                log.Remote("ERROR.UIManager.QueueDialog", "QueueDialog is called before dialog registration is set");
                return false;
            }
        }

        /// <summary>
        /// How a dialog queued without a priority queue is shown: on the primary dialogs, or as a
        /// modal over them.
        /// </summary>
        public enum Modals
        {
            /// <summary>
            /// None places the dialog on queue 50 and Modal places it on queue 45.
            /// </summary>
            None,
            Modal,
        }

        /// <summary>
        /// 45 sorts ahead of 50, so modals get the higher depth offset and are checked first. Each
        /// of these priorities needs a queue added through AddQueue, or QueueDialog logs "queue not
        /// found".
        /// </summary>
        private const int PRIMARY_DIALOG_QUEUE = 50;
        private const int MODAL_DIALOG_QUEUE = 45;

        public void QueueDialog(string tag, string path, Call<GameObject> onLoad)
        {
            QueueDialog(tag, path, onLoad, PRIMARY_DIALOG_QUEUE, 0);
        }

        public void QueueDialog(string tag, string path, Call<GameObject> onLoad, int priorityQueue)
        {
            QueueDialog(tag, path, onLoad, priorityQueue, 0);
        }

        public void QueueDialog(string tag, string path, Call<GameObject> onLoad, Modals modal)
        {
            QueueDialog(tag, path, onLoad, modal == Modals.Modal ? MODAL_DIALOG_QUEUE : PRIMARY_DIALOG_QUEUE, 0);
        }

        /// <summary>
        /// Rejects requests in this order: not yet game-ready (the request is buffered), no
        /// matching queue, a tag already present in a user-spawned queue, and spam protection on a
        /// user-spawned queue. Otherwise it adds the package and decides whether it opens now.
        /// </summary>
        public void QueueDialog(string tag, string path, Call<GameObject> onLoad, int priorityQueue, int subPriority)
        {

            if (!mIsGameReady)
            {
                mGameReadyPendingCalls.Add(new PendingQueueCall()
                {
                    Tag = tag,
                    Path = path,
                    OnLoad = onLoad,
                    PriorityQueue = priorityQueue,
                    SubPriority = subPriority
                });
                return;
            }

            DialogQueue queue = FindQueueWithPriority(priorityQueue);
            if (queue == null)
            {
                UIManager.log.Error("Launch failed - queue not found: ", priorityQueue);
                return;
            }

            if (queue.IsUserSpawnedDialogLayer && queue.GetDialogPackageByTag(tag) != null)
            {
                return;
            }

            // Do not spawn a dialog if we are slamming the server
            if (mServerSpamProtectionOn)
            {
                if (queue.IsUserSpawnedDialogLayer)
                {
                    return;
                }
            }


            // This loop always terminates because the queue came from the list. The offset is
            // fixed when the package is created. For example, with 5 queues and the target at
            // index 1, the offset is (5 - 1) * 2000 = 8000; index 0 gets 10000 and the last index
            // gets 2000.
            int index = 0;
            for (; queue.Priority != mDialogQueues[index].Priority; ++index) ;
            int depthModifier = (mDialogQueues.Count - index) * 2000;


            DialogPackage package = new DialogPackage(path, subPriority, tag, onLoad, depthModifier);

            queue.AddDialogPackage(package);

            // When adding a new HUD Element we don't worry if there are any dialogs with higher priority open
            if (queue.IsHUDLayer || queue.IsDebugLayer || queue.IgnoreSubPriorities)
            {
                // HUD, debug and IgnoreSubPriorities queues open every package immediately,
                // without checking more important queues.
                OpenHUDElement(queue, package);
            }
            else if (IsPackageHighestPriority(priorityQueue, subPriority))
            {
                // Otherwise the package opens only when IsPackageHighestPriority allows it.
                // Packages that wait stay in their queue until
                // SearchForNextDialogAndOpenIfNotHidden opens them after a close.
                OpenNextDialogInQueue(queue);
            }
            // Hides world objects only if some fullscreen queue holds packages. A package counts
            // as soon as it is added, before its prefab loads.
            ShowGameObjects(false);
        }

        /// <summary>
        /// The load starts before OnOpenDialog runs, the reverse of the order in
        /// OpenNextDialogInQueue. Debug and IgnoreSubPriorities queues reach neither branch below,
        /// because both branches require IsHUDLayer.
        /// </summary>
        private void OpenHUDElement(DialogQueue queue, DialogPackage package)
        {
            mDialogsLoading.Add(package.Tag);
            DataManager.Inst.Load(package.Path, OnDialogLoaded, queue, package);
            package.OnOpenDialog();

            // A HUD element that arrives while a fullscreen dialog is open is loaded but hidden
            // straight away, unless its queue is the modal tutorial layer.
            if ( queue.IsHUDLayer && !queue.IsModalDialogTutorialLayer && IsFullScreenDialogOpen())
            {
                package.HideDialog(true);
            }
            else if (queue.IsHUDLayer && queue.HideLowerPriorityOnlyWithinSameQueue)
            {
                //this case is for hud layer widgets that do not override peers... but multi instances may be present, such as the combat tracker elemnts
                // since we want to show higher priority elements (ie lower number) we need to call into here for hud elements to basically close any visible lower priority members
                queue.UpdateSingleOpenDialogQueue();
            }
        }

        public DialogPackage GetDialogPackageWithTag(string tag)
        {
            // Searches queues in ascending Priority order, and the first queue holding the tag
            // wins.
            for (int i = 0; i < mDialogQueues.Count; ++i)
            {
                if (mDialogQueues[i].GetDialogPackageByTag(tag) != null)
                {
                    return mDialogQueues[i].GetDialogPackageByTag(tag);
                }
            }
            return null;
        }

        public void CloseDialogWithInitData<T>() where T : DialogInitProperties
        {
            // Looks up the loader's registered tag, so a dialog queued with a DialogTagOverride is
            // not found this way. Init must have supplied a registration.
            DialogRegistration.DialogPropertyLoader loader = mDialogRegistration.GetLoader<T>();
            if (loader != null)
            {
                CloseDialogWithTag(loader.Tag);
            }
        }

        public void CloseDialogWithTag(string tag)
        {
            // There are three cases. A loaded controller closes itself. A package that is not open
            // is removed by its queue. A package that is open but still loading has its load
            // cancelled.
            DialogPackage package = GetDialogPackageWithTag(tag);
            if (package != null)
            {
                DialogController controller = package.Dialog;
                if (controller != null)
                {
                    controller.Close();
                }
                else if (!package.IsOpen)
                {
                    for (int i = 0; i < mDialogQueues.Count; ++i)
                    {
                        // Returning here skips the ShowGameObjects call at the end of the method.
                        if (mDialogQueues[i].CloseDialogByTag(tag))
                        {
                            return;
                        }
                    }
                }
                else if (IsDialogInLoadingQueue(tag))
                {
                    // Removing the tag here means OnDialogLoaded finds nothing left to remove for
                    // this load.
                    mDialogsLoading.Remove(tag);
                    package.CancelLoad();
                }
            }
            ShowGameObjects(true);
        }

        public bool DialogPackageWithTagExists(string tag)
        {
            for (int i = 0; i < mDialogQueues.Count; ++i)
            {
                if (mDialogQueues[i].GetDialogPackageByTag(tag) != null)
                {
                    return true;
                }
            }
            return false;
        }

        public bool DialogPackageWithTagExistsAndVisible(string tag)
        {
            // Only the first queue holding the tag is checked. Its result is returned even if a
            // later queue holds a visible package with the same tag.
            for (int i = 0; i < mDialogQueues.Count; ++i)
            {
                DialogPackage package = mDialogQueues[i].GetDialogPackageByTag(tag);
                if (package != null)
                {
                    return package.IsOpen && !package.IsHidden;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true if the dialog package is in a processing state while waiting for opening.
        /// </summary>
        /// <returns><c>true</c>, if dialog package is in the load queue, <c>false</c> otherwise.</returns>
        public bool IsDialogInLoadingQueue(string tag)
        {
            // True from the moment a load starts until OnDialogLoaded runs or CloseDialogWithTag
            // cancels the load.
            for (int i = 0; i < mDialogsLoading.Count; ++i)
            {
                if (mDialogsLoading[i] == tag)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unhides HUD queues in list order, but stops at the first ImmuneToViewSwitchClosure queue
        /// that holds dialogs. HUD queues before that queue are already unhidden, and the
        /// open-dialog tag is then not cleared.
        /// </summary>
        public void SetHUDVisible()
        {
            if (Game.Game.GameHasQuit)
            {
                return;
            }
            for (int i = 0; i < mDialogQueues.Count; ++i)
            {
                if (mDialogQueues[i].ImmuneToViewSwitchClosure && mDialogQueues[i].DialogCount > 0)
                {
                    return;
                }
                if (mDialogQueues[i].IsHUDLayer)
                {
                    mDialogQueues[i].UnhideAllDialogs();
                }
            }
            Context.Root[OPEN_DIALOG_PATH] = string.Empty;
            mCurrentOpenDialog = string.Empty;
            if (OnDialogTagChanged != null)
            {
                // With the dialog tag cleared, listeners receive the view name instead: the
                // requested view type, or the current one when the request is NONE.
                var view = Singleton<RootView>.Inst.RequestedViewType;
                if (view == RootView.ViewType.NONE)
                {
                    view = Singleton<RootView>.Inst.CurrentViewType;
                }
                OnDialogTagChanged.Process(view.ToString());
            }
        }

        public void SuppressHUD()
        {
            // Follows the same early-stop rule as SetHUDVisible, but hides HUD queues instead of
            // unhiding them.
            for (int i = 0; i < mDialogQueues.Count; ++i)
            {
                if (mDialogQueues[i].ImmuneToViewSwitchClosure && mDialogQueues[i].DialogCount > 0)
                {
                    return;
                }
                if (mDialogQueues[i].IsHUDLayer)
                {
                    mDialogQueues[i].HideOpenDialogs();
                }
            }
        }

        /// <summary>
        /// Calls to this method are removed at compile time unless a FALSE symbol is defined, and
        /// even then it returns early unless DEBUGGING_MANAGER is set.
        /// </summary>
        [Conditional("FALSE")]
        public void DebugUIManagerStatus(string call)
        {

            if (!DEBUGGING_MANAGER)
            {
                return;
            }

            log.Trace("---------- UI Manager status [", call, "] ---------- ");

            log.Trace("Queue count: ", mDialogQueues.Count, "     View locked: ", mIsGameReady.ToString());

            string loadList = "NONE";

            if (mDialogsLoading.Count > 0)
            {
                loadList = string.Join(", ", mDialogsLoading.ToArray());
            }

            log.Trace("Dialogs in opening state: ", loadList);

            List<string> totalDialogs = new List<string>();
            List<string> openDialogs = new List<string>();
            List<string> hiddenDialogs = new List<string>();

            for (int i = 0; i < mDialogQueues.Count; i++)
            {
                DialogQueue q = mDialogQueues[i];
                var b = StringUtil.EmptyStringBuilder;

                b.Append("--- Queue Priority [").Append(q.Priority).Append("] -> ");

                List<string> dialogCollection = q.DialogTagList();
                List<string> openCollection = q.OpenDialogTagList();
                List<string> hiddenCollection = q.HiddenDialogTagList();

                b.Append("[TOTAL: ").Append(dialogCollection.Count).Append(" : {").Append(string.Join(", ", dialogCollection.ToArray())).Append('}');
                if (openCollection.Count > 0)
                {
                    b.Append(", OPEN: ").Append(openCollection.Count).Append(" : {").Append(string.Join(", ", openCollection.ToArray())).Append('}');
                }
                if (hiddenCollection.Count > 0)
                {
                    b.Append(", HIDDEN: ").Append(hiddenCollection.Count).Append(" : {").Append(string.Join(", ", hiddenCollection.ToArray())).Append('}');
                }

                b.Append(']');
                log.Trace(b);
                for (int a = 0; a < dialogCollection.Count; a++)
                {
                    totalDialogs.Add(dialogCollection[a]);
                }
                for (int a = 0; a < openCollection.Count; a++)
                {
                    openDialogs.Add(openCollection[a]);
                }
                for (int a = 0; a < hiddenCollection.Count; a++)
                {
                    hiddenDialogs.Add(hiddenCollection[a]);
                }
            }

            log.Trace("Total Dialogs in UI Manager: ", totalDialogs.Count, " : {", string.Join(", ", totalDialogs.ToArray()), "}");
            log.Trace("Open Dialogs in UI Manager: ", openDialogs.Count, " : {", string.Join(", ", openDialogs.ToArray()), "}");
            log.Trace("Hidden Dialogs in UI Manager: ", hiddenDialogs.Count, " : {", string.Join(", ", hiddenDialogs.ToArray()), "}");
        }


        /// <summary>
        /// Any fullscreen queue with DialogCount above zero counts as open, whether its packages
        /// are loaded, loading or waiting.
        /// </summary>
        public bool IsFullScreenDialogOpen()
        {
            for (int i = 0; i < mDialogQueues.Count; i++)
            {
                if (mDialogQueues[i].DialogCount > 0 && mDialogQueues[i].IsFullScreen)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only the first queue with this Priority is closed. No next dialog is searched for, and
        /// game objects are not re-shown.
        /// </summary>
        public void CloseAllDialogsOnLayer(int priority)
        {
            for (int i = 0; i < mDialogQueues.Count; ++i)
            {
                if (mDialogQueues[i].Priority == priority)
                {
                    mDialogQueues[i].CloseAllDialogs();
                    break;
                }
            }
        }

        /// <summary>
        /// Only affects DebugUIManagerStatus. A trace line is written only when logging is turned
        /// off.
        /// </summary>
        public void DEBUGToggleLogging(bool enabled)
        {
            DEBUGGING_MANAGER = enabled;
            if (!enabled)
            {
                log.Trace("UI Manager debug logging disabled");
            }
        }

        /// <summary>
        /// No action is taken for this call, the purpose is to pick up a pending toggle
        /// Without a call like this if for example a tutorial sets ui manager debug to true.
        /// It won't activate because it is a static function that is private and will not fire
        /// until a call from ui manager is made.
        /// </summary>
        public void DEBUGPingLogging()
        {
            bool originalLoggingState = DEBUGGING_MANAGER;
            DEBUGGING_MANAGER = true;
            DEBUGGING_MANAGER = originalLoggingState;
        }

        public void ShowGameObjects(bool show)
        {
            // The method acts only when the request agrees with the fullscreen state. Showing
            // happens only when no fullscreen dialog is open, and hiding only when one is. For
            // example, ShowGameObjects(true) while a fullscreen queue holds packages makes no
            // change.
            if (IsFullScreenDialogOpen() == !show)
            {
                RootView rootView = Singleton<RootView>.Inst;
                rootView.ShowGameObjects = show;
                if (rootView.CurrentView is MetaView)
                {
                    MetaView mv = rootView.CurrentView as MetaView;
                    if (mv.ShipActionNode != null)
                    {
                        mv.ShipActionNode.Visible = mv.ShipActionNode.Visible;
                    }
                    // The empty-space action node follows show only while the context menu reports
                    // that node as active.
                    if (rootView.ContextMenu != null && mv.EmptySpaceActionNode != null && rootView.ContextMenu.IsEmptySpaceNodeActive())
                    {
                        mv.EmptySpaceActionNode.SetActive(show);
                    }
                }
            }
        }
        public void HideConcealableHUDLayerDialogs(bool hide)
        {
            var queues = mDialogQueues;
            foreach (DialogQueue queue in queues)
            {
                // Only queues marked IsHideableHUDLayer take part; other HUD queues keep their
                // state.
                if (!queue.IsHideableHUDLayer)
                {
                    continue;
                }
                if (hide)
                {
                    queue.HideOpenDialogs();
                }
                else
                {
                    queue.UnhideAllDialogs();
                }
            }
        }

        public void InitLoadingIcon()
        {
            // The load is asynchronous, so LoadingIcon returns null until OnLoadingIconLoaded has
            // run.
            DataManager.Inst.Load("UIAssets/Prefabs/GenericComponents/SimpleLoadingIcon.prefab", OnLoadingIconLoaded);
        }

        private void OnLoadingIconLoaded(object obj)
        {
            mLoadingIcon = obj as GameObject;
        }

        public GameObject LoadingIcon { get { return mLoadingIcon; } }

        public void QueueToast(string tag, string url, float displayTime, Call<GameObject> onLoad = null, float alphaDecayRate = 0.1f)
        {
            // Before the game is ready, the request is dropped instead of being buffered, unlike
            // dialogs.
            if (mIsGameReady)
            {
                var pendingToast = new PendingToastCall { Tag = tag, Path = url, OnLoad = onLoad, DisplayTime=displayTime, AlphaDecayRate=alphaDecayRate};
                mPendingToasts.Enqueue(pendingToast);
                log.Info("Adding toast " + pendingToast.Tag + "(" + url + ") to the queue.  " + mPendingToasts.Count + " toasts are now Queued");
                PlayNextToast();
            }
        }

        public void QueueSimpleToast(string tag, string toastAnimation, float displayTime, Call<GameObject> onLoad = null, bool isUnique=false, float alphaDecayRate = 0.1f)
        {
            // A unique toast is compared only with the toast currently loading and the toasts
            // still queued. A toast already on screen with the same tag does not block it.
            if (isUnique)
            {
                if (mCurrentLoadingToast.IsValid && mCurrentLoadingToast.Tag == tag)
                {
                    log.Info("Unique toast with tag " + tag + " already in queue.  Ignoring");
                    return;
                }
                foreach (var toast in mPendingToasts)
                {
                    if (toast.IsValid && toast.Tag == tag)
                    {
                        log.Info("Unique toast with tag " + tag + " already in queue.  Ignoring");
                        return;
                    }
                }

            }
            var pendingToast = new PendingToastCall { Tag = tag, Path = DefaultToastLocation, ToastAnimation = toastAnimation, OnLoad = onLoad, DisplayTime = displayTime, AlphaDecayRate = alphaDecayRate };
            mPendingToasts.Enqueue(pendingToast);
            log.Info("Adding toast " + pendingToast.Tag + "(" + toastAnimation + ") to the queue.  " + mPendingToasts.Count + " toasts are now Queued");
            PlayNextToast();
        }

        public void OnToastClose(ToastDialog toast)
        {
            // Only the current toast advances the queue. ClearCurrentToast nulls mCurrentToast
            // before closing it, so that close does not start the next toast.
            if (mCurrentToast == toast)
            {
                mCurrentToast = null;
                PlayNextToast();
            }
        }

        public void PlayNextToast()
        {
            // A fullscreen dialog or an active loading screen blocks toasts. Nothing retries later
            // by itself; CloseAll, SearchForNextDialogAndOpenIfNotHidden or OnToastClose must call
            // this again.
            if (IsFullScreenDialogOpen())
            {
                return;
            }
            if (Lib.Core.Utils.Singleton<Game.Entity.RootView>.Inst.LoadingScreen != null && Lib.Core.Utils.Singleton<Game.Entity.RootView>.Inst.LoadingScreen.isActiveAndEnabled)
            {
                return;
            }
            // Only one toast at a time is loading or showing. Dequeuing happens here, before the
            // delay, so a toast cleared during the delay is lost.
            if (!mCurrentLoadingToast.IsValid && mCurrentToast == null && mPendingToasts.Count > 0)
            {
                var pendingToast = mPendingToasts.Dequeue();
                mCurrentLoadingToast = pendingToast;
                log.Info("Loading Toast " + pendingToast.Tag + ".  " + mPendingToasts.Count + " toasts remaining in the queue");
                //Call the schedule call only when we know we'll be able to play a toast
                Scheduler.Inst.SafeUnregisterAndDispose(ref mToastSchedule);
                // Any earlier scheduled call is disposed first, so at most one delayed load is
                // pending. The prefab load starts after the 1f delay.
                mToastSchedule = new ScheduledCall(Call.Make(OnToastSheduleReady, pendingToast), 1f);
                Scheduler.Inst.Register(mToastSchedule);
            }
        }

        void OnToastSheduleReady(PendingToastCall pendingToastCall)
        {
            mToastSchedule = null;
            // ClearCurrentToast may have reset mCurrentLoadingToast during the delay. If so, the
            // values no longer match and the load is skipped.
            if (pendingToastCall.IsEquals(mCurrentLoadingToast))
            {
                DataManager.Inst.Load(pendingToastCall.Path, OnToastLoaded, pendingToastCall);
            }
        }

        void OnToastLoaded(object obj, PendingToastCall pendingToastCall)
        {
            // The same staleness check runs after the load, so a toast cleared while loading is
            // never instantiated.
            if (pendingToastCall.IsEquals(mCurrentLoadingToast))
            {
                GameObject toast = NGUITools.AddChild(mToastRoot, obj as GameObject);
                ToastDialog toastController = toast.GetComponent<ToastDialog>();
                // If the prefab has no ToastDialog, the instance stays under mToastRoot and
                // mCurrentToast stays null. The next toast then waits for another PlayNextToast
                // trigger.
                if (toastController != null)
                {
                    log.Info(pendingToastCall.Tag + " loaded.");
                    toastController.ToastTime = pendingToastCall.DisplayTime;
                    toastController.AlphaDecayRate = pendingToastCall.AlphaDecayRate;
                    mCurrentToast = toastController;
                    toastController.DialogTag = pendingToastCall.Tag;
                    // Only QueueSimpleToast sets ToastAnimation, so toasts from QueueToast play no
                    // animation here.
                    if (!string.IsNullOrEmpty(pendingToastCall.ToastAnimation))
                    {
                        mCurrentToast.PlayToast(pendingToastCall.ToastAnimation);
                    }
                    if (pendingToastCall.OnLoad != null)
                    {
                        pendingToastCall.OnLoad.Process(toastController.gameObject);
                    }
                }
                mCurrentLoadingToast = PendingToastCall.EMPTY;
            }
        }

        public void ClearCurrentToast()
        {
            // Cancels the pending delay, abandons any in-flight load (its callbacks then see a
            // mismatch), and closes the visible toast. Queued toasts are kept.
            Scheduler.Inst.SafeUnregisterAndDispose(ref mToastSchedule);
            mCurrentLoadingToast = PendingToastCall.EMPTY;
            if (mCurrentToast != null)
            {
                var ct = mCurrentToast; // we must avoid unset of current toast in close, it could lead to deadlock
                mCurrentToast = null;
                ct.Close();
            }
        }

        private void ClearToasts()
        {
            // Unlike ClearCurrentToast, also empties the queue of waiting toasts.
            ClearCurrentToast();
            mPendingToasts.Clear();
        }

        /// <summary>
        /// Value type used both for waiting toasts and for the single toast being loaded. Callbacks
        /// identify their toast with IsEquals.
        /// </summary>
        public struct PendingToastCall
        {
            public string Tag;
            public string Path;
            public string ToastAnimation;
            public Call<GameObject> OnLoad;
            public float DisplayTime;
            public float AlphaDecayRate;
            /// <summary>
            /// All fields are default, so Tag and Path are null and IsValid is false. Assigning
            /// EMPTY to mCurrentLoadingToast means no toast is loading.
            /// </summary>
            public static readonly PendingToastCall EMPTY = new PendingToastCall();
            /// <summary>
            /// Compares Tag, Path, ToastAnimation and OnLoad, using == for OnLoad. DisplayTime and
            /// AlphaDecayRate are not compared.
            /// </summary>
            public bool IsEquals(PendingToastCall toastCall)
            {
                return Tag == toastCall.Tag && Path == toastCall.Path && ToastAnimation == toastCall.ToastAnimation &&
                    OnLoad == toastCall.OnLoad;
            }

            /// <summary>
            /// A toast counts as real only when both Tag and Path are non-empty.
            /// </summary>
            public bool IsValid
            {
                get { return !string.IsNullOrEmpty(Tag) && !string.IsNullOrEmpty(Path); }
            }
        }

        /// <summary>
        /// Arguments of the five-argument QueueDialog, held in mGameReadyPendingCalls until
        /// OnGameReady replays them.
        /// </summary>
        public struct PendingQueueCall
        {
            public string Tag;
            public string Path;
            public Call<GameObject> OnLoad;
            public int PriorityQueue;
            public int SubPriority;
        }

        private GameObject mLoadingIcon;
        /// <summary>
        /// Delayed call that starts the next toast's load. PlayNextToast and ClearCurrentToast
        /// dispose it; OnToastSheduleReady sets it to null when it fires.
        /// </summary>
        private ScheduledCall mToastSchedule;
        private ToastDialog mCurrentToast;
        /// <summary>
        /// Parent for instantiated toasts. It must be set through ToastRoot before a toast finishes
        /// loading.
        /// </summary>
        private GameObject mToastRoot;
        private Queue<PendingToastCall> mPendingToasts = new Queue<PendingToastCall>();
        /// <summary>
        /// Set when a toast is dequeued and reset to EMPTY once the toast is instantiated or
        /// cleared. While it is valid, no other toast starts.
        /// </summary>
        private PendingToastCall mCurrentLoadingToast = PendingToastCall.EMPTY;
        public ToastDialog CurrentToast { get { return mCurrentToast; } }

        public GameObject ToastRoot { set { mToastRoot = value; } }

        /// <summary>
        /// Returns the current toast only when its DialogTag is "BattleToast" and it is a
        /// BattleResultToast. While that toast is still loading, the result is null.
        /// </summary>
        public BattleResultToast CurrentBattleToast
        {
            get {
                var toast = Singleton<UIManager>.Inst.CurrentToast;
                BattleResultToast battleToast = null;
                if(toast != null && toast.DialogTag == "BattleToast" && toast is BattleResultToast) { 
                    battleToast = toast as BattleResultToast;
            }
                return battleToast;
        }
        }

        public void LoadTestBattleResultToast(string name)
        {
            // Loads "combat/<name>.txt", parses its bytes as battle results and hands them to
            // RootView.LoadBattleToast. The loaded object must be a byte array, or the cast
            // throws.
            DataManager.Inst.Load("combat/" + name + ".txt", Lib.Core.Process.Call<object>.Make(o =>
            {
                var battleResults = Game.Descriptor.BattleResultDescr.LoadFromBytes((byte[]) o, string.Empty);
                //We have to inject playerID and player name before calling Load toast
                for(var s = 0; s < battleResults.players.Length; s++)
                {
                    if(battleResults.players[s].id == -1)
                    {
                        // int.Parse throws if the configured USER_ID is not a whole number.
                        battleResults.players[s].id = int.Parse(Singleton<Game.Config>.Inst.USER_ID);
                        battleResults.players[s].playerName = Singleton<RootView>.Inst.BaseControl.PlayerInfo.PlayerName;
                    }
                }
                Singleton<RootView>.Inst.LoadBattleToast(battleResults, battleResults.BattleID);
            }));
        }
    }
}
