/*
 * Turns game actions into short text lines for the base server, and routes the server's text
 * replies to a messenger. Most senders build a line and pass it to Out or OutRepeating, which log
 * it and hand it to the gateway provider inherited from GameGatewayConnection. Orders aimed at one
 * object go through Command, which wraps them as "c <objectId> <verb,args>". The constructor
 * subscribes the inherited OnResponse handler to the provider's OnBaseMessage event, and the
 * Dispatch override routes inbound text by prefix. Connected turns true only after ConnectToBase,
 * and Dispose detaches the handler and nulls both the provider and the messenger.
 */
using System;
using System.Text;
using System.Collections.Generic;
using UnityEngine;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.ClientSettings;
using Lib.Engine.Comms;
using Lib.Engine.Script;
using Lib.Engine.Utils;

namespace Game.Comms.Base
{
	/// <summary>
	/// Sealed, so any change in behaviour has to be made here rather than in a subclass; it also
	/// serves as the client-settings, script and script-debug comms.
	/// </summary>
	public sealed class BaseGatewayConnection : GameGatewayConnection, IDisposable, IClientSettingsComms, IScriptComms, IScriptDebug
	{
		/// <summary>
		/// One logger shared by all instances; Out logs every line it sends, but OutRepeating logs
		/// only once, when it sets up the repeat.
		/// </summary>
		private static Logger log = Log.GetLoggerForClass(typeof(BaseGatewayConnection));

        #region Messaging Message Prefix

        /// <summary>
        /// Both prefixes end in a space, so Substring(prefix.Length) passes on only the payload;
        /// e.g. "conv client 12 new" reaches DispatchPrivateMessaging as "12 new".
        /// </summary>
        private const string MESSAGING_PREFIX   = "conv client ";
        private const string SOCIAL_FRIENDS_PREFIX = "friend client ";
        
        #endregion

	    /// <summary>
	    /// Receives the routed inbound messages; it is set in the constructor and nulled by
	    /// Dispose.
	    /// </summary>
	    private IBaseMessenger mMsg;
	
	    /// <summary>
	    /// Set by the first ConnectToBase and never cleared in this class, so a later call sends
	    /// nothing.
	    /// </summary>
	    private bool mConnected;

        /// <summary>
        /// The subscription made here lasts until Dispose removes it, so an instance keeps
        /// receiving base messages until it is disposed.
        /// </summary>
        public BaseGatewayConnection(GameServiceProvider gatewayComms, IBaseMessenger msg) : base (gatewayComms)
        {
            mMsg = msg;
            mGatewayProvider.OnBaseMessage += OnResponse;
        }
        
        public override void Dispose()
        {
            if (mGatewayProvider != null)
            {
                // Unsubscribe before nulling the field; once the field is null there is nothing
                // left to detach from, and the event would still hold a delegate to this instance.
                mGatewayProvider.OnBaseMessage -= OnResponse;
            }
            mGatewayProvider = null;
            mMsg = null;
            base.Dispose();
        }
        
        /// <summary>
        /// Both conditions must hold: the inherited connection state, and a completed
        /// ConnectToBase.
        /// </summary>
        public override bool Connected { get { return base.Connected && mConnected; } }
        protected override void Dispatch(string msg, int mapId = -1)
        {

            // The prefixes are checked in order; any text matching neither is split into tokens by
            // the inherited GetAsTokens and sent to the general handler.
            if (msg.StartsWith(MESSAGING_PREFIX))
            {
                mMsg.DispatchPrivateMessaging(msg.Substring(MESSAGING_PREFIX.Length));
            }
            else if ( msg.StartsWith(SOCIAL_FRIENDS_PREFIX))
            {
                mMsg.DispatchSocialFriends(msg.Substring(SOCIAL_FRIENDS_PREFIX.Length));
            }
            else
            {
                mMsg.DispatchBase(GetAsTokens(msg, true));
            }
        }

