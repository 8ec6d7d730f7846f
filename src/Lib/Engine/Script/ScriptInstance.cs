/*
 * Runs the commands a server sends for one script and tracks whether the client is waiting on the
 * server or is holding the server until something local finishes. Run handles a few queueing
 * commands itself and passes every other command to the loaded function libraries in order. A
 * library or a wait method suspends execution, and Update then polls libraries, awaited entities
 * or script objects, and a timeout to decide when to call ResumeServer. ResumeServer sends the
 * stored response id back through the comms interface and then replays the calls queued for
 * resume. The instance also owns the dialogs its script opens, the input locks it sets, and a
 * hidden holder that parks dialogs while paused. Init must run first, because it creates the
 * library list that Run, Update and Dispose walk.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Game;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Entity;
using Lib.Engine.Entity.Script;
using Lib.Engine.Event;
using Lib.Engine.UIManagement;
using Game.Entity;

namespace Lib.Engine.Script
{
    /// <summary>
    /// Owns per-script state for one server-driven script. Dispose tears everything down in a fixed
    /// order and nulls the collections, so no method other than the dialog close handler may be
    /// used afterwards.
    /// </summary>
    public class ScriptInstance : Disposable
    {
        /// <summary>
        /// Sent once, with the script id, to the comms interface in Init.
        /// </summary>
        private const int CLIENT_SCRIPT_VER = 21;

        // Only used for in-tutorial dialogs that ask if we want to leave the tutorial
        private const string SCRIPT_SKIP_TUTORIAL_DIALOG = "skipTutorialDialog";
        private const string SCRIPT_SKIP_TUTORIAL_DIALOG_PATH = "ui/dialog/messageboxdynamic/visual.txt";
        private const string SCRIPT_SKIP_TUTORIAL_DIALOG_CONTEXT = "dialog.messagebox.tutSkip";
        private const string SCRIPT_SKIP_TUTORIAL_ALWAYS_ENABLE = "skipTutorialDialog.yes,skipTutorialDialog.no,skipTutorialDialog.close";

        /// <summary>
        /// Shared by all instances; most messages start with LogPrefix so lines from different
        /// scripts can be told apart.
        /// </summary>
        private static readonly Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(ScriptInstance));

        /// <summary>
        /// Single-token path passed to GetEntity(string[]) in CreateLockedEntity; the lock entity
        /// is inserted as the first child of the entity found there.
        /// </summary>
        private static readonly string[] SCRIPT_DIALOG_LAYER = new string[] { "scriptdialog" };

        // Scripts call the communication interface when the server request an action.
        private IScriptComms mComms;

        /// <summary>
        /// Script id given to Init; sent with every comms call and used in the log prefix and in
        /// the hidden root's name.
        /// </summary>
        private string mId;
        /// <summary>
        /// "block:line" text set by Run only when responseId, block and line are all non-null;
        /// block "intro" and line "12" give "intro:12".
        /// </summary>
        private string mLogIdentifier;
        /// <summary>
        /// Response id of the command being executed, returned to the server by ResumeServer. Run
        /// and ResumeServer reset it to "-1", which ResumeServer treats as nothing pending.
        /// </summary>
        private string mResponseId;
        /// <summary>
        /// Set only by SetAsDebugScriptInstance and read only through IsDebugScript.
        /// </summary>
        private bool mIsDebugScript = false;

        // This entity doubles as a mutually exclusive lock and input relay.
        // While locked (including entities locked by whitelisting), all input
        // will be redirected to the DefaultEventReceiver belonging to the
        // locked entity.
        private LockInputToEntity mLockedEntity;

        // If true, makes the script lock input automatically when suspending
        // with timeout and unlock when resuming.
        private bool mAutoLock = false;

        /// <summary>
        /// Starts as WaitingForServer, so the first Run does not log a fatal for arriving in the
        /// wrong state.
        /// </summary>
        private ExecutionState mState = ExecutionState.WaitingForServer;
        /// <summary>
        /// Created in Init, extended by LoadLibrary and shrunk by UnloadLibrary. Order matters: Run
        /// gives a command to the first library that accepts it, and GetEntity asks libraries in
        /// this order before falling back to the entity root.
        /// </summary>
        private List<ScriptFunctionLibrary> mLibraries;

        // Stores calls that have been queued via callOnResume.
        private List<Call> mCallOnResume = new List<Call>();
        /// <summary>
        /// Filled by the callOnResume command; ProcessResumeCalls sends each entry back through Run
        /// with isResumeCall true.
        /// </summary>
        private List<PendingScriptCall> mRunOnResume = new List<PendingScriptCall>();
        /// <summary>
        /// Created on first use by AddRunOnDestroy and run at the start of Dispose.
        /// </summary>
        private List<PendingScriptCall> mRunOnDestroy;

        /// <summary>
        /// Inactive object under the UI root, created the first time a pausable script is paused.
        /// Reparenting a dialog under it hides the dialog without closing it.
        /// </summary>
        private GameObject mHiddenGameObjectRoot;
        /// <summary>
        /// Non-null only while a pausable script is paused; records each parked dialog and the
        /// parent it must return to.
        /// </summary>
        private List<HiddenDialog> mHiddenDialogs;

        /// <summary>
        /// Dialogs opened by this script, keyed by script dialog name. Dispose sets it to null,
        /// which the close handler in OnAnyDialogLoaded checks.
        /// </summary>
        private Dictionary<string, DialogController> mScriptDialogs = new Dictionary<string, DialogController>();
        /// <summary>
        /// Seconds left before a forced resume; -1 or any value at or below zero means no timeout.
        /// Update counts it down only while NeedsUpdate is true.
        /// </summary>
        private float mTimeout = -1f;
        /// <summary>
        /// Optional call processed once, just before the forced resume, when the timeout expires.
        /// </summary>
        private Call mTimeoutCall;

        // Stores a list of game objects that will become the input lock
        // object through LockInputToEntityObject
        private List<GameObject> mLockedGameObjects = new List<GameObject>();
        /// <summary>
        /// Objects registered with UICamera as required lock parents by SetInputLockOnlyOnParents
        /// and removed again by ClearInputParentLockRestriction.
        /// </summary>
        private List<GameObject> mLockedGameObjectParents = new List<GameObject>();
        /// <summary>
        /// Entities added to every lock built by LockInputToEntityObject, so they stay enabled when
        /// the lock is rebuilt.
        /// </summary>
        private List<Entity.Entity> mManualEnabledEntities;
        /// <summary>
        /// Paths enabled on every lock; a new value takes effect at the next
        /// LockInputToEntityObject or LockAllInput.
        /// </summary>
        private string[] mAlwaysEnableEntities;
        /// <summary>
        /// Paths from SetInputLockOnlyOnParents that were not registered script objects. They are
        /// kept as text and resolved to entities again on each lock, so entities created later are
        /// picked up.
        /// </summary>
        private string[] mInputLockParentRestrictions;

        // Scripts can only be paused when this is set. This only makes sense for
        // time-based cutscenes where we cannot continue unless time is able to progress.
        // When false, the true state of ScriptManager::IsPaused is
        // ignored for this script instance.
        private bool mCanBePaused = false;

        /// <summary>
        /// Comma-split paths from WaitForScriptObject, looked up in ScriptIDRegistry on every
        /// Update.
        /// </summary>
        private string[] mWaitScriptObjects = null;
        /// <summary>
        /// When false, Update would wait for the objects to be gone instead of present;
        /// WaitForScriptObject always sets it true.
        /// </summary>
        private bool mWaitForObjectsExists = false;
        /// <summary>
        /// When true, a found object must also be active in the hierarchy before the wait ends.
        /// </summary>
        private bool mWaitForObjectsActive = true;
        /// <summary>
        /// One entry per comma-separated path from WaitForEntity; each entry keeps the path both
        /// whole and split on '.'.
        /// </summary>
        private WaitEntityPath[] mWaitEntities = null;
        /// <summary>
        /// When true, an entity found by path must also be not hidden before the wait ends.
        /// </summary>
        private bool mWaitForEntityVisible = false;
        /// <summary>
        /// Same meaning as mWaitForObjectsExists but for entity waits; WaitForEntity always sets it
        /// true.
        /// </summary>
        private bool mWaitForEntityExists = true;

        /// <summary>
        /// True in the three states that Update polls. Dialog and WaitingForServer are left out, so
        /// a pending timeout does not count down while a dialog loads or the server runs.
        /// </summary>
        public bool NeedsUpdate
        {
            get
            {
                return mState == ExecutionState.Suspended || mState == ExecutionState.WaitForScriptObject ||
                       mState == ExecutionState.Entity;
            }
        }

        /// <summary>
        /// Write-only; the array is read when the next lock is built.
        /// </summary>
        public string[] AlwaysEnableEntities
        {
            set { mAlwaysEnableEntities = value; }
        }

        /// <summary>
        /// Read in ResumeServer, which locks all input while the server runs when this is true.
        /// </summary>
        public bool AutoLock
        {
            get { return mAutoLock; }
            set { mAutoLock = value; }
        }

        /// <summary>
        /// Only the change to true is acted on here. If the manager is already paused,
        /// OnPauseStateChanged(true) runs at once so open dialogs are parked immediately.
        /// </summary>
        public bool CanBePaused
        {
            get { return mCanBePaused; }
            set
            {
                mCanBePaused = value;
                // Make sure hidden game object is setup appropriately if we are already paused
                if (mCanBePaused && ScriptManager.Inst.IsPaused)
                    OnPauseStateChanged (mCanBePaused);
            }
        }

        public bool IsPaused
        {
            // Only can be paused if can be paused
            get { return CanBePaused && ScriptManager.Inst.IsPaused; }
        }

        /// <summary>
        /// Set only by SetAsDebugScriptInstance.
        /// </summary>
        public bool IsDebugScript
        {
            get { return mIsDebugScript; }
        }

        /// <summary>
        /// Sends the client script version before anything else, then calls Init(this) on each
        /// default library in array order and adds it to the list. That array order becomes the
        /// order in which Run offers commands.
        /// </summary>
        public void Init(string id, IScriptComms comms, ScriptFunctionLibrary[] defaultLibraries)
        {
            mId = id;
            mComms = comms;
            mComms.SendClientScriptVersion (id, CLIENT_SCRIPT_VER);
            int count = defaultLibraries.Length;
            mLibraries = new List<ScriptFunctionLibrary>(count);
            for (int i = 0; i < count; i++)
            {
                ScriptFunctionLibrary library = defaultLibraries[i];
                library.Init(this);
                mLibraries.Add(library);
            }
        }

        /// <summary>
        /// Destroy calls run first so their commands still find the libraries and dialogs. Input
        /// locks and parent restrictions are released before the lock entity is disposed, and
        /// libraries are disposed before the collections are nulled.
        /// </summary>
        public override void Dispose()
        {
            ProcessDestroyCalls(); // Functions using run on destroy may try to use libraries, easier to run this first
            base.Dispose();
            ClearInputLocks();
            ClearInputParentLockRestriction();

            // The count is taken once; disposing a library here does not remove it from the list.
            for (int i = mLibraries.Count, index = 0; index < i; index++)
            {
                mLibraries[index].Dispose();
            }

            Disposable.SafeDispose (ref mLockedEntity);

            if (mScriptDialogs != null)
            {
                // The field is nulled before the dialogs are closed, so each dialog's
                // OnDialogClosed handler returns early instead of removing entries from the
                // dictionary being enumerated.
                Dictionary<string, DialogController> dialogs = mScriptDialogs;
                mScriptDialogs = null;
                foreach (DialogController tempDialogController in dialogs.Values)
                {
                    tempDialogController.Close();
                }
            }
            // Destroying the root would also destroy any dialog still parked under it, which is
            // what the assertion checks for first.
            if (mHiddenGameObjectRoot != null)
            {
                DebugUtils.Assert (mHiddenGameObjectRoot.transform.childCount == 0, "Disposing hidden game object but it still has ", mHiddenGameObjectRoot.transform.childCount, 
                    " children.");
                UnityEngine.Object.Destroy (mHiddenGameObjectRoot);
            }
            mHiddenDialogs = null;
            mComms = null;
            mLibraries = null;
            mCallOnResume = null;
            mRunOnResume = null;
            mRunOnDestroy = null;
            mLockedGameObjects = null;
            mLockedGameObjectParents = null;
            mWaitEntities = null;
            mWaitScriptObjects = null;
            mTimeoutCall = null;
            mAlwaysEnableEntities = null;
        }

        /// <summary>
        /// Releases the old UI-wide lock, unregisters each lock object from UICamera and empties
        /// the lock entity's list, but keeps the lock entity itself; StopLockingInput also disposes
        /// it.
        /// </summary>
        private void ClearInputLocks()
        {
            UICamera.LockUIInput = false;
            if (mLockedGameObjects != null)
            {
                foreach (GameObject obj in mLockedGameObjects)
                {
                    UICamera.RemoveInputLockObject (obj);
                }
                mLockedGameObjects.Clear();
            }
            if (mLockedEntity != null && mLockedEntity.LockedEntities != null)
                mLockedEntity.LockedEntities.Clear();
        }

        /// <summary>
        /// Parks a dialog under the hidden root, but only while this script is paused. A controller
        /// already in the list is skipped, so repeated calls do not overwrite its saved parent with
        /// the hidden root. OnAnyDialogLoaded calls this for every new dialog, so dialogs that load
        /// during a pause are hidden too.
        /// </summary>
        public void UpdatePausedDialogState(DialogController controller)
        {
            if (IsPaused && controller != null)
            {
                DebugUtils.Assert (mHiddenGameObjectRoot != null, "Script is paused but no hidden game object root exists");
                DebugUtils.Assert (mHiddenDialogs != null, "Script is paused but no list of hidden dialogs");
                foreach (HiddenDialog dialog in mHiddenDialogs)
                {
                    if (dialog.Dialog == controller)
                        return;
                }

                Transform prev = controller.transform.parent;
                controller.transform.parent = mHiddenGameObjectRoot.transform;
                mHiddenDialogs.Add(new HiddenDialog { Dialog = controller, PreviousTransform = prev } );
            }
        }

        /// <summary>
        /// Does nothing unless the script can be paused. On unpause it restores each parked dialog
        /// that still exists and drops the list. On pause it creates the list, creates the hidden
        /// root once and parks every open script dialog. The null checks on mHiddenDialogs make a
        /// repeated call with the same value leave the dialogs where they are. Libraries are
        /// notified on every call that passes the CanBePaused check.
        /// </summary>
        public void OnPauseStateChanged(bool isPaused)
        {
            if (CanBePaused)
            {
                if (!isPaused && mHiddenDialogs != null)
                {
                    // Move dialogs back to their original transforms
                    foreach (HiddenDialog dialog in mHiddenDialogs)
                    {
                        if (dialog.Dialog != null && !dialog.Dialog.IsDisposed) // It would be weird if any of these dialogs were disposed
                            dialog.Dialog.transform.parent = dialog.PreviousTransform;
                    }

                    mHiddenDialogs = null;
                }
                else if (isPaused && mHiddenDialogs == null)
                {
                    mHiddenDialogs = new List<HiddenDialog> ();
                    // Setup hidden game objects
                    if (mHiddenGameObjectRoot == null)
                    {
                        // Builds the name from the shared builder; id "7" gives
                        // "HiddenDialogsScriptID: 7". The object is made inactive so every dialog
                        // parented under it is inactive in the hierarchy.
                        mHiddenGameObjectRoot = new GameObject (StringUtil.EmptyStringBuilder.Append ("HiddenDialogsScriptID: ").Append (mId).ToString());
                        mHiddenGameObjectRoot.SetActive (false);
                        // Parented under the UI root with an identity local transform, so parked
                        // dialogs keep the same parent space as the UI.
                        mHiddenGameObjectRoot.transform.parent = Game.Game.Inst.UIRoot.transform;
                        mHiddenGameObjectRoot.transform.localPosition = Vector3.zero;
                        mHiddenGameObjectRoot.transform.localScale = Vector3.one;
                        mHiddenGameObjectRoot.transform.localRotation = Quaternion.identity;
                    }
                    // Hide active dialogs
                    if (mScriptDialogs != null)
                    {
                        foreach (DialogController dialog in mScriptDialogs.Values)
                        {
                            UpdatePausedDialogState (dialog);
                        }
                    }
                }

                // Notify the libraries
                foreach(ScriptFunctionLibrary library in mLibraries)
                {
                    library.OnPauseStateChanged(isPaused);
                }
            }
        }

        /// <summary>
        /// Appends to the given builder, or to the shared empty builder when none is given. Id "7"
        /// and identifier "intro:12" give "Script[7:intro:12] ".
        /// </summary>
        public StringBuilder LogPrefix(StringBuilder builder=null)
        {
            if (builder == null) builder = StringUtil.EmptyStringBuilder;
            return builder.Append("Script[").Append(mId).Append(':').Append(mLogIdentifier).Append("] ");
        }

        /// <summary>
        /// Arms a timeout for the coming suspension. Update counts it down by dt, and ResumeServer
        /// clears both values, so each timeout covers at most one suspension.
        /// </summary>
        public void SetNextSuspendTimeout(float time, Call call=null)
        {
            mTimeout = time;
            mTimeoutCall = call;
        }

        /// <summary>
        /// The call is processed by ProcessResumeCalls after the next ResumeServer.
        /// </summary>
        public void AddCallOnResume(Call call)
        {
            mCallOnResume.Add(call);
        }

        private void AddRunOnResume(string cmd, string[] args)
        {
            mRunOnResume.Add(new PendingScriptCall { Cmd = cmd, Args = args });
        }

        /// <summary>
        /// Direct Call objects run before queued script commands. Each queued command goes through
        /// Run with isResumeCall true, so it is logged as a resume command and not as a fatal
        /// out-of-state execute. The counts are read once before the loops.
        /// </summary>
        private void ProcessResumeCalls()
        {
            int callOnResumeCount = mCallOnResume.Count;
            int runOnResumeCount = mRunOnResume.Count;

            if (callOnResumeCount == 0 && runOnResumeCount == 0)
                return;

            for (int i = 0; i < callOnResumeCount; i++)
                mCallOnResume[i].Process();

            for (int i = 0; i < runOnResumeCount; i++)
            {
                PendingScriptCall call = mRunOnResume[i];
                log.Info(LogPrefix(), "Running resume call: ", call.ToString());
                Run(null, null, null, call.Cmd, call.Args, true);
            }

            mCallOnResume.Clear();
            mRunOnResume.Clear();
        }

        /// <summary>
        /// Unlike the resume list, this list is created only when the first destroy call is queued.
        /// </summary>
        private void AddRunOnDestroy(string cmd, string[] args)
        {
            if (mRunOnDestroy == null)
                mRunOnDestroy = new List<PendingScriptCall>();
            mRunOnDestroy.Add(new PendingScriptCall { Cmd = cmd, Args = args });
        }

        private void ClearRunOnDestroyCalls()
        {
            if (mRunOnDestroy != null)
                mRunOnDestroy.Clear();
        }

        /// <summary>
        /// Each call runs inside its own try block, so one failing command is reported remotely and
        /// the remaining ones still run, and no exception escapes Dispose.
        /// </summary>
        private void ProcessDestroyCalls()
        {
            if (mRunOnDestroy == null)
                return;

            for (int i = 0, count = mRunOnDestroy.Count; i < count; ++i)
            {
                PendingScriptCall call = mRunOnDestroy[i];
                try
                {
                    log.Info(LogPrefix(), "Running destroy call: ", call.ToString());
                    Run(null, null, null, call.Cmd, call.Args, true);
                }
                catch(Exception exc)
                {
                    log.Remote("CRITICAL.ScriptInstance.ProcessDestroyCalls", "Error while running destroy call: ", call.ToString(), ", Exception: ", exc);
                }
            }

            mRunOnDestroy.Clear();
        }

        /// <summary>
        /// Sets Suspended and tells each library. Callers such as LoadDialog and the wait methods
        /// then replace the state with a more specific one.
        /// </summary>
        public void SuspendExecution()
        {
            log.Info(LogPrefix(), "Suspending execution");
            mState = ExecutionState.Suspended;

            for (int i = mLibraries.Count, index = 0; index < i; index++)
            {
                mLibraries[index].OnSuspendClient();
            }
        }

        /// <summary>
        /// Rejects the call when no response id is pending. The id is captured and reset before
        /// anything is sent, so a second resume for the same command fails the guard. The message
        /// is a plain resume when withData is null and a returned variable otherwise. Libraries are
        /// then notified, the timeout is cleared and queued resume calls run.
        /// </summary>
        void ResumeServer(string withData=null)
        {
            if (mResponseId == "-1")
            {
                log.Error(LogPrefix(), "Unexpected resume server call");
                return;
            }

            // State is set before the comms call, so a command that arrives during the send finds
            // the instance already waiting on the server.
            string responseId = mResponseId;
            mResponseId = "-1";
            mState = ExecutionState.WaitingForServer;

            // Lock our input until the next cmd is received from the server.
            // This is so we can avoid displaying dialogs when the next (supposedly) bye cmd
            // closes the script before the client even gets a chance to open the dialog.
            // Any cmd that isn't bye (and unsuspends us) will unlock input from us automatically
            if(mAutoLock)
                LockAllInput();

            if (withData == null)
            {
                log.Info(LogPrefix(), "Resuming execution on server");
                mComms.ResumeScript(mId, responseId);
            }
            else
            {
                log.Info(LogPrefix(), "Returning data to server: ", withData);
                mComms.ReturnScriptVariable(mId, responseId, withData);
            }

            for (int i = mLibraries.Count, index = 0; index < i; index++)
            {
                mLibraries[index].OnResumeServer();
            }

            // We may queue up other tasks like loading dialog and resuming server from bye in post process,
            // so the waiting state and timeout are reset before they run and not after
            mState = ExecutionState.WaitingForServer;
            mTimeout = -1f;
            mTimeoutCall = null;

            ProcessResumeCalls();
        }

        /// <summary>
        /// A name that is already open is logged and the server is resumed at once, so the script
        /// does not stall waiting for a dialog that will never load. Otherwise the dialog is queued
        /// with UIManager, and OnDialogLoad resumes the server once it has loaded.
        /// </summary>
        public void LoadDialog(string name, int layer, string path, string context=null,
                               Call<GameObject> callback=null)
        {
            if (mScriptDialogs.ContainsKey (name))
            {
                ScriptInstance.log.Error (LogPrefix(), "Dialog '", name, "' has already been created for this instance");
                ResumeServer (null);
                return;
            }

            SuspendExecution();
            mState = ExecutionState.Dialog;

            UIManager.Inst.QueueDialog (name, path, Call<GameObject>.Make<string, string, Call<GameObject>>(OnDialogLoad, name, context, callback), layer, 10);
        }

        /// <summary>
        /// Has no duplicate-name check; an open dialog with the same name is closed and replaced in
        /// OnAnyDialogLoaded when the new one loads.
        /// </summary>
        public void LoadAnimatedDialog(string name, int layer, string path, string context=null,
                                       Call<GameObject> callback=null)
        {
            SuspendExecution();
            mState = ExecutionState.Dialog;
            UIManager.Inst.QueueDialog (name, path, Call<GameObject>.Make<string, string, Call<GameObject>>(OnDialogLoad, name, context, callback), layer, 10);
        }

        // Only called when a dialog resume server call is needed by loadDialog
        public void OnDialogLoad(GameObject go, string name, string context, Call<GameObject> callback)
        {
            // The dialog is registered before the optional callback runs, so the callback can
            // already reach it by name through GetDialog.
            OnAnyDialogLoaded (name, go, context);

            if (callback != null)
                callback.Process (go);

            ResumeServer(null);
        }

        /// <summary>
        /// The loaded object must carry a DialogController, since the controller is used directly.
        /// A dialog already open under the same name is closed and replaced. The close handler
        /// removes the entry only if it still maps to this controller, so closing a replaced dialog
        /// does not remove its successor.
        /// </summary>
        public void OnAnyDialogLoaded(string name, GameObject go, string context)
        {
            if (context != null)
                go.SetContext (context);

            DialogController controller = go.GetComponent<DialogController>();
            controller.DialogScriptName = name;

            DialogController oldDialog;
            if (mScriptDialogs.TryGetValue (name, out oldDialog))
            {
                oldDialog.Close();
                log.Warn(LogPrefix(), "Removing old dialog using name: ", name);
                mScriptDialogs.Remove (name);
            }

            mScriptDialogs.Add (name, controller);
            // lambdas and local variables don't mix
            controller.OnDialogClosed += () =>
            {
                if (IsDisposed || mScriptDialogs == null) // dialog could be destroyed before the other scripts
                    return;

                DialogController dialog;
                if (mScriptDialogs.TryGetValue (name, out dialog) && dialog == controller)
                {
                    mScriptDialogs.Remove(name);
                }
            };
            controller.InitScriptDialog();

            UpdatePausedDialogState (controller);
        }

        /// <summary>
        /// Creates the lock entity once and inserts it at index 0 of the script dialog layer
        /// entity; the assertion checks that the layer exists before it is used.
        /// </summary>
        private void CreateLockedEntity()
        {
            if (mLockedEntity == null)
            {
                mLockedEntity = (LockInputToEntity) EntityManager.Inst.CreateBlankEntity ("lock", "LockInputToEntity");
                Entity.Entity scriptDialogLayer = GetEntity (SCRIPT_DIALOG_LAYER);
                DebugUtils.Assert (scriptDialogLayer != null, "Cannot find entity: ", SCRIPT_DIALOG_LAYER);

                scriptDialogLayer.AddChildAt (mLockedEntity, 0);
                mLockedEntity.Init();
            }
        }

        /// <summary>
        /// Takes a comma-separated list. Paths found in ScriptIDRegistry become UICamera required
        /// parents, and the other paths are kept in mInputLockParentRestrictions and resolved to
        /// entities for the current lock. For "a,b", where only "a" is registered, object a is
        /// added to mLockedGameObjectParents and "b" to the stored paths.
        /// </summary>
        public void SetInputLockOnlyOnParents(string parents)
        {
            ClearInputParentLockRestriction();
            List<string> parentPaths = new List<string>();
            List<Entity.Entity> parentEntities = new List<Entity.Entity>();
            if (!string.IsNullOrEmpty(parents))
            {
                FindScriptableObjects(parents.Split(','), parentEntities, mLockedGameObjectParents, parentPaths, null);
            }
            mInputLockParentRestrictions = parentPaths.ToArray();
            if (mLockedEntity != null)
            {
                mLockedEntity.InputLockParentRestrictions = parentEntities;
            }
            foreach (GameObject parent in mLockedGameObjectParents)
            {
                UICamera.AddLockInputRequiredParent(parent);
            }
        }

        /// <summary>
        /// Undoes SetInputLockOnlyOnParents on both the lock entity and UICamera, and empties the
        /// parent list so the same objects are not removed twice.
        /// </summary>
        public void ClearInputParentLockRestriction()
        {
            if (mLockedEntity != null)
            {
                mLockedEntity.InputLockParentRestrictions = null;
            }
            if (mLockedGameObjectParents != null)
            {
                foreach (GameObject parent in mLockedGameObjectParents)
                {
                    UICamera.RemoveLockInputRequiredParent(parent);
                }
            }
            mInputLockParentRestrictions = null;
            if (mLockedGameObjectParents != null)
                mLockedGameObjectParents.Clear();
        }

        /// <summary>
        /// Duplicates are ignored. The entity joins the current lock right away, if one exists, and
        /// every later lock through LockInputToEntityObject.
        /// </summary>
        public void ManualEnableInputOnEntity(Entity.Entity ent)
        {
            if (mManualEnabledEntities == null)
                mManualEnabledEntities = new List<Entity.Entity>();

            if (mManualEnabledEntities.Contains (ent))
                return;

            mManualEnabledEntities.Add (ent);
            if (mLockedEntity != null)
                mLockedEntity.LockedEntities.Add (ent);
        }

        /// <summary>
        /// Removes the entity from the manual list and from the current lock, if one exists.
        /// </summary>
        public void RemoveManualEnableInput(Entity.Entity ent)
        {
            if (mManualEnabledEntities == null)
                return;

            mManualEnabledEntities.Remove (ent);

            if (mLockedEntity != null)
                mLockedEntity.LockedEntities.Remove (ent);
        }

        /// <summary>
        /// Rebuilds the lock from scratch. The entity list used here is the lock entity's own list,
        /// so FindScriptableObjects writes straight into it after ClearInputLocks has emptied it.
        /// Always-enabled paths come first, then the given comma-separated paths, then manually
        /// enabled entities. Parent restrictions are resolved again from their stored paths,
        /// reusing the lock's existing list when there is one.
        /// </summary>
        public void LockInputToEntityObject(string entityPath, bool andChildren)
        {
            CreateLockedEntity();

            ClearInputLocks();
            mLockedEntity.IncludeChildren = andChildren;

            List<Entity.Entity> entitiesToEnable = mLockedEntity.LockedEntities;

            if (mAlwaysEnableEntities != null)
                FindScriptableObjects (mAlwaysEnableEntities, entitiesToEnable, mLockedGameObjects);

            if (!string.IsNullOrEmpty(entityPath))
            {
                FindScriptableObjects(entityPath.Split(','), entitiesToEnable, mLockedGameObjects);
            }

            if (mManualEnabledEntities != null)
                entitiesToEnable.AddRange (mManualEnabledEntities);

            if (mInputLockParentRestrictions != null)
            {
                List<Entity.Entity> lockParents = mLockedEntity.InputLockParentRestrictions;
                if(lockParents == null)
                {
                    lockParents = new List<Entity.Entity>();
                }
                else
                {
                    lockParents.Clear();
                }
                FindScriptableObjects(mInputLockParentRestrictions, lockParents, null);
                mLockedEntity.InputLockParentRestrictions = lockParents;
            }
            else
            {
                mLockedEntity.InputLockParentRestrictions = null;
            }

            foreach (GameObject gameObject in mLockedGameObjects)
            {
                UICamera.AddInputLockObject (gameObject);
            }

            // Clear the input buffer so that entities don't react to old input (i.e., scrolls that finish their animation)
            InputManager.Inst.ClearInputBuffer();
        }

        /// <summary>
        /// Releases every lock and disposes the lock entity; a later lock creates a new one through
        /// CreateLockedEntity.
        /// </summary>
        public void StopLockingInput()
        {
            ClearInputLocks();
            Disposable.SafeDispose(ref mLockedEntity);
        }

        /// <summary>
        /// Locks with no target path, which enables only the always-enabled and manually enabled
        /// entities. An empty always-enable array skips that step entirely. When no UI object was
        /// locked, the UI-wide lock is used instead.
        /// </summary>
        public void LockAllInput()
        {
            ClearInputLocks();

            CreateLockedEntity();
            if(mAlwaysEnableEntities == null || mAlwaysEnableEntities.Length > 0)
            {
                LockInputToEntityObject (null, false);
            }

            // If no UI elements were locked, fallback to the OLD_script_dialog_input
            // that use to prevent the UICamera collider from receiving input
            // i.e., the old blocking behavior for scripts
            if (mLockedGameObjects.Count == 0)
                UICamera.LockUIInput = true;
        }

        /// <summary>
        /// Each path is first looked up in ScriptIDRegistry. A hit goes to gameObjects, and to
        /// scriptIdPaths only when gameObjects is also given. A miss records the path in
        /// gameEntityPaths and, when entityList is given, the entity resolved by GetEntity. Paths
        /// that resolve to nothing are skipped without a log.
        /// </summary>
        private void FindScriptableObjects(string[] entityPaths, List<Entity.Entity> entityList, List<GameObject> gameObjects, List<string> gameEntityPaths = null, List<string> scriptIdPaths = null)
        {
            for (int i=0, c = entityPaths.Length; i < c; i++)
            {
                string path = entityPaths[i];

                GameObject obj = ScriptIDRegistry.Inst.GetObject (path);
                if (obj != null)
                {
                    if (gameObjects != null)
                    {
                        gameObjects.Add (obj);
                        if (scriptIdPaths != null)
                        {
                            scriptIdPaths.Add(path);
                        }
                    }
                }
                else
                {
                    if (gameEntityPaths != null)
                    {
                        gameEntityPaths.Add(path);
                    }
                    if (entityList != null)
                    {
                        Entity.Entity entity = GetEntity(path);
                        if (entity != null)
                        {
                            entityList.Add (entity);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Splits on '.', so "hud.menu.button" becomes three tokens that are matched one per level
        /// of the tree.
        /// </summary>
        public Entity.Entity GetEntity(string id)
        {
            return GetEntity(id.Split('.'));
        }

        /// <summary>
        /// The first library that returns a non-null entity wins; only when none does is the path
        /// walked from the entity root.
        /// </summary>
        public Entity.Entity GetEntity(string[] tokens)
        {
            foreach (ScriptFunctionLibrary library in mLibraries)
            {
                Entity.Entity result = library.GetEntity(tokens);
                if (result != null)
                {
                    return result;
                }
            }
            return GetEntityFrom (EntityRoot, tokens);
        }

        /// <summary>
        /// Paths are split on ',' and each path on '.'; "hud.button,map" gives two waits, the first
        /// with tokens "hud" and "button". Execution stays suspended until Update finds every path.
        /// </summary>
        public void WaitForEntity(string entityList, bool waitForVisible=false)
        {
            SuspendExecution();
            mState = ExecutionState.Entity;
            string[] entities = entityList.Split(',');
            mWaitEntities = new WaitEntityPath[entities.Length];
            for (int i=0; i<entities.Length; ++i)
            {
                mWaitEntities[i] = new WaitEntityPath { Path = entities[i].Split('.'), FullPath = entities[i] };
            }
            mWaitForEntityVisible = waitForVisible;
            mWaitForEntityExists = true;
        }

        /// <summary>
        /// Update resumes the server once every comma-separated path is registered, and, when
        /// waitForObjectsActive is true, active in the hierarchy.
        /// </summary>
        public void WaitForScriptObject(string entityList, bool waitForObjectsActive=false)
        {
            SuspendExecution();
            mState = ExecutionState.WaitForScriptObject;
            mWaitScriptObjects = entityList.Split(',');
            mWaitForObjectsActive = waitForObjectsActive;
            mWaitForObjectsExists = true;
        }

        public Root EntityRoot { get { return EntityManager.Inst.EntityRoot; } }

        /// <summary>
        /// Looks in this script's own dialogs first, then in ScriptIDRegistry, then among UIManager
        /// dialog packages by tag, and returns null when none match.
        /// </summary>
        public DialogController GetDialog(string name)
        {
            DialogController result;
            if (mScriptDialogs.TryGetValue (name, out result))
                return result;

            GameObject obj = ScriptIDRegistry.Inst.GetObject (name);
            if (obj != null)
                return obj.GetComponent<DialogController>();

            DialogPackage package = UIManager.Inst.GetDialogPackageWithTag (name);
            if (package != null && package.Dialog != null)
                return package.Dialog;

            return null;
        }

        /// <summary>
        /// Checks only dialogs this instance opened, unlike GetDialog.
        /// </summary>
        public bool HasDialog(string name)
        {
            return mScriptDialogs.ContainsKey (name);
        }

        /// <summary>
        /// Because GetDialog also searches the registry and UIManager, this can close dialogs
        /// opened elsewhere. The check on go uses Unity's object test, which is false for a
        /// destroyed controller.
        /// </summary>
        public void CloseDialog(string name)
        {
            DialogController go = GetDialog (name);
            if (go)
            {
                go.Close();
                mScriptDialogs.Remove (name);
            }
            mScriptDialogs.Remove (name);
        }

        /// <summary>
        /// Only the first comma-separated token is checked: if it names one of this script's
        /// dialogs, that dialog's object is returned, otherwise go comes back unchanged. "d,x" with
        /// dialog "d" open gives d's game object.
        /// </summary>
        public GameObject GetUIGameObject(GameObject go, string id)
        {
            string[] tokens = id.Split(',');
            for (int i = 0; go != null && i < tokens.Length; i++)
            {
                if (i == 0 && mScriptDialogs.ContainsKey(tokens[i]))
                    go = mScriptDialogs[tokens[i]].gameObject;
            }

            return go;
        }

        /// <summary>
        /// Walks one FindChild per token and stops at the first missing child, returning null. An
        /// empty token array returns e itself.
        /// </summary>
        public Entity.Entity GetEntityFrom(Entity.Entity e, string[] tokens)
        {
            for (int i=0; e != null && i<tokens.Length; e=e.FindChild(tokens[i]), i++)
            {}
            return e;
        }

        public void SetAsDebugScriptInstance()
        {
            mIsDebugScript = true;
        }

        /// <summary>
        /// Wraps Run in a void signature so it can be stored as the timeout Call in
        /// setNextCallTimeoutOrCall.
        /// </summary>
        public void RunDiscardingResult(string responseId, string block, string line, string cmd, string[] args, bool isResumeCall=false)
        {
            Run(responseId, block, line, cmd, args, isResumeCall);
        }

        /// <summary>
        /// Records the response id and log identifier only for server calls that carry all three
        /// ids. Then it handles the global commands or offers the command to each library until one
        /// accepts it. The return value is true when some handler accepted the command.
        /// </summary>
        public bool Run(string responseId, string block, string line, string cmd, string[] args, bool isResumeCall=false)
        {
            bool result = false;

            if (responseId != null && block != null && line != null)
            {
                mLogIdentifier = StringUtil.EmptyStringBuilder.Append(block).Append(':').Append(line).ToString();
                mResponseId = responseId;
            }

            // Queued resume and destroy commands run outside WaitingForServer on purpose and are
            // only logged as info.
            if (mState != ExecutionState.WaitingForServer)
            {
                if (!isResumeCall)
                    log.Fatal(LogPrefix(), "Received execute command but not waiting on server: ", cmd);
                else
                    log.Info(LogPrefix(), "Running resume command: ", cmd);
            }

            // Global commands go here

            if (cmd == "callOnResume" && args.Length >= 1)
            {
                string command = args[0];
                string[] callArgs = new string[args.Length - 1];
                for (int i = 0; i < args.Length - 1; i++)
                {
                    callArgs[i] = args[i + 1];
                }
                AddRunOnResume(command, callArgs);
                result = true;
            }
            else if (cmd == "callOnDestroy" && args.Length >= 1)
            {
                string command = args[0];
                string[] callArgs = new string[args.Length - 1];
                for (int i = 0; i < args.Length - 1; i++)
                {
                    callArgs[i] = args[i + 1];
                }
                AddRunOnDestroy(command, callArgs);
                result = true;
            }
            else if (cmd == "clearCallOnDestroy")
            {
                ClearRunOnDestroyCalls();
                result = true;
            }
            else if (cmd == "setNextCallTimeoutOrCall" && args.Length >= 2)
            {
                float time = float.Parse (args[0], System.Globalization.CultureInfo.InvariantCulture);
                string command = args[1];
                string[] callArgs = new string[args.Length - 2];
                // args[0] is the timeout in seconds and args[1] the command;
                // "setNextCallTimeoutOrCall 5 foo bar" gives 5f, "foo" and ["bar"]. float.Parse
                // uses the invariant culture and throws on text it cannot read.
                for (int i = 0; i < args.Length - 2; i++)
                {
                    callArgs[i] = args[i + 2];
                }
                // The timeout command goes back through RunDiscardingResult with isResumeCall true and null ids,
                // so it neither replaces mResponseId nor logs a fatal for arriving outside
                // WaitingForServer.
                SetNextSuspendTimeout(time, Call.Make<string, string, string, string, string[], bool>(RunDiscardingResult, null, null, null, command, callArgs, true));
                result = true;
            }
            else
            {
                for (int i = mLibraries.Count, index = 0; index < i; index++)
                {
                    if(mLibraries[index].Run(cmd, args))
                    {
                        result = true;
                        break;
                    }
                }

                // An unknown command is logged as fatal but does not throw; the caller sees false.
                if (!result)
                    log.Fatal(LogPrefix(), "Unknown command: ", cmd);
            }

            // This won't get reset if we suspended the server
            if(mState == ExecutionState.WaitingForServer)
                mResponseId = "-1";

            return result;
        }

        /// <summary>
        /// Returns the first library with a matching name, or null.
        /// </summary>
        public ScriptFunctionLibrary GetActiveLibrary(string name)
        {
            for (int i = mLibraries.Count, index = 0; index < i; index++)
            {
                if (mLibraries[index].Name == name)
                    return mLibraries[index];
            }

            return null;
        }

        /// <summary>
        /// Returns the first library of type T or a subtype, or null.
        /// </summary>
        public T GetActiveLibrary<T>() where T : ScriptFunctionLibrary
        {
            for (int i = mLibraries.Count, index = 0; index < i; index++)
            {
                if (mLibraries[index] is T)
                    return mLibraries[index] as T;
            }
            
            return null;
        }

        /// <summary>
        /// Does nothing when a library of that name is already loaded. A new library is appended,
        /// so commands it shares with earlier libraries still go to them first.
        /// </summary>
        public void LoadLibrary(string name)
        {
            for (int i = mLibraries.Count, index = 0; index < i; index++)
            {
                if (mLibraries[index].Name == name)
                    return;
            }

            // WARNING - Deprecated libraries will return null when asking for the library
            ScriptFunctionLibrary library = ScriptManager.Inst.GetNewLibrary(name);
            if (library != null)
            {
                library.Init(this);
                mLibraries.Add(library);
            }
            else
            {
                log.Error(LogPrefix(), "Unknown library: ", name);
            }
        }

        /// <summary>
        /// Disposes and removes the first library with the name; the early return keeps the stale
        /// count from being used after RemoveAt.
        /// </summary>
        public void UnloadLibrary(string name)
        {
            for (int i = mLibraries.Count, index = 0; index < i; index++)
            {
                if (mLibraries[index].Name == name)
                {
                    mLibraries[index].Dispose();
                    mLibraries.RemoveAt(index);
                    return;
                }
            }
        }

        /// <summary>
        /// Passes the view change to every library in order.
        /// </summary>
        public void OnViewChangeInitiated(RootView.ViewType view)
        {
            for (int i = mLibraries.Count, index = 0; index < i; index++)
            {
                mLibraries[index].OnViewChangeInitiated (view);
            }
        }

        /// <summary>
        /// Nothing runs while paused, not even the timeout countdown. Suspended asks each library
        /// whether to resume; Entity and WaitForScriptObject resume once every awaited path is
        /// satisfied. Then a pending timeout is counted down; with a 5 second timeout and dt 0.5 it
        /// expires on the tenth update, forces the libraries to resume, runs the timeout call and
        /// resumes the server.
        /// </summary>
        public void Update(float dt)
        {
            if (IsPaused)
                return; // Pause all processing

            if (mState == ExecutionState.Suspended)
            {
                for (int i = mLibraries.Count, index = 0; index < i; index++)
                {
                    string withData = null;
                    // A resume here changes the state, but the loop still asks the remaining
                    // libraries in this frame.
                    switch (mLibraries[index].UpdateSuspended (dt, ref withData))
                    {
                        case ScriptUpdateState.Resume:
                            ResumeServer (null);
                            break;
                        case ScriptUpdateState.ResumeWithString:
                            ResumeServer (withData);
                            break;
                        case ScriptUpdateState.ResumeWithData:
                            DebugUtils.Assert (!String.IsNullOrEmpty (withData), LogPrefix(), "Library ", mLibraries[index].Name, " requested to return data to server but no data found");
                            ResumeServer (withData);
                            break;
                    }
                }
            }
            else
            if (mState == ExecutionState.Entity)
            {
                bool move_on = true;
                foreach (WaitEntityPath path in mWaitEntities)
                {
                    GameObject obj = ScriptIDRegistry.Inst.GetObject (path.FullPath);
                    // A registry hit skips the entity lookup, so the visibility check below
                    // applies only to paths that resolved to entities.
                    Entity.Entity e = (obj != null) ? null : GetEntity (path.Path);

                    if (!mWaitForEntityExists)
                    {
                        if (e != null)
                        {
                            move_on = false;
                            break;
                        }
                    }
                    else if ((obj == null && e == null) || (e != null && mWaitForEntityVisible && e.IsHidden))
                    {
                        move_on = false;
                        break;
                    }

                }

                if (move_on)
                {
                    mWaitEntities = null;
                    ResumeServer();
                }
            }
            else if (mState == ExecutionState.WaitForScriptObject)
            {
                bool move_on = true;
                foreach (string path in mWaitScriptObjects)
                {
                    GameObject obj = ScriptIDRegistry.Inst.GetObject (path);
                    if (!mWaitForObjectsExists)
                    {
                        if (obj != null)
                        {
                            move_on = false;
                            break;
                        }
                    }
                    else if (obj == null || (mWaitForObjectsActive && !obj.activeInHierarchy))
                    {
                        move_on = false;
                        break;
                    }
                    
                }
                if (move_on)
                {
                    mWaitEntities = null;
                    ResumeServer();
                }
            }

            // NeedsUpdate is read after any resume above, so a wait that ended this frame does not
            // also count down its timeout.
            if (mTimeout > 0f)
            {
                if (NeedsUpdate)
                {
                    mTimeout -= dt;
                    if (mTimeout <= 0f)
                    {
                        for (int i = mLibraries.Count, index = 0; index < i; index++)
                        {
                            mLibraries[index].OnForceResume();
                        }
                        ScriptInstance.log.Info (LogPrefix(), "State ", mState, " has timed out");
                        if (mTimeoutCall != null)
                        {
                            // The field is cleared before the call runs, so a call that arms a new
                            // timeout is not cleared by this step.
                            Call call = mTimeoutCall;
                            mTimeoutCall = null;
                            call.Process();
                        }
                        mTimeout = -1f;
                        ResumeServer();
                    }
                }
            }
        }

        /// <summary>
        /// Dialog is set by the dialog loaders until the dialog loads; Suspended, Entity and
        /// WaitForScriptObject are the states Update polls.
        /// </summary>
        public enum ExecutionState
        {
            WaitingForServer,
            Suspended,
            Dialog,
            Entity,
            WaitTransitionClose,
            WaitForScriptObject
        }

        /// <summary>
        /// A queued command with its arguments. ToString gives (foo "a" "b") for Cmd "foo" with two
        /// arguments, and (foo) when there are none.
        /// </summary>
        private struct PendingScriptCall
        {
            internal string Cmd;
            internal string[] Args;

            public override string ToString ()
            {
                if (Args != null && Args.Length > 0)
                    return new System.Text.StringBuilder ()
                        .Append ('(')
                        .Append (Cmd)
                        .Append (" \"")
                        .Append (String.Join ("\" \"", Args))
                        .Append ("\")").ToString ();
                else
                    return new System.Text.StringBuilder(Cmd.Length + 2).Append('(').Append(Cmd).Append(')').ToString();
            }
        }

        /// <summary>
        /// A parked dialog and the parent it is returned to on unpause.
        /// </summary>
        struct HiddenDialog
        {
            internal DialogController Dialog;
            internal Transform PreviousTransform;
        }

        /// <summary>
        /// Path is split on '.' for entity lookup; FullPath is kept whole for ScriptIDRegistry.
        /// </summary>
        struct WaitEntityPath
        {
            internal string[] Path;
            internal string FullPath;
        }
    }
}
