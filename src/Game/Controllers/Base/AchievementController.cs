using Lib.Core.Logging;

namespace Game.Controllers.Base {
    /// <summary>
    /// Syncs achievement progress with the platform service: loads the platform list once, then
    /// forwards progress events and retries posts the service asks to have retried.
    /// </summary>
    public sealed class AchievementController : BaseObjectController {
	     public const string CONTEXT_ACHIEVEMENTS_ENABLED = "enabled";

        /// <summary>
        /// One outstanding resend for an achievement id; Count is the number of resends already
        /// scheduled for it, Timer the scheduled process that fires it.
        /// </summary>
        private struct ReRequestData {
            internal global::System.String Id;
            internal global::System.Int32 Count;
            internal global::Lib.Engine.Event.Process Timer;
        }

		private static readonly global::Lib.Core.Logging.Logger log = global::Lib.Core.Logging.Log.GetLoggerForClass(typeof(global::Game.Controllers.Base.AchievementController));

        // Events
        private const string EVT_ACHIEVEMENT_PROGRESS = "ac";

        // Misc
        private const float RESEND_TIMER = 2.0f;
        /// <summary>
        /// With RESEND_TIMER this allows at most two resends per progress update, each two seconds
        /// after the failed response.
        /// </summary>
        private const int MAX_RESEND = 2;

        private const float LIST_RETRY_TIMER = 2.0f;
        /// <summary>
        /// The list request is retried at most twice, two seconds apart, before the controller
        /// gives up and stays disabled.
        /// </summary>
        private const int MAX_LIST_RETRY = 2;

        /// <summary>
        /// Holds at most one entry per id, since every new post or response first removes any entry
        /// for that id.
        /// </summary>
        private global::System.Collections.Generic.List<ReRequestData> mPendingRepostData = new global::System.Collections.Generic.List<ReRequestData>();


        // State information
        private global::System.Boolean mStartedLoadingAchievements; // we dont want to repeat our initialisation code
        private global::System.String mPlatformCode;
        /// <summary>
        /// Stays null until the platform list loads; progress events arriving before then are
        /// dropped.
        /// </summary>
        private global::System.Collections.Generic.List<global::Game.Descriptor.Achievements.PlatformAchievementDescr> mPlatformAchievements;

        /// <summary>
        /// Non-null only while a list retry is scheduled, which stops a second retry timer being
        /// started.
        /// </summary>
        private global::Lib.Engine.Event.Process mPendingRequestList;
        private global::System.Int32 mListRetryCount;

		public override void Init(global::Game.Controllers.BaseController controller, global::System.String context, global::System.Boolean isPlacement)
		{
			base.Init(controller, context, isPlacement);
            // Progress tracking stays disabled until the platform list has loaded.
            CurrentContext[CONTEXT_ACHIEVEMENTS_ENABLED] = 0;
		}

		public override void Dispose()
		{
			base.Dispose();
            // Timers are unregistered before the list is dropped so none can fire into a disposed
            // controller.
            if(null != mPendingRepostData)
            {
                foreach(ReRequestData data in mPendingRepostData)
                {
                    Lib.Engine.Event.Process timer = data.Timer;
                    SafeUnRegisterProcess(ref timer);
                }
                mPendingRepostData = null;
            }

            mPlatformAchievements = null;

            SafeUnRegisterProcess(ref mPendingRequestList);
		}


        /// <summary>
        /// Drops all platform state and pending timers, then starts loading again as if base data
        /// had just arrived.
        /// </summary>
        public void ResetAchievements()
        {
            // Reset all the special state handling information
            mStartedLoadingAchievements = false;
            mPlatformCode = null;
            mPlatformAchievements = null;
            SafeUnRegisterProcess(ref mPendingRequestList);
            mListRetryCount = 0;
            if(null != mPendingRepostData)
            {
                foreach(ReRequestData data in mPendingRepostData)
                {
                    Lib.Engine.Event.Process timer = data.Timer;
                    SafeUnRegisterProcess(ref timer);
                }
                // A fresh list replaces the old one; the removed timers were unregistered just
                // before.
                mPendingRepostData = new global::System.Collections.Generic.List<ReRequestData>();
            }

            // Disable the achievements
            CurrentContext[CONTEXT_ACHIEVEMENTS_ENABLED] = 0;

            // add the TWO events required for achievements to request on the object instance properties
            OnInitialBaseDataLoaded();
        }