        /// <summary>
        /// Single path for plain sends: once Dispose has nulled the provider the line is dropped
        /// with a warning, otherwise it is logged and sent unchanged.
        /// </summary>
        private void Out( string str )
	    {
            if (mGatewayProvider == null)
            {
                log.Warn("Comms have been disposed");
                return;
            }
            
	        log.Info("BaseGatewayConnection: ", str);
            mGatewayProvider.SendBaseMessage(str);
	    }
        
	    /// <summary>
	    /// Asks the provider to resend the line every interval. The returned handle is what
	    /// ClearRepeatingMessage needs to stop it; after Dispose an Empty handle comes back
	    /// instead.
	    /// </summary>
	    private RepeatingSendHandle OutRepeating(string str, float interval)
	    {
            if (mGatewayProvider == null)
            {
                log.Warn("Comms have been disposed");
                return RepeatingSendHandle.Empty;
            }
            
	        log.Info("BaseGatewayConnection(Repeating): ", str ,"  Freq: ", interval);
            return mGatewayProvider.SendBaseMessageRepeating(str, interval);
	    }

        public void ClearRepeatingMessage(RepeatingSendHandle handle)
        {
            // After Dispose there is nothing to clear, so the call is ignored without a warning.
            if (mGatewayProvider == null)
            {
                return;
            }
            
            mGatewayProvider.ClearRepeatingMessage(handle);
        }

	    /// <summary>
	    /// Wire form "c &lt;objectId&gt; &lt;cmd&gt;"; the callers here join cmd fields with
	    /// commas, not spaces, so e.g. Move("b7", 3, 4, 90) sends "c b7 m,3,4,90".
	    /// </summary>
	    private void Command( string objectId, string cmd )
	    {
	        Out( NewString.Append( "c " ).Append( objectId ).Append( ' ' ).Append( cmd ).ToString() );
	    }
        public void Ping()
        {
            Out("ping");
        }
        
        /// <summary>
        /// The same "ping" line, resent by the provider; keep the handle to stop it later.
        /// </summary>
        public RepeatingSendHandle PingRepeating(float interval)
        {
            return OutRepeating("ping", interval);
        }

        public void ConnectToBase(string playerId)
        {
            // The guard means only the first call sends "c <playerId>" (a Command-like line with
            // no order token) and makes Connected able to report true.
            if (!mConnected)
            {
                mConnected = true;
                Out(NewString.Append("c ").Append(playerId).ToString());
            }
        }
        
        /// <summary>
        /// Same as Dispose; afterwards the provider reference is gone, so this instance can't send
        /// again.
        /// </summary>
        public void Disconnect()
        {
            Dispose();
        }


        public void SendDeviceType(string platform, string deviceType)
        {
            Out(NewString.Append("dif ").Append(platform).Append(' ').Append(deviceType).ToString());
        }

        /// <summary>
        /// Instant builds add a trailing " 1": Build("mine") sends "n mine", while Build("mine",
        /// true) sends "n mine 1".
        /// </summary>
        public void Build(string objectTypeId, bool instant = false)
        {
            if (instant)
            {
                Out(NewString.Append("n ").Append(objectTypeId).Append(" 1").ToString());
            }
            else
            {
                Out(NewString.Append("n ").Append(objectTypeId).ToString());
            }
        }

        public void Move(string objectId, int x, int y, int rot)
        {
            Command(objectId, NewString.Append("m,").Append(x).Append(',').Append(y).Append(',').Append(rot).ToString());
        }

        public void Upgrade(string objectId, bool instant)
        {
            // Sends "u" or "u,1"; UpgradeShip uses the same "u," verb, with a token id where this
            // puts the flag.
            Command(objectId, instant ? "u,1" : "u");
        }

        public void Recycle(string objectId)
        {
            // The same order text as DestroyMysteryBox; only the target id tells them apart.
            Command(objectId, "r");
        }

        //request the player to ask their neighbours to recycle a defunct object
        public void RecycleRequest(string objectId)
        {
            Command(objectId, "rd");
        }

        public void CancelRequest(string objectId)
        {
            Command(objectId, "cr");
        }

