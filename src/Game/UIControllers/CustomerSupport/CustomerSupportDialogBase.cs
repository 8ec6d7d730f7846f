/*
 * Base dialog that validates the player's support form, posts it as JSON to the configured support
 * API and hands the outcome to the subclass. SubmitSupportMessage checks the abstract Email,
 * SupportCode, Subject and Description properties and builds the request with player and device
 * data. It then shows the wait state and starts the WWW post. Update polls that request each frame
 * until it finishes, which is why the component is enabled only while a request is pending. A
 * completed transfer goes through ProcessResponse to OnSupportRequestLodged, while a transport
 * error shows a failure popup instead.
 */
namespace Game.UIControllers.CustomerSupport
{
using Data;
using global::Game.Entity;
using Lib.Core.Logging;
using Lib.Core.Logging.Targets;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using Lib.Engine.Utils;
using Lib.Core.Utils;
using MiniJSON;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public abstract class CustomerSupportDialogBase : DialogController
{
    private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(CustomerSupportDialogBase));
    
    [SerializeField]
    private GameObject[] RootWaitState;
    [SerializeField]
    private GameObject[] RootNormalState;
    
    private bool mIsWaiting;
    /// <summary>
    /// The pending post. It is non-null only from SubmitSupportMessage until the frame in which
    /// Update sees it finish.
    /// </summary>
    private WWW mPostRequest;

    /// <summary>
    /// Hook that runs after the wait state is shown and before the post is created.
    /// </summary>
    protected virtual void OnSupportRequestStarted()
    {
    }
    
    /// <summary>
    /// Shows the RootWaitState objects and hides the RootNormalState objects, or the reverse,
    /// skipping null entries. The dialog also cannot be dismissed while waiting.
    /// </summary>
    private void EnableWaitState(bool waiting)
    {
        mIsWaiting = waiting;
        foreach(var wait in RootWaitState)
        {
            if(wait != null)
            {
                wait.SetActive(waiting);
            }
        }
        foreach(var wait in RootNormalState)
        {
            if(wait != null)
            {
                wait.SetActive(!waiting);
            }
        }
        IsDismissable = !waiting;
    }
    
    [ContextMenu("Toggle Wait State")]
    protected void DebugToggleWaitState()
    {
        EnableWaitState(!mIsWaiting);
    }