        /// <summary>
        /// Attempt to remove the pending re-try data for the specified achievement, should an id not be
        /// specified then the number currently pending for this controller will be returned.
        /// </summary>
        /// <param name="id">Null to return number currently pending, otherwise remove for specific id.</param>
        /// <returns>-1 if id was not found or null was given, otherwise the number of attempts made for this id.</returns>
        private global::System.Int32 RemovePendingRetry(global::System.String id)
        {
            // idx is read once, which holds because the loop returns straight after RemoveAt.
            for(int idx = mPendingRepostData.Count, i = 0; i < idx; ++i)
            {
                if(mPendingRepostData[i].Id == id)
                {
                    ReRequestData data = mPendingRepostData[i];
                    mPendingRepostData.RemoveAt(i);
                    Lib.Engine.Event.Process timer = data.Timer;
                    SafeUnRegisterProcess(ref timer);
                    return data.Count;
                }
            }

            return -1;
        }


        private global::System.String AchievementIdToPlatformId(global::System.String id)
        {
            global::Game.Comms.Platform.IPlatformComms comms = Lib.Core.Utils.Singleton<global::Game.Entity.RootView>.Inst.PlatformComms;
            if(null != comms && comms.AppendGameAndEnvToAchievements)
            {
                // With this flag set, id "x" becomes "vc_" + BUILD_ENV + "_x"; stored and reported
                // ids use the same form, so lookups always go through this method.
                return Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("vc_").Append(Lib.Core.Utils.Singleton<Config>.Inst.BUILD_ENV).Append('_').Append(id).ToString();
            }
            return id;
        }


        // Inherited from BaseObjectController
        public override void OnInitialBaseDataLoaded()
        {
            base.OnInitialBaseDataLoaded();

            // Only ever do this once
            if(mStartedLoadingAchievements)
            {
                // Guards against re-requesting the list when base data loads again;
                // ResetAchievements clears the flag first.
                return;
            }
            mStartedLoadingAchievements = true;

            // Clears any retry left over so the retry count restarts from zero.
            SafeUnRegisterProcess(ref mPendingRequestList);
            mListRetryCount = 0;

            // Before going any further, we need to initialise the achievements and validate game council status
            global::Game.Comms.Platform.IPlatformComms comms = Lib.Core.Utils.Singleton<global::Game.Entity.RootView>.Inst.PlatformComms;
            Lib.Core.Utils.DebugUtils.Assert(null != comms, "Unable to start achievement system as platform comms is null");
            if(null != comms)
            {
                log.Info("Requesting platform achievements");
                comms.RequestPlatformAchievementList(Lib.Core.Process.Call<global::Game.Descriptor.Achievements.IPlatformAchievementResultDesc>.Make(OnPlatformAchievementListResult));
            }
        }


