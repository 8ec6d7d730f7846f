/*
 * Tracks an alliance's privacy, language and captain limit, and runs the timed vote to remove an
 * inactive leader, writing results into this object's context and the owning controller.
 * Properties arrive through OnAlliancePropertySet. A nonzero lastVote starts a vote countdown, its
 * completion starts a kick countdown, and that completion sets the leader-vote status back to
 * NONE. Both ProgressProcess timers are registered with the shared Scheduler. A deadline that has
 * already passed is handled at once by calling the completion method directly, with the overrun
 * carried forward.
 */
using System;
using Game.UIControllers;
using Lib.Core;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.Controllers.Alliance
{
    public class AllianceInfoController : AllianceObjectController
    {
        /// <summary>
        /// UNKNOWN holds until the first "public" property arrives; AllianceRankController applies
        /// permissions only once this is PUBLIC or PRIVATE.
        /// </summary>
        public enum Privacy
        {
            UNKNOWN = 0,
            PUBLIC  = 1,
            PRIVATE = 2
        }

        /// <summary>
        /// Raised with true for public and false for private each time the "public" property is
        /// set, even when the value is unchanged.
        /// </summary>
        public event Action<bool> OnPublicChanged;
        public const string CONTEXT_VOTE_TIME = "voteTimer";
        public const string CONTEXT_KICK_TIME = "kickTimer";

        Privacy mAlliancePrivacy = Privacy.UNKNOWN;
        public Privacy AlliancePrivacy { get { return mAlliancePrivacy; } }

        ProgressProcess mVoteTimer;
        ProgressProcess mKickTimer;

        public override void Init (AllianceController controller, string context)
        {
            base.Init(controller, context);
            CurrentContext["rank"] = 0;
        }

        public override void OnAlliancePropertySet (string name, object value)
        {
            base.OnAlliancePropertySet(name, value);

            if (name == "public")
            {
                // The value must be a boxed int; 1 means public and any other value means private.
                bool pub = (int)value == 1;
                mAlliancePrivacy = (pub ? Privacy.PUBLIC : Privacy.PRIVATE);
                if (OnPublicChanged != null)
                {
                    OnPublicChanged(pub);
                }
                Controller.RefreshMembersUIContext();
            }
            else if(name == "lastVote")
            {
                int lastVote = (int)value;
                // A new lastVote replaces the countdowns of the earlier one.
                SafeUnRegisterProcess(ref mVoteTimer);
                SafeUnRegisterProcess(ref mKickTimer);
                if (lastVote != 0)
                {
                    CurrentContext.ClearData(CONTEXT_VOTE_TIME);
                    CurrentContext.ClearData(CONTEXT_KICK_TIME);

                    // Both lengths come from the global variables, and a missing entry leaves that
                    // length at 0.
                    var varContext = Context.Root.Get("/global.vars");
                    int voteDeadlineLength = 0;
                    varContext.TryGetValue("allianceVoteTime", out voteDeadlineLength);
                    int kickTime = 0;
                    varContext.TryGetValue("allianceVoteKickTime", out kickTime);

                    long now = OSTime.GetUTCTime();
                    // Example: lastVote 1000, vote length 3600 and now 2000 leave 2600, so the
                    // vote timer starts. At now 4700 the result is -100, so the vote counts as
                    // over and 100 is passed on as kick time already used.
                    long remainingTime = (lastVote + voteDeadlineLength) - now;

                    if (remainingTime > 1) // <= 1 should optimize the expected lag when the alliance votes
                    {
                        Controller.LeaderVoteActive = AllianceController.KICKING_LEADER_STATUS.VOTING;
                        mVoteTimer = StartTimer(remainingTime, CurrentContext.Get(CONTEXT_VOTE_TIME), Lib.Core.Process.Call.Make<long>(OnCompleteVoteCountdown, 0L));
                        Controller.RefreshMembersUIContext();
                        Controller.OnLeaderVoteUpdate();
                    }
                    else
                    {
                        OnCompleteVoteCountdown(now - (lastVote+voteDeadlineLength));
                    }
                }
                else
                {
                    // A zero lastVote means no vote is running, so the status goes straight back
                    // to NONE.
                    OnCompleteKickCountdown();
                }
            }
            else if (name == "language")
            {
                // SelectableLanguageList and LanguageDisplay are read at the same index, so the
                // two lists must stay in step.
                int langIdx = Array.IndexOf(Config.SelectableLanguageList,
                                            (string)value);
                if (langIdx != -1)
                {
                    CurrentContext["lang"] = Config.LanguageDisplay[langIdx];
                }
                else
                {
                    CurrentContext["lang"] = "[/s.unavailable]";
                }
            }
            else if(name == "maxCaptains")
            {
                CurrentContext["maxCaptains"] = (int)value;
            }
        }

        /// <summary>
        /// Registers a countdown with the shared Scheduler and returns it, so the caller can keep
        /// it and unregister it later; the long durations passed in are converted to float.
        /// </summary>
        ProgressProcess StartTimer(float time, Context context, Lib.Core.Process.Call onComplete)
        {
            ProgressProcess timer = new ProgressProcess();
            timer.Init(onComplete, time, 0, context);
            Singleton<Scheduler>.Inst.Register(timer);
            return timer;
        }

        /// <summary>
        /// extratime is how far past the vote deadline the call comes, and it is taken off the kick
        /// length. Example: a kick length of 7200 with 100 overrun leaves 7100, so the kick timer
        /// starts; an overrun of 7199 or more ends the vote at once.
        /// </summary>
        void OnCompleteVoteCountdown(long extratime=0)
        {
            var varContext = Context.Root.Get("/global.vars");
            
            int kickTime = 0;
            varContext.TryGetValue("allianceVoteKickTime", out kickTime);
            long remTime = kickTime - extratime;
            
            CurrentContext.ClearData(CONTEXT_VOTE_TIME);
            if (remTime > 1)
            {
                Controller.LeaderVoteActive = AllianceController.KICKING_LEADER_STATUS.KICKING;
                mKickTimer = StartTimer(remTime, CurrentContext.Get(CONTEXT_KICK_TIME), Lib.Core.Process.Call.Make(OnCompleteKickCountdown));
                Controller.OnLeaderVoteUpdate();
            }
            else
            {
                OnCompleteKickCountdown();
            }
            Controller.RefreshMembersUIContext();
        }

        /// <summary>
        /// Ends the leader vote: the status returns to NONE, then member rows and vote listeners
        /// are refreshed.
        /// </summary>
        void OnCompleteKickCountdown()
        {
            Controller.LeaderVoteActive = AllianceController.KICKING_LEADER_STATUS.NONE;
            Controller.RefreshMembersUIContext();


            Controller.OnLeaderVoteUpdate();
        }
    }
}
