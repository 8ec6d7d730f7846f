/*
 * Applies timed cost or time modifiers for a new-player incentive. InitModifiers reads each entry
 * under "inc.mods", registers it with CostModifier, and starts a ProgressProcess timer from
 * "inc.timer". When the timer ends, the registered modifiers are ended and their notifications are
 * removed. While mFirtstTimeInitialising is set, property changes are ignored, so the first setup
 * has to come from the "fsp" event. After that, "enabled" and "inc.timer" changes can rebuild or
 * end the modifiers.
 */
using Lib.Engine.GameData;
using System.Collections.Generic;
using Game.Entity;
using Game.UIControllers;
using Game.Utils;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;

namespace Game.Controllers.Base
{
  public class NewPlayerIncentiveController : BaseObjectController
  {
    static Logger log = Log.GetLoggerForClass(typeof(NewPlayerIncentiveController));

    public const string COST_MODIFIER_TYPE = "NewPlayerIncentive";
    private List<CostModifier.CurrentModifier> mIncentives = new List<CostModifier.CurrentModifier>();
    private ProgressProcess mCurrentTimer;
    /// <summary>
    /// Cleared only when InitModifiers finds an "inc.mods" context.
    /// </summary>
    private bool mFirtstTimeInitialising = true;

    public override void Init(BaseController controller, string context, bool isPlacement)
    {
      base.Init(controller, context, isPlacement);
      CurrentContext["enabled"] = 0;
    }

    private void InitModifiers()
    {
      if (mIncentives != null)
      {
        // Ends previously registered modifiers and the timer before the list is rebuilt, so a
        // repeat call does not register duplicates.
        OnTimerComplete(false);
        mIncentives.Clear();
      }
      
      var mods = CurrentContext.Exists("inc.mods") as Context;
      if (mods != null)
      {
        var modCtrlCount = CurrentContext.GetValueOrElse("inc.modCount", 0);
        foreach (var modKey in mods.Keys)
        {
          int modCtrlKey;
          // Stops the whole loop at the first numeric key at or above inc.modCount. Example: with
          // modCount 2, key "2" ends processing and every key after it is skipped as well.
          if (int.TryParse(modKey, out modCtrlKey) && modCtrlKey >= modCtrlCount)
          {
            //a new idx, but this script what remember about. probably a new item. bail
            break;
          }
          var modCtx = mods.Get(modKey);
          var curMod = new CostModifier.CurrentModifier();
          curMod.currency = modCtx.GetValueOrElse("currency", string.Empty);
          curMod.multiplier = modCtx.GetValueOrElse("multiplier", 1f);
          curMod.category = modCtx.GetValueOrElse("cat", string.Empty);
          curMod.subCategory = modCtx.GetValueOrElse("subCat", string.Empty);
          curMod.source = COST_MODIFIER_TYPE;

          log.Trace("Applying modifier type: ", COST_MODIFIER_TYPE, " category: ", curMod.category, "subCategory: ", curMod.subCategory, "multiplier: ", curMod.multiplier);

          // A "time" modifier stores its multiplier under "time" with cost 0. Any other currency
          // stores it under "cost" with time 0.
          if (curMod.currency == "time")
          {
            modCtx["time"] = curMod.multiplier;
            modCtx["cost"] = 0f;
          }
          else
          {
            modCtx["time"] = 0f;
            modCtx["cost"] = curMod.multiplier;
          }

          modCtx["modType"] = curMod.source;
          // Example: category "build", currency "time" and multiplier 0.5 give
          // "[/s.npidesc_build_time]". A multiplier above 1 ends the string in "_increased]"
          // instead.
          modCtx["desc"] = StringUtil.EmptyStringBuilder.Append("[/s.npidesc_").Append(curMod.category).Append("_").Append(curMod.currency).Append(curMod.multiplier > 1 ? "_increased]" : "]").ToString() ;
          // This path is passed back to OnModifierEnd when the incentive ends.
          curMod.contextPath = StringUtil.EmptyStringBuilder
            .Append("instances.base.NewPlayerIncentive.inc.mods.")
            .Append(modKey).ToString();
          Singleton<CostModifier>.Inst.AddActivityModifier(Id, curMod);
          mIncentives.Add(curMod);
        }

        ResponseOnTimerUpdate();
        mFirtstTimeInitialising = false;
      }
    }

    public override void OnBasePropertySet(string name, object value)
    {
      base.OnBasePropertySet(name, value);
      if (mFirtstTimeInitialising)
      {
        return;
      }

      if (name.Equals("enabled"))
      {
        // Rebuilds when "enabled" is "1". Any other value ends the modifiers and the timer.
        if (value.ToString() == "1")
        {
          InitModifiers();
        }
        else
        {
          OnTimerComplete(false);
        }
      }

      if (name.Equals("inc.timer"))
      {
        int newTimerTime = 0;
        if (int.TryParse(value.ToString(), out newTimerTime))
        {
          // A time of 0 or below ends the modifiers, but ResponseOnTimerUpdate still runs after
          // this and starts a new timer.
          if (newTimerTime <= 0)
          {
            OnTimerComplete(false);
          }
        }
        ResponseOnTimerUpdate();
      }
    }

    public override bool DispatchEvent(string[] tokens)
    {
      switch (tokens[2])
      {
        case "fsp":
          // Only "1" triggers setup, yet the event is reported as handled either way.
          if (tokens[3] == "1")
          {
            InitModifiers();
          }
          return true;
        default:
          return base.DispatchEvent(tokens);
      }
    }

    private void ResponseOnTimerUpdate()
    {
      var activityTimer = CurrentContext.GetValueOrElse("inc.timer", "0.0");
      // The timer is parsed with the invariant culture and divided by 1000, so "90000" gives a
      // 90-unit timer.
      var timeInSec = double.Parse(activityTimer, System.Globalization.CultureInfo.InvariantCulture);
      SetActivityTimer((float)(timeInSec / 1000.0));
      Singleton<GameEventManager>.Inst.CreateNewPLayerIncentiveNotification(COST_MODIFIER_TYPE, FullContextStr);
    }

    public override void Dispose()
    {
      OnTimerComplete(true);
      base.Dispose();
    }

    private void SetActivityTimer(float duration)
    {
      var context = CurrentContext.Get("timer");
      var func = new ProgressProcess();
      // When the process finishes, it calls OnTimerComplete(false).
      func.Init(Call.Make<bool>(OnTimerComplete, false), duration, 0f, context);
      Singleton<Scheduler>.Inst.Register(func);
      // The new process is registered before the old one is removed, so there is always a timer in
      // place.
      SafeUnRegisterProcess(ref mCurrentTimer);
      mCurrentTimer = func;
    }

    private void OnTimerComplete(bool disposingClient)
    {
      // Disposal skips OnModifierEnd. Both paths stop the timer and remove the notifications.
      if (!disposingClient)
      { 
        foreach (var modifier in mIncentives)
        {
          Singleton<global::Game.Utils.CostModifier>.Inst.OnModifierEnd(modifier.category, modifier.subCategory, modifier.contextPath, modifier.currency);
        }
      }

      var newPlayerActivity = mCurrentTimer;
      if (newPlayerActivity != null && !newPlayerActivity.IsDisposed)
      {
        Singleton<Scheduler>.Inst.Unregister(newPlayerActivity);
        newPlayerActivity.Dispose();
        newPlayerActivity = null;
      }
       
      mCurrentTimer = null;
      Singleton<global::Game.UIControllers.GameEventManager>.Inst.RemoveAllNotificationsByType(COST_MODIFIER_TYPE);
    }
  }
}
