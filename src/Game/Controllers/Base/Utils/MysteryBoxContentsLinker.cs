/*
 * Keeps the contents of admin-panel mystery boxes in the client data tree in step with box info
 * from the server. Callers queue a box id with RequestUpdateBoxContents. Requests for the same id
 * are merged, and only one query goes to the base controller at a time. When the OnMysteryBoxInfo
 * event reports a box, HandleOnMysteryBoxInfo adds any item types missing from the box's
 * "contents" list and runs the queued callbacks for that box. Once the current query is answered,
 * it schedules StartNextQuery after a delay. Init must be given a controller before any query can
 * be sent.
 */
using System;
using System.Collections.Generic;

using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;

using Lib.Engine;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;

using Game;
using Game.Entity;
using Game.UIControllers;

using Game.Controllers.Base;

using Game.Utils;

namespace Game.Controllers.Base.Utils {
    public sealed class MysteryBoxContentsLinker : Disposable {
        
        
        
        private static readonly Logger log = Log.GetLoggerForClass(typeof(MysteryBoxContentsLinker));
        
        /// <summary>
        /// Delay handed to the ScheduledCall between an answered query and the request for the next
        /// queued box.
        /// </summary>
        private const float DELAY_BETWEEN_QUERIES = 1.0F;
        
        /// <summary>
        /// Queue of boxes waiting for info, in request order. StartNextQuery always takes the first
        /// entry, and entries leave only when matching info arrives in HandleOnMysteryBoxInfo.
        /// RequestUpdateBoxContents merges duplicates, so each box id appears at most once.
        /// </summary>
        private List<PendingBoxData> mPendingBoxes = new List<PendingBoxData>();
        
        private BaseController mBaseController = null;
        
        // Only one box query is sent to the server at a time.
        // A query is finished once its box info arrives, allowing us to move onto the next request.
        private string mCurrentQuery;
        
        /// <summary>
        /// Non-null while a delayed StartNextQuery is scheduled. RequestUpdateBoxContents checks it
        /// so no second query starts during the delay.
        /// </summary>
        private ScheduledCall mDelayUntilNext;
        
        
        /// <summary>
        /// Re-pointing to a new controller first removes the handler from the old one, so that
        /// controller's events stop reaching this linker.
        /// </summary>
        public void Init(BaseController controller) {
            UnregisterFromBaseController();
            mBaseController = controller;
            RegisterToBaseController();
        }
        
        /// <summary>
        /// Cancels any delayed query and unsubscribes before dropping references. After this the
        /// pending list is null, so no further request or event handling may follow.
        /// </summary>
        public override void Dispose() {
            base.Dispose();
            
            Singleton<Scheduler>.Inst.SafeUnregisterAndDispose(ref mDelayUntilNext);
            UnregisterFromBaseController();
            mBaseController = null;
            mPendingBoxes = null;
        }
        
        /// <summary>
        /// Unsubscribing first keeps the handler from being attached twice when this runs again for
        /// the same controller.
        /// </summary>
        private void RegisterToBaseController() {
            UnregisterFromBaseController();
            
            if(mBaseController != null) {
                // Subscribe to events
                mBaseController.OnMysteryBoxInfo += HandleOnMysteryBoxInfo;
            }
        }
        
        private void UnregisterFromBaseController() {
            if(mBaseController != null) {
                // Unsubscribe from events
                mBaseController.OnMysteryBoxInfo -= HandleOnMysteryBoxInfo;
            }
        }
        
        /****** Data processing ******/
        
        private void HandleOnMysteryBoxInfo(MysteryBoxData boxData) {
            // Info for a box id with no object under "objects." in the data tree is ignored.
            Context boxContext = Context.Root.Exists("objects." + boxData.Name) as Context;
            
            if(boxContext == null) {
                return;
            }
            
            // We're an admin panel box
            if(boxContext.GetValueOrElse("adminPanelBox", 0) == 1) {
                // Set the admin panel box to 0 so we don't reset over and over
                boxContext["adminPanelBox"] = 0;
                
                // Uses a new empty list named "contents" when the box has none.
                ContextList boxContents = boxContext.Get("contents", () => { return new ContextList("contents"); });
                
                // Item types from random and always drops are merged in that order, skipping empty
                // types and duplicates; for example, random [A, B] and always [B, C] give [A, B,
                // C].
                List<string> itemsToAdd = new List<string>(boxData.RandomItems.Count + boxData.AlwaysItems.Count);
                
                // Create a list of items we need to add
                foreach(MysteryBoxItemData randomItem in boxData.RandomItems) {
                    if(!string.IsNullOrEmpty(randomItem.ItemType) && !itemsToAdd.Contains(randomItem.ItemType)) {
                        itemsToAdd.Add(randomItem.ItemType);
                    }
                }
                
                foreach(MysteryBoxItemData alwaysItem in boxData.AlwaysItems) {
                    if(!string.IsNullOrEmpty(alwaysItem.ItemType) && !itemsToAdd.Contains(alwaysItem.ItemType)) {
                        itemsToAdd.Add(alwaysItem.ItemType);
                    }
                }
                
                // Iterate through the contents and remove each item that already exists. Then add the new items to the contents
                boxContents.ForEachListValue(delegate(int k, object v) {
                    Context c = v as Context;
                    
                    if(c != null) {
                        // An entry without a "type" removes the empty string, which is never in
                        // the list because empty types were skipped above.
                        string type = c.GetValueOrElse("type", string.Empty);
                        itemsToAdd.Remove(type);
                    }
                });
                
                foreach(string itemToAdd in itemsToAdd) {
                    // Each type still missing is written under the "NEW" key as a path string
                    // built from the item type.
                    boxContents["NEW"] = ">!/objects." + itemToAdd;
                }
                
                // this is pretty brutal
                for(int i = 0; i < mPendingBoxes.Count; i++) {
                    // Callbacks receive the box id. The index steps back after RemoveAt so the
                    // entry that moves into slot i is still checked.
                    if(mPendingBoxes[i].BoxType == boxData.Name) {
                        List<Call<string>> currentCallbacks = mPendingBoxes[i].Callbacks;
                        
                        foreach(var callback in currentCallbacks) {
                            callback.Process(boxData.Name);
                        }
                        
                        mPendingBoxes.RemoveAt(i);
                        i--;
                    }
                }
            }
            
            // Start next query
            if(mCurrentQuery == boxData.Name) {
                // Only the answer to the outstanding query advances the queue; info for any other
                // box leaves mCurrentQuery as it is.
                mCurrentQuery = null;
                
                // Using a delay helps minimise the spam
                if(mDelayUntilNext == null) {
                    // The delayed call is created once, even if several answers arrive before it
                    // fires.
                    mDelayUntilNext = new ScheduledCall(Call.Make(StartNextQuery), DELAY_BETWEEN_QUERIES);
                    Singleton<Scheduler>.Inst.Register(mDelayUntilNext);
                }
            }
        }
        