        public void AccelProcess(string objectId, string process)
        {
            // The process orders share the shape "<verb>,<process>": "a" here, "c" in
            // CancelProcess, "h" in RequestHelpProcess.
            Command(objectId, "a," + process);
        }

        public void CancelProcess(string objectId, string process)
        {
            Command(objectId, "c," + process);
        }

        public void RequestHelpProcess(string objectId, string process)
        {
            Command(objectId, "h," + process);
        }

        public void Edit(string objectId)
		{
			// Edit and EditInst share the verb "e" and differ only in the optional second field.
			Command(objectId, "e");
		}

		public void EditInst(string objectId, string editObjectId)
		{
			Command(objectId, "e," + editObjectId );
		}
		
		public void RefitInst(string objectId, string editObjectId)
		{
			Command(objectId, "f," + editObjectId);
		}
        
		public void RefitOverMassInst(string objectId, string editObjectId)
		{
			Command(objectId, "fm," + editObjectId);
		}

        public void UpgradeShip(string objectId, string tokenId)
        {
            Command(objectId, "u," + tokenId);
        }

        public void ClaimMission(string objectId, string missionId, bool force)
        {
            // force becomes "1" or "0"; e.g. ClaimMission("m1", "q5", true) sends "c m1 cl,q5,1".
            Command(objectId, NewString.Append("cl,").Append(missionId).Append(',').Append(force?"1":"0").ToString());
        }
        
        public void ReadMission(string objectId, string missionId)
        {
            Command(objectId, "re," + missionId);
        }

        public void ReadAll(string objectId)
        {
            // ReadMission without a mission id; PrivateConversationRead also uses the "re" verb.
            Command(objectId, "re");
        }
        
        public void SeeCompletedMission(string objectId, string missionId)
        {
            Command(objectId, "se," + missionId);
        }

        public void Store()
		{
			Out("s");
		}

        public void RepairAllStore()
        {
            Out("rs");
        }

        public void CoinStore()
        {
            Out("cs");
        }

        public void CloseStore(string objectId)
        {
            // The same text as Cancel and RejectAllianceInvite.
            Command(objectId, "c");
        }

        public void Query(string objectId)
        {
            Command(objectId, "q");
        }

        public void Bank(string objectId)
        {
            Command(objectId, "b");
        }

        public void BankAll(string objectId)
        {
            Command(objectId, "ba");
        }

        public void Equip(string objectId, string slot, string toObjectId)
		{
			// Two-field equip "e,<slot>,<target>"; FleetEquip puts the fleet in front as a third
			// field, so the field count is what tells them apart.
			Command(objectId, NewString.Append("e,").Append(slot).Append(',').Append(toObjectId).ToString());
		}

        public void FleetEquip(string objectId, string fleet, string slot, string toObjectId)
        {
            Command(objectId, NewString.Append("e,").Append(fleet).Append(',').Append(slot).Append(',').Append(toObjectId).ToString());
        }

		public void BuildInst(string objectId, string buildObjectId)
		{
			Command(objectId, "b," + buildObjectId);
		}

		public void Property(string objectId, string key, string val)
		{
			// Replace works on the builder's contents, so spaces in key or value become
			// underscores; e.g. key "my key" and val "a b" give "v,my_key,a_b".
			Command(objectId, NewString.Append("v,").Append(key).Append(',').Append(val).Replace(' ', '_').ToString());
		}

        public void BuildVia(string objectId, string objectTypeId, bool instant)
        {
            // Optional 'instant' quantifier notifies base gateway that the build was purchased with gold; absence is implicitly false
           Command(objectId, "b," + ( instant ? (objectTypeId + ",1") : objectTypeId));
        }


        public void LaunchAll(string fleetId)
		{
            // Fleet launches are top-level "ry" lines rather than object orders: "la" launches
            // all, "lf" one fleet, which LaunchWithCommand follows with ",<command>".
            Out(NewString.Append("ry la,").Append(fleetId).ToString());
        }

