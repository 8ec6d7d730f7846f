/*
 * Periodically measures ICMP round-trip times to the gateway, the combat server and a reference
 * internet-check address, and feeds each result to PerformanceManager. Init sets the interval and
 * callback. Once the interval has passed, Update calls Trigger, which closes out unfinished tests
 * and starts new ones; otherwise Update polls the running tests. Each finished test goes through
 * FinishICMPTest as a sample (its time on success, -1 on failure, a fixed value when cut off by
 * the next round) and is then disposed. The IP setters and Update both take mThreadLock, so an IP
 * change never interleaves with a trigger or a poll.
 */
using System;

using System.Net.Sockets;


using UnityEngine;

using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Profile;
using Lib.Core.Utils;
using Lib.Engine.Comms;

public class PingSampler : Singleton<PingSampler>
{
    /// <summary>
    /// Minimum gap in milliseconds between triggers; Init also rejects intervals at or below it.
    /// </summary>
    private const long MINIMUM_TEST_TIME = 1000;

    private InternetConnectionTest mGatewayICMP;
    private InternetConnectionTest mCombatICMP;
    private InternetConnectionTest mRootNameServerICMP;

    private string mGatewayIp;
    private string mCombatIp;

    private int mTriggerInterval = -1;
    private long mLastTriggerTime = 0;

    private System.Object mThreadLock = new System.Object();

    private Lib.Core.Process.Call mOnTriggerCallback;

    /// <summary>
    /// Percentage chance, out of 100, that a newly set combat IP is sampled.
    /// </summary>
    public int CombatSamplerPercentage = 100;  // Note: Starting at 100, but Settings can change this. Made public for testing purposes in Editor
    private System.Random mRandomiser = new System.Random();

    public string GatewayIp
    {
        set
        {
            lock (mThreadLock)
            {
                mGatewayIp = value;
            }
        }
    }
    public string CombatIp
    {
        set
        {
            lock (mThreadLock)
            {
                // Example: Next(100) returns 0-99, so with a percentage of 30, values 0-30 enable
                // sampling and 31-99 skip it, leaving the previous mCombatIp in place. At 100
                // sampling is always on. A null value always clears the IP and re-enables logging.
                if (value != null)  // Sampling test.  Only test on a percentage of IPs
                {
                    int rand = mRandomiser.Next(100);
                    if (rand > CombatSamplerPercentage)
                    {
                        PerformanceManager.DisableLoggingPingData = true;
                        log.Trace("Combat Ping Sampling not turned on. Rand ", rand, " was outside of the required threshold ", CombatSamplerPercentage);
                        return;
                    }
                    else
                    {
                        log.Trace("Combat Ping Sampling turned on");
                    }
                }

                PerformanceManager.DisableLoggingPingData = false;

                mCombatIp = value;
                // Moves the last trigger time one second into the future, so the next trigger
                // waits the interval plus a second from now.
                mLastTriggerTime = OSTime.GetUTCTimeMilli() + MINIMUM_TEST_TIME;
            }
        }
    }

    public void Init(int interval, Lib.Core.Process.Call triggerCallback)
    {
        mTriggerInterval = interval;

        // An interval at or below 1000 ms turns ping reporting off and returns before the start
        // time and callback are stored.
        if (interval <= MINIMUM_TEST_TIME)
        {
            PerformanceManager.ReportPingData = false;
            log.Warn("Cannot set interval to be less than ", MINIMUM_TEST_TIME, ". Ping reporting being turned off");
            return;
        }

        PerformanceManager.ReportPingData = true;

        mLastTriggerTime = OSTime.GetUTCTimeMilli();

        mOnTriggerCallback = triggerCallback;
    }

