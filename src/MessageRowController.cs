/*
 * Drives one row of a private-message table. OnCreate points the row's context path at the
 * message, sets its relative timestamp, marks it read, subscribes to the message's translation
 * updates and fills the row's "text" context value once. That value then holds either the original
 * body or the translation: HandleTranslationUpdate picks one when the message changes, and
 * OnTextClicked switches between them. OnReturn and OnTaldevexDestroy remove the translation
 * subscription. The timestamp label is built through the shared "dialog.messaging.messageBuilder"
 * context, so every row writes its "units" value there just before rendering its own label.
 */
using UnityEngine;
using System;
using Lib.Core.Utils;
using Lib.Core.Process;
using Lib.Engine.Components.GUI;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Core;
using Game;
using Game.Controllers.Messaging;

[RequireComponent(typeof(ContextPathComponent))]
public class MessageRowController : DynamicTaldevexTableItem
{
    
    /// <summary>
    /// Each element exists as an incoming and an outgoing variant, and the message's IsIncoming
    /// flag decides which timestamp label is written.
    /// </summary>
    public GameObject mTimeStampIncoming;
    public GameObject mTimeStampOutgoing;
    public GameObject mDeleteButtonIncoming;
    public GameObject mDeleteButtonOutgoing;
    private UILabel mTimeLabelOutgoing;
    
    public UILabel mMessageLabelIncoming;
    public UILabel mMessageLabelOutgoing;

    /// <summary>
    /// Cached path and context last looked up.
    /// </summary>
    private string mLastPath;
    private Context mLastContext;
    
    /// <summary>
    /// Does  displays translation?
    /// </summary>
    private bool mDiplaysTranslation;
    
    /// <summary>
    /// The current privateMessage data
    /// </summary>
    /// <value>The item data.</value>
    public PrivateMessage ItemData
    {
        get { return Data as PrivateMessage; }
    }

    // used for retrieving a path from somewhere else in the dialog.
    public Context CurrentContext
    {
        get
        {
            if (this.mPathComponent == null)
            {
                this.mPathComponent = this.gameObject.GetComponent<ContextPathComponent>();
            }
            DebugUtils.Assert( this.mPathComponent != null, "MessageRowController: Unable to find path component");
            
            // Cache the last known path for repeated usage.
            string curPath = this.mPathComponent.FullContextPath;
            if (mLastPath != curPath)
                mLastContext = Context.Root.Get(curPath);
            return mLastContext;
        }
    }

    /// <summary>
    /// Looks up the required ContextPathComponent on first use, stores it in mPathComponent and
    /// asserts that it was found.
    /// </summary>
    public ContextPathComponent PathComponent
    {
        get
        {
            if (this.mPathComponent == null)
            {
                this.mPathComponent = this.gameObject.GetComponent<ContextPathComponent>();
            }
            DebugUtils.Assert( this.mPathComponent != null, "MessageRowController: Unable to find path component");
            
            return this.mPathComponent;
        }
    }

    protected override void OnCreate()
    {
        base.OnCreate();

        // The row's path is the message's ContextPath with a leading slash added, and
        // CurrentContext reads "text" from Context.Root at that full path.
        this.PathComponent.Path = "/" + ItemData.ContextPath;

        this.UpdateTimeStamp();
        // it should be blatantly obvious that once its got to this point the message has been read.
        ItemData.SetMessageAsRead();

        if (ItemData != null)
        {
            //Safely remove event subscription so no duplicates are added
            ItemData.OnTranslationUpdate -= this.HandleTranslationUpdate;
        }

        //now add it
        ItemData.OnTranslationUpdate += this.HandleTranslationUpdate;

        // Called directly so the row shows text as soon as it is created, without waiting for a
        // translation event.
        HandleTranslationUpdate();
    }

    protected override void OnTaldevexDestroy()
    {
        if (ItemData != null)
        {
            //Safely remove event subscription so no duplicates are added
            ItemData.OnTranslationUpdate -= this.HandleTranslationUpdate;
        }

        base.OnTaldevexDestroy();
    }

    /// <summary>
    /// cause a refresh or binding to update context on enabled of loaded
    /// </summary>
    public void RefreshControl()
    {
        this.gameObject.ForceUpdateContext();
        UpdateTimeStamp();
    }
    
    public void OnTextClicked()
    {
        if (ItemData != null)
        {
            // Toggling needs both a language that Config wants translated and a non-empty
            // translation; otherwise a click changes nothing.
            if (Config.Inst.ShouldTranslateLanguage(ItemData.SourceLang))
            {
                if (!String.IsNullOrEmpty(ItemData.TranslationBody))
                {
                    if (mDiplaysTranslation)
                    {
                        CurrentContext["text"] = ItemData.Body;
                        mDiplaysTranslation = false;
                        mMessageLabelIncoming.color = Color.white;
                        mMessageLabelOutgoing.color = Color.white;
                    }else{
                        CurrentContext["text"] = ItemData.TranslationBody;
                        mDiplaysTranslation = true;
                        // Color.white * 0.8f scales every channel, alpha included, to 0.8, so the
                        // translated text shows slightly grey and translucent until the body is
                        // restored to pure white.
                        mMessageLabelIncoming.color = Color.white * 0.8f;
                        mMessageLabelOutgoing.color = Color.white * 0.8f;
                    }
                }
            }
        }
    }
    