        public void Launch(string fleetId)
        {
            Out(NewString.Append("ry lf,").Append(fleetId).ToString());
        }

        public void LaunchWithCommand(string fleetId, string command)
        {
            Out(NewString.Append("ry lf,").Append(fleetId).Append(',').Append(command).ToString());
        }

        public void Recall(string objectId)
        {
            Command(objectId, "rc");
        }

        public void Formation(string objectId, string formation)
        {
            Command(objectId, NewString.Append("fn,").Append(formation).ToString());
        }

        public void Defend(string objectId, string fleetId)
        {
            Command(objectId, "d," + fleetId);
        }

        #region Ship Repair (for admiral)
        
        public void Repair(string objectId, string fleetId, int instant)
        {
            // instant is written as its integer value, so any number is passed through, not only 0
            // or 1.
            Command(objectId, NewString.Append("f,").Append(fleetId).Append(',').Append(instant).ToString());
        }


        #endregion

        public void Cancel(string objectId)
		{
			Command(objectId, "c");
		}
		

		public void Accept(string objectId)
		{
			// A bare "y"; the two-argument overload always adds ",1" or ",0", so the two overloads
			// send different text.
			Command(objectId, "y");
		}

        public void Accept(string objectId, bool instant)
        {
            Command(objectId, instant ? "y,1" : "y,0");
        }

        public void PurchaseResources(string objectId)
        {
            Command(objectId, "pr");
        }

        public void PurchaseResourcesForNewModule(string objType)
        {
            // Keyed by object type with no instance id, unlike the other resource purchases.
            Out("nr " + objType);
        }

        public void PurchaseResourcesForResearch(string objectId, string techId)
        {
            Command(objectId, "prr," + techId);
        }

        public void PurchaseRepairResources(string objectId, string fleetId)
        {
            Command(objectId, "prf," + fleetId);
        }

		public void PurchaseFromStore(string storeInstanceId, string purchaseId)
		{
			Command(storeInstanceId, "p," + purchaseId);
		}

        public void PurchaseFromStoreQuantity(string storeInstanceId, string purchaseId, int quantity)
        {
            // The quantity is appended as a decimal; e.g. ("s1", "gem", 3) sends "c s1 p,gem,3".
            Command(storeInstanceId, NewString.Append("p,").Append(purchaseId).Append(',').Append(quantity).ToString());
        }

        public void PurchaseFromStoreDirect(string storeInstanceId, string purchaseId)
        {
            Command(storeInstanceId, "pd," + purchaseId);
        }

        public void OpenMysteryBox(string objectId)
        {
            Command(objectId, "o");
        }
        
        public void OpenAllMysteryBoxes(string boxList)
        {
            // boxList is sent exactly as the caller built it.
            Out("cab " + boxList);
        }

        public void ClaimMysteryBoxItem(string objectId, string item)
        {
            Command(objectId, "cl," + item);
        }

        public void ClaimAllMysteryBoxItems(string objectId)
        {
            Command(objectId, "cla");
        }

        public void RefundMysteryBox(string objectId)
        {
            Command(objectId, "rf");
        }
        
        public void DestroyMysteryBox(string objectId)
        {
            // The same text as Recycle.
            Command(objectId, "r");
        }

        public void ClaimEngagementReward(string id, string item)
        {
            Command(id, NewString.Append("cer,").Append(item).ToString());
        }

        public void CompleteBlueprint(string bluType)
        {
            Out("bp " + bluType);
        }

        public void TriggerModuleUpgradeMission(string objectId)
        {
            Command(objectId, "tm");
        }

        public void PurchaseDependencyItem(string depType)
        {
            Out("dp " + depType);
        }

        public void RequestBattleLogDetails(string objectId)
        {
            Command(objectId, "g");
        }

        public void RequestBattleLogDetailsRep(string objectId, string respId)
        {
            Command(objectId, NewString.Append("g,").Append(respId).ToString());
        }

        public void Refresh()
        {
           Out("f");
        }