        private void StartNextQuery() {
            DebugUtils.Assert(mCurrentQuery == null, "Must not start a new query while one is still processing");
            
            // Disposes the scheduled call that triggered this run and nulls the field, which
            // RequestUpdateBoxContents reads as no delay pending.
            Singleton<Scheduler>.Inst.SafeUnregisterAndDispose(ref mDelayUntilNext);
            
            if(mPendingBoxes.Count > 0 && mBaseController != null) {
                // The entry stays at the front of the queue until its info arrives, so its
                // callbacks can still be found then.
                mCurrentQuery = mPendingBoxes[0].BoxType;
                mBaseController.RequestMysteryBoxInfo(mCurrentQuery);
            }
        }
        
        /****** External Interface ******/
        
        public void RequestUpdateBoxContents(string boxId, Call<string> callback) {
            // Three checks must pass: the object exists, its tag is "MysteryBox", and
            // "adminPanelBox" is 1. Each failure logs locally and remotely and drops the callback
            // without calling it. HandleOnMysteryBoxInfo resets "adminPanelBox" to 0, so a box
            // that has already been updated is rejected here.
            Context boxContext = Context.Root.Exists("objects." + boxId) as Context;
            if(boxContext == null) {
                log.Error("Requested box does not exist: ", boxId);
                log.Remote("ERROR.MysteryBoxContentsLinker.RequestUpdateBoxContents", "Requested box does not exist");
                return;
            }
            
            // Naive method of checking whether the object is a Mystery box. Should be fine for our purpose.
            string tag = boxContext.GetValueOrElse("tag", string.Empty);
            if(tag != "MysteryBox") {
                log.Error("Requested box is not a box. Box: ", boxId, ", Tag: ", tag);
                log.Remote("ERROR.MysteryBoxContentsLinker.RequestUpdateBoxContents", "Requested box is not a box");
                return;
            }
            
            // Safety check; only admin boxes need updating
            int adminBox = boxContext.GetValueOrElse("adminPanelBox", 0);
            if(adminBox != 1) {
                log.Error("Requested to get info for a non admin panel box: ", boxId);
                log.Remote("ERROR.MysteryBoxContentsLinker.RequestUpdateBoxContents", "Requested to get info for a non-admin panel box");
                return;
            }
            
            // Check if we have a pending request for this box type
            for(int i = 0; i < mPendingBoxes.Count; i++) {
                // PendingBoxData is a struct, so pbd is a copy. Its Callbacks list is the same
                // list object as the queued entry's, so adding to it reaches the queue.
                PendingBoxData pbd = mPendingBoxes[i];
                
                if(pbd.BoxType == boxId) {
                    if(callback != null) {
                        pbd.Callbacks.Add(callback);
                    }
                    
                    return;
                }
            }
            
            // Create a new entry
            PendingBoxData newBoxData = new PendingBoxData() { BoxType = boxId, Callbacks = new List<Call<string>>() };
            
            // A null callback still queues the box.
            if(callback != null) {
                newBoxData.Callbacks.Add(callback);
            }
            
            mPendingBoxes.Add(newBoxData);
            
            // Otherwise the new entry waits until the running query or the scheduled delay reaches
            // it.
            if(mCurrentQuery == null && mDelayUntilNext == null) {
                log.Info("No query is currently running, starting new query");
                StartNextQuery();
            }
        }
        
        /// <summary>
        /// Pairs a box id with the callbacks waiting for its contents update.
        /// </summary>
        private struct PendingBoxData {
            public string BoxType;
            public List<Call<string>> Callbacks;
        }
    }
}