        public override global::System.Boolean DispatchEvent(global::System.String[] tokens)
        {
            switch(tokens[2])
            {
            case EVT_ACHIEVEMENT_PROGRESS:
            {
                    // for updating achievement progress we dont have to have all the info from either side, as
                    // far as the controller is concerned we need: id, cur, max and the fresh perc, the server
                    // side controller will be able to deal with it.

                    // validate that the platform achievements are actually here (its possible that lua may request
                    // updating of the progress before we have finished bootstrapping, at which point we must tell
                    // them to wait).
                    if(null == mPlatformAchievements)
                    {
                        log.Error("Receiving progress events before achivement system has initialised");
                        // Returns true so the event counts as handled even though nothing is sent.
                        return true;
                    }

                    global::System.String id = AchievementIdToPlatformId(tokens[3]);
                    // Parse throws on a non-numeric token; tokens 3 to 5 must be present.
                    global::System.Int32 cur = global::System.Int32.Parse(tokens[4]);
                    global::System.Int32 max = global::System.Int32.Parse(tokens[5]);

                    // A count of zero or less is never reported and leaves any pending retry in
                    // place.
                    if(cur <= 0)
                    {
                        log.Info("Ignoring achivement update request for 0 count achievement");
                        return true;
	                }
                    Lib.Core.Utils.DebugUtils.Assert(max > 0, id, "Maximum value (", max, ") must be greater than 0");
                    Lib.Core.Utils.DebugUtils.Assert(cur <= max, id, "Current value (", cur, ") must be greater than or equal to max (", max, ")");

                    // Example: cur 3, max 4 gives 75.
                    global::System.Single perc = ((global::System.Single)cur / (global::System.Single)max) * 100.0f;

                    log.Info("Checking achievement progress for ID: ", id, ", Cur: ", cur, ", Max: ", max, ", Perc: ", perc);

                    global::Game.Comms.Platform.IPlatformComms comms = Lib.Core.Utils.Singleton<global::Game.Entity.RootView>.Inst.PlatformComms;
                    Lib.Core.Utils.DebugUtils.Assert(null != comms, "Unable to update achievement as platform comms is null");
                    if(null == comms)
                    {
                        return true;
                    }

                    // perform scan for existing platform achievements for this id
                    for(int idx = mPlatformAchievements.Count, i = 0; i < idx; ++i)
                    {
                        if(mPlatformAchievements[i].id == id)
                        {
                            global::System.Boolean update = false;
                            // we have a match and will update????
                            if(mPlatformAchievements[i].max != 0)
                            { // NABU always sets a max value, only change if it is bigger
                                // Progress only moves forward; a lower or equal count is never
                                // sent.
                                update = mPlatformAchievements[i].cur < cur;
                            }
                            else
                            { // STEAM can also be setup with only percent broken milestones and no max value, only update if we have a higher percentage
                                update = mPlatformAchievements[i].percentComplete < perc;
                            }

                            if(update)
                            {
                                global::Game.Descriptor.Achievements.PlatformAchievementDescr descr = mPlatformAchievements[i];
                                descr.percentComplete = perc;
                                descr.cur = cur;
                                descr.max = max;
                                // The descriptor is read, changed and written back, so the stored
                                // progress changes even if the post later fails; a resend then
                                // sends these values.
                                mPlatformAchievements[i] = descr;

                                // remove any outstanding pending retries for this achievement; a
                                // lower or equal count leaves them to send the stored progress
                                RemovePendingRetry(id);
                                log.Info("Updating existing achievement");
                                comms.ReportAchievementProgress(id, cur, max, perc, Lib.Core.Process.Call<global::Game.Descriptor.Achievements.IPlatformAchievementResultDesc>.Make(OnPlatformUpdateResponse, id, cur, max, perc));
                            }
                            else
                            {
                                log.Info("Achievement progress is the same or less, no update necessary");
                            }
                            return true;
                        }
                    }

                    // 2.1.1 platform-fixes For handling back non-platform achievements, we must not
                    // re-deliver the entire achievement list.  There are cases for steam where the
                    // achievement id is derived from the achievement hash, which us non-unique.

                    // if we have got this far, then we are adding a new achievement
                    log.Info("Platform achievement not found, adding new one");
                    // The local copy is added before posting so later events and resends find it.
                    mPlatformAchievements.Add(new global::Game.Descriptor.Achievements.PlatformAchievementDescr { id=id, percentComplete=perc, cur=cur, max=max });
                    RemovePendingRetry(id);

                    comms.ReportAchievementProgress(id, cur, max, perc, Lib.Core.Process.Call<global::Game.Descriptor.Achievements.IPlatformAchievementResultDesc>.Make(OnPlatformUpdateResponse, id, cur, max, perc));
                    break;
                }
            default:
                return base.DispatchEvent(tokens);
            }

            // If we got this far, then somehow everything worked, allow momentum handler to finish its stuff...
            return true;
        }