        public void UpdateCompleted(string objectId)
        {
            Command(objectId, "uc");
        }

        public void DebugCommand(string debugMsg)
        {
            log.Info("DebugCommand: ", debugMsg);
            // The raw text is sent unchanged, and Out logs it a second time.
            Out(debugMsg);
        }

        public void ClearTemplateHull( string hullType = "" )
        {
            // clear all if no hullType given
            if ( !String.IsNullOrEmpty(hullType) )
            {
                Out("clrt " + hullType);
            }
            else
            {
                // A null hullType also takes this branch, because of IsNullOrEmpty.
                Out("clrt");
            }
        }

        public void RequestTutorialVersion()
        {
            Out("gettut");
        }

        public void RequestSkipButtonState()
        {
            Out("getskip");
        }

        public void Bookmark(string name, int mapId, int x, int y, string clientPos)
        {
            // Fields are space-separated, so spaces in name become underscores, and so do commas
            // in clientPos; e.g. ("Home Port", 2, 10, 20, "1.5,3") sends "bm Home_Port 2 10 20
            // 1.5_3 1". name and clientPos must not be null.
            Out(NewString.Append("bm ").Append(name.Replace(' ','_')).Append(' ').Append(mapId).Append(' ').Append(x).Append(' ').Append(y).Append(' ').Append(clientPos.Replace(',','_')).Append(" 1").ToString());
        }

        public void BookmarkTag(string objectType, int mapType)
        {
            // The same "bm" verb and trailing " 1" as Bookmark, with only the type and map type in
            // between.
            Out(NewString.Append("bm ").Append(objectType).Append(' ').Append(mapType).Append(" 1").ToString());
        }

        public void LocatePlayerBaseById(string playerId)
        {
            Out("lb " + playerId);
        }

        // Updates base information regarding the extent of the player's viewing bounds
        public void ViewBase(bool initialRequest)
        {
            Out(initialRequest ? "vb 1" : "vb 0");
        }

        public void ResumeScript(string id, string responseId)
        {
            // Same "r,<id>" shape as MarkRead; only the target object differs.
            Command(id, "r," + responseId);
        }

        public void ReturnScriptVariable(string id, string responseId, string data)
        {
            // data is appended raw, so any commas in it become extra fields.
            Command(id, NewString.Append("ret,").Append(responseId).Append(',').Append(data).ToString());
        }

        public void SendClientScriptVersion(string id, int version)
        {
            Command(id, NewString.Append("ver,").Append(version).ToString());
        }

        public void CancelCoinPurchaseTransaction(int id)
        {
            Out("ct " + id);
        }

        public void CompleteCoinPurchaseTransaction(int id)
        {
            Out("ft " + id);
        }

        public void ChangePlayerName(string newName)
        {
            // Spaces become underscores so the name stays one token; ValidatePlayerName encodes it
            // the same way. newName must not be null.
            Out("cn " + newName.Replace(' ', '_'));
        }

        public void ValidatePlayerName(string newName)
        {
            Out("qn " + newName.Replace(' ', '_'));
        }
        // Commands the player base to repair everything
        public void RepairAllBase()
        {
            Out("ra");
        }

        public void SkipTutorial()
        {
            Out("skp");
        }

        public void RequestAttackReport()
        {
            Out("rbr");
        }

        public void ChangeClientSetting(string key, string value)
        {
            // Sends "scs <key>,<value>" with neither part escaped.
            Out(NewString.Append("scs ").Append(key).Append(',').Append(value).ToString());
        }

        public void MarkRead(string id, string objToMarkRead)
        {
            Command(id, "r," + objToMarkRead); 
        }

        /// <summary>
        /// Sends "r,&lt;min&gt;,&lt;max&gt;", e.g. "r,5,9"; a two-field variant of MarkRead.
        /// </summary>
        public void MarkReadMinMax(string id, string objMinID, string objMaxID)
        {
            // Limited to certain objects (like reports, conversations)
            Command(id, "r," + objMinID + "," + objMaxID); 
        }
        