    protected void DisplayMissingInfoMessage(string description)
    {
        Singleton<GameEventManager>.Inst.AddPopupDialog("CS_EMAIL_FAIL", 
        "[/s.dialog_atkv_title]", 
        description, 
        GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue));
    }

    protected string TrimmedValueOrNull(string value)
    {
        if(value == null) return null;
        return value.Trim();
    }

    protected void SubmitSupportMessage()
    {
        var email = Email;
        // Checks run in the order email, category, subject, description, and the first failure
        // shows its message and returns. The email check only tests shape: at least 4 characters
        // containing both @ and a dot. So x@y fails and a@b. passes. The email is not trimmed.
        if(string.IsNullOrEmpty(email) || !email.Contains("@") || !email.Contains(".") || email.Length < 4)
        {
            DisplayMissingInfoMessage("[/s.customer_support_missing_email]");
            return;
        }
        
        var category = SupportCode;
        if(string.IsNullOrEmpty(category))
        {
            DisplayMissingInfoMessage("[/s.customer_support_missing_category]");
            return;
        }

        // Subject and description are trimmed before the empty check, so input of only spaces
        // counts as missing and the trimmed text is what gets sent.
        var subject = TrimmedValueOrNull(Subject);
        if(string.IsNullOrEmpty(subject))
        {
            DisplayMissingInfoMessage("[/s.customer_support_missing_subject]");
            return;
        }
        var description = TrimmedValueOrNull(Description);
        if(string.IsNullOrEmpty(description))
        {
            DisplayMissingInfoMessage("[/s.customer_support_missing_description]");
            return;
        }

        var deviceInfo = BugContext.Create();

        var data = new CSSupportRequestData()
        {
            Email = email,
            Name = Context.Root.Process("[/instances.base.PlayerInfo.name]"),
            Game = "vc",
            Subject = subject,
            Description = description,
            Category = category,
            Extra = new CSSupportRequestExtraData()
            {
                UserId = Singleton<Config>.Inst.USER_ID,
                IsMobileDevice = true,
                OperatingSystem = Singleton<Services>.Inst.OperatingSystem,
                Planet = Singleton<RootView>.Inst.HomePlanet,
                Sector = Singleton<RootView>.Inst.HomeSector,
                DeviceInfo = deviceInfo,
                PreviousErrors = HockeyAppLogTarget.GetPreviousErrors(),
                LastError = HockeyAppLogTarget.LastErrorDetail,
                RecentLog = HockeyAppLogTarget.GetRecentLogShort(20),
            },
        };
        
        // JSONUtils produces the posted bytes, while Newtonsoft produces an indented copy used
        // only for the info log.
        var json = JSONUtils.Serialize(data, false);
        var headers = new Dictionary<string, string>() { {"Content-Type", "application/json"} };

        // Enabling the component is what lets Update start polling. Update turns it off again once
        // the post is finished or absent.
        this.enabled = true;

        EnableWaitState(true);
        this.OnSupportRequestStarted();

        // Supplying a body makes WWW send a POST carrying the UTF-8 JSON with the JSON content
        // type header.
        mPostRequest = new WWW(Singleton<Config>.Inst.SUPPORT_API_URL, Encoding.UTF8.GetBytes(json), headers);
        
        var debugStr = Newtonsoft.Json.JsonConvert.SerializeObject(data, Formatting.Indented);
        log.Info("Sending support request: ", debugStr);
        
        log.RemoteGameError("CUSTOMER_TICKET", "Customer created a ticket in category: " + category);
    }

    /// <summary>
    /// Works out success from the parsed body, then always passes the result, with the dictionary
    /// or null, to OnSupportRequestLodged.
    /// </summary>
    private void ProcessResponse(string response)
    {
        log.Info("Support Request Response: ", response);
        
        Dictionary<string, object> responseJson = null;
        try
        {
            // A top-level JSON value that is not an object makes the cast throw, which is caught
            // and logged. A null result casts to null and ends in the no-response branch.
            responseJson = (Dictionary<string, object>)MiniJSON.Json.Deserialize(response);
        }
        catch(Exception e)
        {
            BugReport.EnsureNextRemoteIsSubmitted();
            log.Remote("ERROR.CustomerSupport.ParseResponse", "Failed processing response from customer support API: ", e);
            responseJson = null;
        }

        // Success needs a success field that parses to true. A body without that field counts as a
        // failure.
        bool success = false;
        
        if(responseJson != null)
        {
            object successOut;
            
            // do we have a success field?
            if(responseJson.TryGetValue("success", out successOut)) 
            {
                success = ParseJsonBoolean("success", successOut, false);
            }
            
            // did we fail the request?
            if(!success)
            {
                object failureMsg;
                
                //do we have a failure message?
                if(responseJson.TryGetValue("message", out failureMsg))
                {
                    BugReport.EnsureNextRemoteIsSubmitted();
                    log.Remote("ERROR.CustomerSupport.FailedRequest", "Failed customer support request: ", failureMsg);
                }
                else
                {
                    BugReport.EnsureNextRemoteIsSubmitted();
                    log.Remote("ERROR.CustomerSupport.FailedRequest", "Failed customer support request with no msg");
                }
            }
            else
            {
                object errorParam;
                
                // do we have an error field?
                if(responseJson.TryGetValue("error", out errorParam))
                {
                    var errorState = ParseJsonBoolean("error", errorParam, false);
                    
                    // if we have an error state, log it, but no need tell the user, as they already got what they wanted
                    if(errorState)
                    {
                        object errorMsg;
                        if(responseJson.TryGetValue("message", out errorMsg))
                        {
                            BugReport.EnsureNextRemoteIsSubmitted();
                            log.Remote("ERROR.CustomerSupport.GeneralError", "Request was successful but error returned: ", errorMsg);
                        }
                        else
                        {
                            BugReport.EnsureNextRemoteIsSubmitted();
                            log.Remote("ERROR.CustomerSupport.GeneralError", "Request was successful but error parameter is true");
                        }
                    }
                }
            }
            
        }
        else
        {
            BugReport.EnsureNextRemoteIsSubmitted();
            log.Remote("ERROR.CustomerSupport.NoResponse", "Request was successful but no response data was recieved.");
        }
        
        OnSupportRequestLodged(success, responseJson);
    }
    
    /// <summary>
    /// The API is not necessarilly consistant, so while it should be boolean, we parse how we can. 
    /// If we really can't, we assume that they intent is 'default'
    /// </summary>
    private bool ParseJsonBoolean(string booleanName, object data, bool defaultValue)
    {
        if(data is bool) // jsonLib already parsed the boolean
        {
            return (bool)data;
            
        }
        if(data is string) // we have a string, try and parse it
        {
            bool boolValue;
            // bool.TryParse accepts true or false in any letter case. So TRUE parses, while yes or
            // 1 fall back to the default and are logged.
            if(!bool.TryParse((string)data, out boolValue))
            {
                boolValue = defaultValue;
                
                log.Error("Failed parsing ", booleanName, " string: ", data);

                BugReport.EnsureNextRemoteIsSubmitted();
                log.Remote("ERROR.CustomerSupport.ParseJsonBoolean", "Failed parsing ", booleanName);
            }
            return boolValue;
        }
        else if(data is int) // we have a integer; assume 1 = true and 0 = false
        {
            return ((int)data) == 1;
        }
        else // else - unknown! Log it.
        {
            var type = data == null ? "null" : data.GetType().FullName;
            
            log.Error("Unable to parse ", booleanName, " type: ", type, ", Data: ", data);

            BugReport.EnsureNextRemoteIsSubmitted();
            log.Remote("Unable to parse ", booleanName, " type: ", type);
            return defaultValue;
        }
    }
    
    /// <summary>
    /// Runs only while the component is enabled. With no request, it turns itself off and clears
    /// the wait state.
    /// </summary>
    protected void Update()
    {
        if(mPostRequest == null)
        {
            this.enabled = false;
            EnableWaitState(false);
            return;
        }
        
        if(mPostRequest.isDone)
        {
            EnableWaitState(false);

            if(string.IsNullOrEmpty(mPostRequest.error))
            {
                // The text is read and the request cleared before ProcessResponse runs, so
                // OnSupportRequestLodged sees no pending request.
                var text = mPostRequest.text;
                mPostRequest = null;
                ProcessResponse(text);
            }
            else
            {
                // On a transport error, the failure popup is shown here and OnSupportRequestLodged
                // is not called.
                BugReport.EnsureNextRemoteIsSubmitted();
                log.Remote("ERROR.CustomerSupportDialogBase.Update", "Support request post returned an error: ", mPostRequest.error);
                
                Singleton<GameEventManager>.Inst.AddPopupDialog("CS_FAILED", 
                "[/s.dialog_mr_title]", 
                "[/s.customer_support_failed]", 
                GenericPopupDialogController.OkButtonSetup(GenericPopupDialogController.ButtonType.GenBlue));
            }

            this.enabled = false;
            mPostRequest = null;
        }
    }

    protected abstract string Email { get; }
    protected abstract string SupportCode { get; }
    protected abstract string Subject { get; }
    protected abstract string Description { get; }

    /// <summary>
    /// Called once for each response that arrives without a transport error. success is false for
    /// failed, flagless or unparsable replies.
    /// </summary>
    protected abstract void OnSupportRequestLodged(bool success, Dictionary<string, object> apiResponseData);
}
}