    private void Trigger()
    {
        long currentTime = OSTime.GetUTCTimeMilli();
        long testDelta = currentTime - mLastTriggerTime;
        // Rejects triggers closer than a second apart, including when setting a combat IP has just
        // moved mLastTriggerTime forward.
        if (testDelta < MINIMUM_TEST_TIME)
        {
            log.Warn("PingSampler.Trigger delta ", testDelta, " is less than minimum test time ", MINIMUM_TEST_TIME);
            return;
        }

        mLastTriggerTime = currentTime;

        // Tests still running from the previous round are recorded and disposed before new ones
        // replace them.
        TimeoutRemainingICMPTests();

        bool triggered = false;

        // Gateway
        if (!string.IsNullOrEmpty(mGatewayIp))
        {
            log.Trace("Trigger Gateway");
            mGatewayICMP = new InternetConnectionTest();
            mGatewayICMP.Init(mGatewayIp);
            triggered = true;
        }

        // Combat
        if (!string.IsNullOrEmpty(mCombatIp))
        {
            log.Trace("Trigger Combat");
            mCombatICMP = new InternetConnectionTest();
            mCombatICMP.Init(mCombatIp);
            triggered = true;
        }

        // Root-name
        if (triggered)
        {
            // The reference test and the trigger callback run only when a gateway or combat test
            // was started.
            log.Trace("Trigger RootName");
            mRootNameServerICMP = new InternetConnectionTest();
            // The reference ping goes to the internet-check address of the settings, as the start's check does.
            mRootNameServerICMP.Init(Game.Config.Inst.INTERNET_CHECK_ADDRESS);

            if (mOnTriggerCallback != null)
            {
                mOnTriggerCallback.Process();
            }
        }
    }

    public void Update()
    {
        // Stays idle until Init sets a positive interval; the initial value is -1.
        if (mTriggerInterval <= 0)
        {
            return;
        }

        long currentTime = OSTime.GetUTCTimeMilli();
        // Each call either triggers a new round or polls the running tests, never both.
        if (currentTime - mLastTriggerTime > mTriggerInterval)
        {
            lock (mThreadLock)
            {
                Trigger();
            }
        }
        else
        {
            lock (mThreadLock)
            {
                UpdateAllICMP();
            }
        }
    }

    ///////////////////////////////////////////////

    #region Update Functions

    private void UpdateAllICMP()
    {
        if (mGatewayICMP != null)
        {
            if (!UpdateICMP(ServerType.Gateway, mGatewayICMP))
            {
                mGatewayICMP = null;
            }
        }

        if (mCombatICMP != null)
        {
            if (!UpdateICMP(ServerType.Combat, mCombatICMP))
            {
                mCombatICMP = null;
            }

        }

        if (mRootNameServerICMP != null)
        {
            if (!UpdateICMP(ServerType.RootName, mRootNameServerICMP))
            {
                mRootNameServerICMP = null;
            }
        }
    }

    /// <summary>
    /// Returns false once the test has left the Working state, after recording it: a successful
    /// test passes TestTimeMillis and any other end state records -1. UpdateAllICMP then drops its
    /// reference.
    /// </summary>
    private bool UpdateICMP(ServerType server, InternetConnectionTest test)
    {
        if (test != null)
        {
            InternetConnectionTest.TestState state = test.Update();
            if (state != InternetConnectionTest.TestState.Working)
            {
                if (state == InternetConnectionTest.TestState.Successful)
                {
                    FinishICMPTest(server, test, test.TestTimeMillis);
                }
                else
                {
                    FinishICMPTest(server, test);
                }
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Each test still running is recorded with a fixed large time rather than -1, and then all
    /// three references are cleared.
    /// </summary>
    private void TimeoutRemainingICMPTests()
    {
        if (mGatewayICMP != null)
        {
            FinishICMPTest(ServerType.Gateway, mGatewayICMP, 9999999);
        }

        if (mCombatICMP != null)
        {
            FinishICMPTest(ServerType.Combat, mCombatICMP, 9999999);
        }

        if (mRootNameServerICMP != null)
        {
            FinishICMPTest(ServerType.RootName, mRootNameServerICMP, 9999990);
        }

        mGatewayICMP = null;
        mCombatICMP = null;
        mRootNameServerICMP = null;
    }

    /// <summary>
    /// Routes the sample to the PerformanceManager method for the server kind, then disposes the
    /// test; a time of zero or less is logged as unsuccessful.
    /// </summary>
    private void FinishICMPTest(ServerType server, InternetConnectionTest test, int t = -1)
    {
        log.Info("FinishICMPTest ", server, " | Successful: ", t > 0, " with time ", t);

        if (server == ServerType.Gateway)
        {
            PerformanceManager.Inst.AddGatewayICMPSample(t);
        }
        else if (server == ServerType.Combat)
        {
            PerformanceManager.Inst.AddCombatICMPSample(t);
        }
        else if (server == ServerType.RootName)
        {
            PerformanceManager.Inst.AddRootNameICMPSample(t);
        }

        test.Dispose();
    }

    #endregion

    enum ServerType
    {
        Gateway,
        Combat,
        RootName
    }

    static readonly Logger log = Log.GetLoggerForClass(typeof(PingSampler));
}