        public void RequestLocateSpecificFleet(string type)
        {
            Out("ftb " + type);
        }

        public void QueryRelocate()
        {
            Out("qr");
        }

        // relocate to_friend_id planet_id
        public void Relocate(string friendId, string planet)
        {
            Out(NewString.Append("rl ").Append(friendId).Append(' ').Append(planet).ToString());
        }

        public void RelocateRandom()
        {
            // No arguments; the same "rl" verb that Relocate uses with a friend id and a planet.
            Out("rl");
        }

        public void PurchaseRelocate()
        {
            Out("prl");
        }

        // Filter the client sent list of friends' planets to those in the list
        // for a region within the view bounds and is theirs
        public void FilterFriendsPlanetsListForRelocation(string planetIdList)
        {
            // The id list is sent as the caller built it.
            Out(NewString.Append("fpl ").Append(planetIdList).ToString());
        }

        public void SendLeftBase()
        {
            Out("bcn");
        }
        
        public void RequestRecentAttackers()
        {
            Out("ral");
        }

        public void RequestFeedEvents()
        {
            Out("rfe");
        }

        public void ConfirmEventsReceived()
        {
            Out("cfe");
        }
        
        public void InfoQuery(string plId, string info)
        {
            Out(NewString.Append("iq ").Append(plId).Append(' ').Append(info).ToString());
        }

        public void SetChatLanguage(string lang)
        {
            Out(NewString.Append("chatlang ").Append(lang).ToString());
        }

        public void AcceptAllianceInvite(string inviteId)
        {   
            // Invites reuse the generic accept "y" and cancel "c" orders on the invite id.
            Command(inviteId, "y");
        }

        public void RejectAllianceInvite(string inviteId)
        {
            Command(inviteId, "c");
        }

        public void AllianceInviteViewed(string inviteId)
        {
            Command(inviteId, "vw");
        }

        public void PurchaseResourcesAndCraft( string id, string recipeId )
        {
            Command(id, NewString.Append("prc,").Append(recipeId).ToString());
        }

        public void CraftItem( string id, string recipeId, bool instant )
        {
            // instant goes out as the character '1' or '0', e.g. "crf,r3,1".
            Command(id, NewString.Append("crf,").Append(recipeId).Append(',').Append(instant ? '1' : '0').ToString());
        }

        public void ClaimEventPrize(string id, string prizeId)
        {
            Command(id, NewString.Append("cz,").Append(prizeId).ToString());
        }
        
        public void ConvertEventPoints(string id, int step=0 )
        {
            // With the default step this sends "cp,0".
            Command(id, NewString.Append("cp,").Append(step).ToString());
        }
        
        #region Chat
        /// <summary>
        /// This goes around Out, so there is no disposed check and no "c" wrapper; with the
        /// provider nulled by Dispose it must not be called afterwards.
        /// </summary>
        public void SendChatCommand(string command)
        {
            string sendWholeString = "chat base " + command;
            log.Info("Chat: out [" , sendWholeString , "]" );			
            mGatewayProvider.SendBaseMessage(sendWholeString);
        }
        #endregion
        
        #region Private Messaging
        public void SendPrivateMessageCommand(string convoId, string command)
        {
            // Sends "conv base <convoId> <command>", the outbound side of the "conv client"
            // replies routed by Dispatch.
            string sendWholeString = "conv base " + convoId + " " + command;
            log.Info("Conversation: out [" , sendWholeString , "]" );            
            mGatewayProvider.SendBaseMessage(sendWholeString);
        }
        
        public void SendSocialFriendsCommand(string convoId, string command)
        {
            // Sends "friend base <convoId> <command>"; like the chat sender, it skips Out and its
            // null check.
            string sendWholeString = "friend base " + convoId + " " + command;
            log.Info("Conversation: out [", sendWholeString, "]");
            mGatewayProvider.SendBaseMessage(sendWholeString);
        }

