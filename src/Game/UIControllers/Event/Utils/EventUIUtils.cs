/*
 * Posts a brag message for an event prize through the platform comms and logs a click analytics
 * event for the UI element that triggered it. The message and title come from a fixed brag
 * definition in the root context. They are processed against the reward so its values fill the
 * text, then stripped of HTML encoding. The icon comes from the reward's root path or, failing
 * that, a randomly chosen stock image.
 */
using System;
using System.Linq;
using Game.Entity;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;

using Game.Controllers.Base;
using Lib.Engine.Event;
using Lib.Engine.UIManagement;
using Lib.Engine.Audio;
using Lib.Engine.Utils;

namespace Game.UIControllers.Event.Utils
{
    public static class EventUIUtils
    {
        /// <summary>
        /// Used as the exclusive upper bound of Random.Range over ints, so stock image numbers run
        /// from 0 to 4.
        /// </summary>
        const int                               MAX_BRAG_IMG_NUMBER             = 5;
        const string                            PRIZE_BRAG_IDENT                = "prize_brag";
        const string                            PRIZE_BRAG_CONTEXT              = "dialog.bragMessages.prize_brag";

        private static Logger                   log = Log.GetLoggerForClass ( typeof ( EventUIUtils ) );

        static private void PostBragMessage ( Context reward )
        {
            if ( reward != null )
            {
                // A null reward posts nothing. A missing brag definition logs an error and posts
                // nothing.
                Context bragContext = Context.Root.Exists ( PRIZE_BRAG_CONTEXT ) as Context;
                if ( bragContext == null )
                {
                    log.Error ( "Unable to find brag message: ", PRIZE_BRAG_IDENT );
                    return;
                }

                string iconPath = string.Empty;

                //Use the reward's icon if possible
                if ( reward.TryGetValue ( "rootPath", out iconPath )
                     || reward.TryGetValue ( "finalItemType.rootPath", out iconPath ) )
                {
                    // "rootPath" is tried before "finalItemType.rootPath". For example,
                    // "items/laser" gives "assets/icons/items/laser/icon.png".
                    iconPath = StringUtil.EmptyStringBuilder.Append ( "assets/icons/" ).Append ( iconPath ).Append ( "/icon.png" ).ToString ();
                }
                else
                {
                    string image = bragContext.Process ( "[image]" );
                    // An image value of "random", or the unprocessed "[image]" text, selects a
                    // random stock image.
                    if ( image == "random" || image == "[image]" )
                    {
                        // For example, a random value of 3 gives "images/feeddialog/brag3.jpg".
                        iconPath = StringUtil.EmptyStringBuilder.Append ( "images/feeddialog/" ).Append ( "brag" ).Append ( UnityEngine.Random.Range ( 0, MAX_BRAG_IMG_NUMBER ) ).Append ( ".jpg" ).ToString ( );
                    }
                }
                
                // Builds "[/dialog.bragMessages.prize_brag.message]" and processes it against the
                // reward; the title below works the same way.
                string message = reward.Process ( StringUtil.EmptyStringBuilder.Append ( "[/" ).Append ( PRIZE_BRAG_CONTEXT ).Append ( ".message]" ).ToString () );
                message = UILabel.StripHTMLEncoding ( message );
                string title = reward.Process ( StringUtil.EmptyStringBuilder.Append ( "[/" ).Append ( PRIZE_BRAG_CONTEXT ).Append ( ".title]" ).ToString () );
                title = UILabel.StripHTMLEncoding ( title );
                
                Singleton<RootView>.Inst.PlatformComms.Brag ( PRIZE_BRAG_IDENT, message, title, iconPath, "prize" );
            }
        }

        static public void GenerateEventPrizeBragMessage ( GameObject go, Context rewardContext )
        {
            EventUIUtils.PostBragMessage ( rewardContext );
            // The analytics event is logged even when nothing was posted.
            Singleton<RootView> .Inst.LogUIElementClickAnalyticsEventWithData ( go, "prize" );
        }
    }
}