        private void OnPlatformAchievementListResult(global::Game.Descriptor.Achievements.IPlatformAchievementResultDesc result)
        {
            // This check comes before the null check; an unsupported platform leaves tracking
            // disabled without logging an error.
            if(result is global::Game.Descriptor.Achievements.PlatformAchievementUnsupported)
            { // if we are not operating a platform for achievments then quit
                log.Info("Platform achievements unsupported, disabling achivement controller");
                return;
            }

            // Proof check the result records
            if(null == result)
            {
                log.Remote("ERROR.AchievementController.AchievementListResp", "Platform achievement list result is null");
                return;
            }

            global::Game.Descriptor.Achievements.PlatformAchievementListResponseDescr listResult = result as global::Game.Descriptor.Achievements.PlatformAchievementListResponseDescr;
            if(null == listResult)
            {
                log.Remote("ERROR.AchievementController.AchievementListResp", "Platform achievement list result is an unexpected type: ", result.GetType().FullName);
                return;
            }

            if(true == listResult.needsRetry)
            {
                // the steam native plugin has an issue with initialisation where its possible that the startup
                // of the game is too quick for it to cope with, in these circumstances we need to simply keep
                // trying to request the initialisation.  There will be a growing timer between calls.
                if(null == mPendingRequestList)
                {
                     // The counter rises before the check, so with MAX_LIST_RETRY 2 the list is
                     // requested at most three times in all.
                     if(++mListRetryCount > MAX_LIST_RETRY)
                     {
                      log.Error("Unable to get achievements. Requested achievement list ", mListRetryCount, " times.");
                      return;
                     }

                    log.Info("Platform achievements need retry");
                    mPendingRequestList = new Lib.Engine.Event.Process();
                    mPendingRequestList.Init(Lib.Core.Process.Call.Make(OnRetryAchievementList), LIST_RETRY_TIMER, 0.0f);
                    Lib.Core.Utils.Singleton<Lib.Engine.Event.Scheduler>.Inst.Register(mPendingRequestList);
                }
                // Any further needsRetry result while a retry is already scheduled is ignored.
                return;
            }
            
            if(false == string.IsNullOrEmpty(listResult.error))
            {
                log.Remote("ERROR.AchievementController.AchievementListResp", "Failed to request achievement list, plugin returned error: ", listResult.error);
                return;
            }

            mPlatformCode = listResult.platform;
            if(string.IsNullOrEmpty(mPlatformCode))
            {
                // request code from platforms comms...
                global::Game.Comms.Platform.IPlatformComms comms = Lib.Core.Utils.Singleton<global::Game.Entity.RootView>.Inst.PlatformComms;
                Lib.Core.Utils.DebugUtils.Assert(null != comms, "Unable to finish starting achievement system as platform comms is null");
                if(null == comms)
                {
                    return;
                }
                // Falls back to the comms platform type when the plugin gives no code.
                mPlatformCode = comms.PlatformType.ToString();
                log.Warn("Platform plugin did not respond with platform code, assuming platform type from comms: ", mPlatformCode);
            }

            if(null == listResult.achievements || listResult.achievements.Length == 0)
            {
                // An empty list is still valid; every progress event then adds a new entry.
                mPlatformAchievements = new global::System.Collections.Generic.List<global::Game.Descriptor.Achievements.PlatformAchievementDescr>();
            }
            else
            {
                mPlatformAchievements = new global::System.Collections.Generic.List<global::Game.Descriptor.Achievements.PlatformAchievementDescr>(listResult.achievements);
            }

            // got this far, lets post the platform request for achievements...we dont care about the response
            // as we dont need to do anything with it anyway.
            log.Info("Successfully loaded achievements, requesting for base info for platform: ", mPlatformCode);
            // Sent before tracking is enabled; its response is not handled here.
            Controller.BaseComms.RequestPlatformAchievements(Id);

            // Enable progress tracking
            CurrentContext[CONTEXT_ACHIEVEMENTS_ENABLED] = 1;
        }


        private void OnRetryAchievementList()
        {
            // Cleared first so a needsRetry answer to this request can schedule the next retry.
            mPendingRequestList = null;

            // Before going any further, we need to initialise the achievements and validate game council status
            global::Game.Comms.Platform.IPlatformComms comms = Lib.Core.Utils.Singleton<global::Game.Entity.RootView>.Inst.PlatformComms;
            Lib.Core.Utils.DebugUtils.Assert(null != comms, "Unable to start achievement system as platform comms is null");
            if(null != comms)
            {
                log.Info("Re-Requesting platform achievements");
                comms.RequestPlatformAchievementList(Lib.Core.Process.Call<global::Game.Descriptor.Achievements.IPlatformAchievementResultDesc>.Make(OnPlatformAchievementListResult));
            }
        }