        private string Make_ConverstationPlayerInfo(string id, string name, string allianceId)
        {
            // Colon-joined "id:name:allianceId" plus a fixed "_:0" tail; e.g. ("p1", "Ann", "a2")
            // gives "p1:Ann:a2:_:0".
            return StringUtil.EmptyStringBuilder.Append(id).Append(":").Append(name).Append(":").Append(allianceId).Append(":_:0").ToString();
        }
        
        public void SendPrivateConversationMessage(string convoId, string recipientId, string recipientName, string recipientAllianceId, string recipientAllianceTag, string text)
        {
            // lang defaults to Config.Inst.ChatLanguage.
            SendPrivateConversationMessage(convoId, recipientId, recipientName, recipientAllianceId, recipientAllianceTag, text, Config.Inst.ChatLanguage);
        }

        public void SendPrivateConversationMessage(string convoId, string recipientId, string recipientName, string recipientAllianceId, string recipientAllianceTag, string text, string lang)
        {
            // The text is sanitised first, then given a "lang:" prefix and base64-encoded, so
            // spaces in it stay inside one token.
            string santizedText = StringUtil.SanitiseUserStringForDisplay(text, true);
            
            string recipientInfo = Make_ConverstationPlayerInfo(recipientId, recipientName, recipientAllianceId);
            string converstationText = StringUtil.EmptyStringBuilder.Append(lang).Append(":").Append(santizedText).ToString();
            // The last token is always Config.Inst.ChatLanguage, whatever lang is; the line looks
            // like "conv base 9 send p1:Ann:a2:_:0 <base64> <language>".
            string sendWholeString = StringUtil.EmptyStringBuilder.Append("conv base ").Append(convoId).Append(" send ").Append(recipientInfo).Append(" ").Append(Encode.base64(converstationText)).Append(" ").Append(Config.Inst.ChatLanguage).ToString();
            mGatewayProvider.SendBaseMessage(sendWholeString);
        }
        #endregion
        
        #region Alliance
        public void SendAllianceCommand(string command)
        {
            // Like the chat sender, this calls the provider directly, with the "alli base" prefix.
            string sendWholeString = "alli base " + command;
            log.Info("Alliance: out [" , sendWholeString , "]" );			
            mGatewayProvider.SendBaseMessage(sendWholeString);
        }
        #endregion
             
		public void SendLeaderboardQuery(string lbId, string query)
        {
            // Sends "lbq <lbId> <query>" with the query passed raw.
            Out(NewString.Append("lbq ").Append(lbId).Append(' ').Append(query).ToString());
        }

        public void Trigger(string id, string code)
        {
            Command(id, NewString.Append("t,").Append(code).ToString());
        }

        public void RequestPlatformAchievements(string id)
        {
            Command(id, "rp");
        }

        public void SetPacksSeen(string id)
        {
            Command(id, "ps");
        }

        public void GetMysteryBoxData(string storeId, string mysteryBox)
        {
            Command(storeId, NewString.Append("my,").Append(mysteryBox).ToString());
        }

        public void GetMysteryBoxData(string mysteryBox)
        {
            Out(NewString.Append("my ").Append(mysteryBox).ToString());
        }

        public void GetLootTableOverrideData(string tableName)
        {
            Out(NewString.Append("lto ").Append(tableName).ToString());
        }

        public void SetFaction(string id, string faction)
        {
            Command(id, NewString.Append("fa,").Append(faction).ToString());
        }

        public void TriggerAttack(string id)
        {
            Command(id, "atk");
        }

        //request the list of coin offers.
        public void GetPaymentOffers(string buyCoinsId, string requestId)
        {
            Command(buyCoinsId, "go," + requestId);
        }


        public void List(string id, string group)
        {
            Command(id, "l," + group);
        }

        public void ListPrizes(string eventId, string group)
        {
            Command(eventId, "lp," + group);
        }

        public void ListPrizes(string eventId)
        {
            Command(eventId, "lp");
        }