    private void HandleTranslationUpdate()
    {
        // Only incoming messages with a translation, a Lang value and a source language that
        // should be translated show the translation on their own. Every other case shows the body
        // and clears the flag, so the next click switches to the translation.
        if (ItemData.IsIncoming && !String.IsNullOrEmpty(ItemData.TranslationBody) && !String.IsNullOrEmpty(ItemData.Lang) && Config.Inst.ShouldTranslateLanguage(ItemData.SourceLang))
        {
            CurrentContext["text"] = ItemData.TranslationBody;
            mDiplaysTranslation = true;
            mMessageLabelIncoming.color = Color.white * 0.8f;
            mMessageLabelOutgoing.color = Color.white * 0.8f;
        }else{
            CurrentContext["text"] = ItemData.Body;
            mDiplaysTranslation = false;
            mMessageLabelIncoming.color = Color.white;
            mMessageLabelOutgoing.color = Color.white;
        }
    }
    
    protected override void OnReturn()
    {
        // Both delete buttons are switched off whenever the row is returned.
        mDeleteButtonIncoming.SetActive(false);
        mDeleteButtonOutgoing.SetActive(false);
        
        // cleanup
        if (ItemData != null)
        {
            //Safely remove event subscription so no duplicates are added
            ItemData.OnTranslationUpdate -= this.HandleTranslationUpdate;
        }
        base.OnReturn();
    }

    public void HandleMessageControllerDispose()
    {
        // Removes this row's data item from the owning table.
        mTable.RemoveItem(Data);
    }

    /// <summary>
    /// Updates the time stamp.
    /// </summary>
    public void UpdateTimeStamp()
    {
        UILabel timeStamp = null;
        // If the chosen timestamp object has no UILabel, the method returns before touching the
        // builder context.
        if (!this.ItemData.IsIncoming)
        {
            timeStamp = this.mTimeStampOutgoing.GetComponent<UILabel>();
        }else{
            timeStamp = this.mTimeStampIncoming.GetComponent<UILabel>();
        }

        if (timeStamp == null)
        {
            return;
        }

        Context b = Context.Root.Get("dialog.messaging.messageBuilder");
        // Clearing "units" keeps a value left by another row from reaching the "now" key, which
        // sets no units.
        b.ClearData("units");

        string timeStampString = "[/s.feed_timeStamp_now]";
        
        //time spans in seconds
        float hour = 60.0f * 60.0f;
        float day = 24.0f * hour;
        float week = 7.0f * day;
        
        //ms ago
        long utcCurrentTimeMs = OSTime.GetUTCTimeMilli();
        
        long msAgo = utcCurrentTimeMs - this.ItemData.ReceivedTime;
        // Example: a message received 5,400,000 ms ago gives 5400 s. That is at least the hour
        // boundary of 3600 s and under 86400 s, so hours = 1.5, which floors to 1 and picks the
        // single-hour key.
        float secsAgo = msAgo / 1000.0f;
        
        // Anything under 120 s counts as now, so the minutes key always carries at least 2. A
        // ReceivedTime later than the current UTC time gives a negative age, which also lands
        // here.
        if(secsAgo < (2*60)){
            timeStampString = "[/s.feed_timeStamp_now]";
        }else if(secsAgo < hour){
            float minutes = secsAgo / 60f;
            b["units"] = Mathf.FloorToInt(minutes);
            timeStampString = "[/s.feed_timeStamp_minutes]";
        }else if(secsAgo < day){
            float hours = secsAgo / hour;
            int hoursInt = Mathf.FloorToInt(hours);
            b["units"] = hoursInt;
            if(hoursInt == 1){
                timeStampString = "[/s.feed_timeStamp_hour_single]";
            }else{
                timeStampString = "[/s.feed_timeStamp_hours]";
            }
        }else if(secsAgo < week){
            float days = secsAgo / day;
            int daysInt = Mathf.FloorToInt(days);
            b["units"] = daysInt;
            if(daysInt == 1){
                timeStampString = "[/s.feed_timeStamp_day_single]";
            }else{
                timeStampString = "[/s.feed_timeStamp_days]";
            }
        }else{
            // Example: 20 days is 1,728,000 s, which divides by 604,800 to about 2.86 weeks,
            // floors to 2 and uses the plural weeks key.
            float weeks = secsAgo / week;
            int weeksInt = Mathf.FloorToInt(weeks);
            b["units"] = weeksInt;
            if(weeksInt == 1){
                timeStampString = "[/s.feed_timeStamp_week_single]";
            }else{
                timeStampString = "[/s.feed_timeStamp_weeks]";
            }
        }

        // The chosen key is processed by the builder context, where "units" was set just above,
        // and the result becomes the label text.
        timeStamp.text = b.Process(timeStampString);
    }
}