        private void OnPlatformUpdateResponse(global::Game.Descriptor.Achievements.IPlatformAchievementResultDesc result, global::System.String id, global::System.Int32 cur, global::System.Int32 max, global::System.Single progress)
        {
            // remove pending retry info before anything else so, we are only left with resend event if applicable
            global::System.Int32 reTryCount = RemovePendingRetry(id);

            // Proof check the result records
            if(result is global::Game.Descriptor.Achievements.PlatformAchievementUnsupported)
            {
                log.Remote("ERROR.AchievementController.PostResp", "Request to update progress has resulted in unsupported command");
                return;
            }

            if(null == result)
            {
                log.Remote("ERROR.AchievementController.PostResp", "Platform update response is null");
                return;
            }

            global::Game.Descriptor.Achievements.PlatformAchievementPostResultDescr postResult = result as global::Game.Descriptor.Achievements.PlatformAchievementPostResultDescr;
            if(null == postResult)
            {
                log.Remote("ERROR.AchievementController.PostResp", "Post request resulted in an unknown response type: ", result.GetType().FullName);
                return;
            }

            if(false == string.IsNullOrEmpty(postResult.error))
            {
                log.Remote("ERROR.AchievementController.PostResp", "Error posting achivement result: ", postResult.error);

                // there is no reason things would go wrong, but if they do, we need to abort because we have no further info
                // on what we can do about it.
                if(!postResult.needsRetry)
                {
                    // An error without needsRetry is final; nothing is rescheduled.
                    return;
                }

                // Fall though and we need to re-send
            }

            // A common problem when posting the post is a lack of network availability to the service, we need to re-send a
            // limited number of times in case the service has not yet come-up.
            if(true == postResult.needsRetry)
            {
                log.Info("Achievement needs to be updated at a later date. Id: ", id, ", Current: ", cur, ", Max: ", max, ", Progress: ", progress);

                if(reTryCount < 0)
                { // we dont have a record for it as this must have been an entirely new record prior
                    // -1 means no earlier resend was pending, so this response answers a first
                    // post and counting starts at zero.
                    reTryCount = 0;
                }
                else if(reTryCount >= MAX_RESEND)
                {
                    log.Info("Dropping achievement request as we have reached maximum send calls");
                    return;
                }

                Lib.Engine.Event.Process timer = new Lib.Engine.Event.Process();
                timer.Init(Lib.Core.Process.Call.Make(OnResendTimer, id), RESEND_TIMER, 0.0f);
                Lib.Core.Utils.Singleton<Lib.Engine.Event.Scheduler>.Inst.Register(timer);
                // Count is the number of resends scheduled so far, including this one; at
                // MAX_RESEND the next needsRetry is dropped.
                mPendingRepostData.Add(new ReRequestData { Id = id, Count = ++reTryCount, Timer = timer });
            }
            else
            {
                log.Info("Post of achievement process success. Id: ", id, ", Progress: ", progress);
            }
        }

        private void OnResendTimer(global::System.String id)
        {
            log.Info("Attempting to re-send achievement: ", id);

            // build changed new list
            global::System.Boolean found = false;
            // The entry stays in the list with a null timer; the response to the resend removes it
            // and reads its Count.
            for(int idx = mPendingRepostData.Count, i = 0; i < idx; ++i)
            {
                if(mPendingRepostData[i].Id == id)
                {
                    found = true;
                    ReRequestData data = mPendingRepostData[i];
                    if(null != data.Timer)
                    {
                        data.Timer.Dispose();
                        data.Timer = null;
                        mPendingRepostData[i] = data;
                    }
                    break;
                }
            }

            // If we didnt have this in our list, someone called it too quickly and before we have kicked it off as a process
            // we are not going to start sending to the server if someone was too quick to update the message and cause a
            // much newer response go out
            if(!found)
            {
                // Reached when a newer post removed the entry before this timer fired.
                log.Info("Ignoring re-send request as a newer call has already triggered a send");
                return;
            }

            // hack lookup to find an achievement with the specified id so we know what to send.
            global::Game.Comms.Platform.IPlatformComms comms = Lib.Core.Utils.Singleton<global::Game.Entity.RootView>.Inst.PlatformComms;
            Lib.Core.Utils.DebugUtils.Assert(null != comms, "Unable to re-send achievement as platform comms is null");
            if(null == comms)
            {
                return;
            }

            // The values sent are those stored locally, which may be newer than the ones that
            // failed.
            for(int idx = mPlatformAchievements.Count, i = 0; i < idx; ++i)
            {
                if(mPlatformAchievements[i].id == id)
                {
                    global::Game.Descriptor.Achievements.PlatformAchievementDescr descr = mPlatformAchievements[i];

                    log.Info("Resending achivement: ", id, ", Current: ", descr.cur, ", Max: ", descr.max, ", Progress: ", descr.percentComplete);
                    comms.ReportAchievementProgress(id, descr.cur, descr.max, descr.percentComplete, Lib.Core.Process.Call<global::Game.Descriptor.Achievements.IPlatformAchievementResultDesc>.Make(OnPlatformUpdateResponse, id, descr.cur, descr.max, descr.percentComplete));
                    break;
                }
            }
        }
    }
}