        public void RequestWhatsNew(string id, string index, int dir)
        {
            // A top-level line "qwt <index> <dir>"; it is not wrapped as an object order.
            Out(NewString.Append("qwt ").Append(index).Append(' ').Append(dir).ToString());
        }

        #region War Trackers
        public void RequestWarRankUpdate(string warId)
        {
            // War tracker orders: "ur" for rank, "usp" for sector points, "czw,<group>,<prize>"
            // for a prize claim.
            Command(warId,"ur");
        }

        public void RequestCivilWarSectorPointsUpdate(string warId)
        {
            Command(warId, "usp");
        }

        public void ClaimWarPrize(string id, string groupId, string prizeId)
        {
            Command(id, NewString.Append("czw,").Append(groupId).Append(',').Append(prizeId).ToString());
        }


        #endregion

        public void GetFleetTemplates(string id, int respId, IEnumerable<string> templates)
        {
            // Each template is followed by ':'; the Length-- below removes the final character.
            StringBuilder cmd = NewString.Append("gft,").Append(respId).Append(',');
            foreach(string s in templates)
            {
                cmd.Append(s).Append(':');
            }
            // With ["a", "b"] and respId 5 this leaves "gft,5,a:b"; with no templates it removes
            // the ',' instead, leaving "gft,5".
            cmd.Length--;
            Command(id, cmd.ToString());
        }

        #region Private Conversations
        public void PrivateConversationRead(string convId, string messageId)
        {
            Command(convId, NewString.Append("re,").Append(messageId).ToString());
        }

        public void RemovePrivateMessage(string convId, string messageId)
        {
            Command(convId, NewString.Append("rm,").Append(messageId).ToString());
        }

        public void RemovePrivateConversations(string convMgrId)
        {
            Command(convMgrId, "ra");
        }

        public void RemovePrivateConversation(string convMgrId, string playerId)
        {
            Command(convMgrId, NewString.Append("rc,").Append(playerId).ToString());
        }

        public void RequestPrivateConversation(string convMgrId, string playerId)
        {
            Command(convMgrId, NewString.Append("rq,").Append(playerId).ToString());
        }

        public void SendPrivateMessage(string convMgrId, string text)
        {
            // Only the text is base64-encoded.
            Command(convMgrId, NewString.Append("sm,").Append(Encode.base64(text)).ToString());
        }

        public void SendPrivateMessage(string convMgrId, string recipientId, string recipientName, string recipientAllianceId, string recipientAllianceTag, string text)
        {
            // The recipient fields are comma-joined as given, and only the text is base64-encoded.
            Command(convMgrId, NewString.Append("sm,").Append(recipientId).Append(",").Append(recipientName).Append(",").Append(recipientAllianceId).Append(",").Append(recipientAllianceTag).Append(",").Append(Encode.base64(text)).ToString());
        }
        #endregion

        public void ClaimSocialInvitePrize(string Id, string prizeId)
        {
            Command(Id, NewString.Append("cpz,").Append(prizeId).ToString());
        }

        #region Allies And Foes
        public void AddToWhitelist(string id, string playerId)
        {
            Command(id, NewString.Append("aw,").Append(playerId).ToString());
        }

        public void RemoveFromWhitelist(string id, string playerId)
        {
            Command(id, NewString.Append("rw,").Append(playerId).ToString());
        }

        public void AddToFoelist(string id, string playerId)
        {
            Command(id, NewString.Append("af,").Append(playerId).ToString());
        }

        public void RemoveFromFoelist(string id, string playerId)
        {
            Command(id, NewString.Append("rf,").Append(playerId).ToString());
        }
        #endregion

        #region VIP Offers
        public void RequestVIPIncentivesList(string instanceId)
        {
            // "gl" asks for the full list, "gsl" for the short one.
            Command(instanceId, "gl");
        }
        
        public void RequestVIPIncentivesShortList(string instanceId)
        {
            Command(instanceId, "gsl");
        }
        #endregion

        public void RequestIncrementStoreSessionId()
        {
            // A bare top-level line with no arguments.
            Out("isid");
        }
    }
}
