/*
 * Builds and shows the popup list of chat options offered for a clicked hyperlink. Awake loads the
 * message tables once into mParams. The public Show and Load entry points pick a message array
 * from those tables, by current view, object kind or the two sides of a battle, and pass it with a
 * data Context to LoadMessages, which filters the entries and fills rows. Rows come from NewRow
 * and go back to a stack in ClearRows, so the same row objects are reused each time the menu
 * opens. A chosen row is serialized by OnSelectHyperlinkString into a dictionary sent through the
 * chat controller, which ProcessChatMacro can turn back into text.
 */
#define TRACE_DETAILS

using System;
using System.Collections.Generic;
using UnityEngine;
using Lib.Engine.GameData;
using Lib.Engine.Event;
using Lib.Core.Utils;
using Lib.Core.Logging;
using Game.Entity;
using Game.Utils;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Controllers.Meta;
using Game.Controllers.Meta.Planet;
using Game.Controllers.Meta.Sector;
using Game.Params.UI;
using Lib.Core.Data;
using Game.UIControllers.ChatDialog.Components.HyperlinkInfoQuery;

namespace Game.UIControllers.ChatDialog.Components
{
    /// <summary>
    /// Handles the context menu (list of options) for hyperlinks in the chat window.
    /// </summary>
	public sealed class ChatHyperlinkContextMenuController : Lib.Core.Components.TaldevexBehaviour, IKeyboardEvent, IEvent
	{
        /// <summary>
        /// True once Awake has read the message tables.
        /// </summary>
        public bool DescriptorLoaded { get { return mParams != null; } }
        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(ChatHyperlinkContextMenuController));

		#region serialized data
		
		[SerializeField] UIWidget Background = null;
		[SerializeField] UIStretch BackgroundStretch = null;
		[SerializeField] ChatUIController Chat = null;
		[SerializeField] GameObject RowPrefab = null;
		[SerializeField] UITable RowTable = null;
		[SerializeField] Transform RowPool = null;
		#endregion
		
        /// <summary>
        /// Stays null until Awake loads it. ShowContext and ShowGenericResponses return early on
        /// null, but ShowCombatContext and LoadBattleMessages read it without a check, so they need
        /// DescriptorLoaded to be true.
        /// </summary>
        ChatHyperlinkContextDataParams mParams;
        /// <summary>
        /// Frames left for Update to run before the component disables itself again; LoadMessages
        /// sets it to 2.
        /// </summary>
        int mStretchCountdown;
        /// <summary>
        /// Whether the menu is showing; a resize, OnDown or a press outside the rows hides it only
        /// while this is true.
        /// </summary>
        bool mActive;


        HyperlinkInfoQueryManager mQueryManager = new HyperlinkInfoQueryManager();
        /// <summary>
        /// Rows currently parented under RowTable, in the order they were created for the current
        /// message list.
        /// </summary>
        List<ChatHyperlinkContextRow> mActiveRows = new List<ChatHyperlinkContextRow>();
        /// <summary>
        /// Pooled rows, inactive and parented under RowPool, reused by NewRow before any new row is
        /// instantiated.
        /// </summary>
        Stack<ChatHyperlinkContextRow> mDisabledRows = new Stack<ChatHyperlinkContextRow>();

        /// <summary>
        /// Path of the data context that LoadBattleMessages fills with the attacker, defender and
        /// base values.
        /// </summary>
        private const string BATTLE_CONTEXT_PATH = "dialog.chatHyperlinkMenuBattle";

        void Awake()
        {
            // The input registration lasts for the object's whole lifetime, even while it is
            // inactive, and is undone in OnTaldevexDestroy.
            InputManager.Inst.Register(this);
            this.gameObject.SetActive(false);

            mQueryManager.Init();

            string path = "UIAssets/Chat/ChatHyperlinkContextData";
            var config = new RealtimeParameters<ChatHyperlinkContextDataParams>(path);
            if (config != null && config.Data != null)
            {
                mParams = config.Data;
                // This runs before the chat is asked to reprocess pending messages, so those
                // messages are handled only once the tables are ready.
                mParams.LoadConditionFunctions();

                if (Chat != null)
                {
                    // reprocess any messages that arrived before we finished loading
                    Chat.LoadPendingChatMessages();
                }
            }
            else
            {
                log.Error("Failed to load ", path);
            }

            // Removing before adding keeps exactly one OnScreenResized subscription;
            // OnTaldevexDestroy removes it again.
            UICamera.onScreenResize -= OnScreenResized;
            UICamera.onScreenResize += OnScreenResized;
        }

        protected override void OnTaldevexDestroy()
        {
            UICamera.onScreenResize -= OnScreenResized;

            base.OnTaldevexDestroy();
            InputManager.Inst.Unregister(this);
        }

        public void Hide()
        {
            ClearRows();
            mActive = false;
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Each entry becomes a row only if it is not SendDisabled, its MacroVersion does not
        /// exceed the "chat_macro_version" feature version, and its Expression is null or true for
        /// the context. An entry with a query command that cannot be built gets no row at all,
        /// because the check happens before NewRow. Row names are the array index zero-padded to
        /// three digits, e.g. 7 gives "007" and 12 gives "012", so alphabetical order matches array
        /// order.
        /// </summary>
        private void LoadMessages(string hyperlink, ChatHyperlinkContextDataParams.ChatMessageFormat[] messages, Context context)
        {
            ClearRows();

            int macroVersion = RootView.Inst.GetFeatureVersion("chat_macro_version");

            // fill in all the options
            for (int i=0; i < messages.Length; ++i)
            {
                log.Trace("Processing ", messages[i].Id);

                if (messages[i].SendDisabled)
                    continue;

                // only insert messages that are valid for this version of the client
                if (messages[i].MacroVersion > macroVersion)
                    continue;

                // A null Expression means the entry is shown in every context.
                if (messages[i].Expression == null || messages[i].Expression(context) == true)
                {
                    // An empty or null Command means the entry needs no query and its text can be
                    // formatted at once.
                    bool hasCommandToQuery = !String.IsNullOrEmpty(messages[i].QueryCommand.Command);
                    IHyperlinkInfoQuery queryCommand = null;

                    if (hasCommandToQuery)
                    {
                        queryCommand = mQueryManager.GetInfoQuery(context, messages[i].QueryCommand);
                        if (queryCommand == null)
                            continue; //ran into an issue processing the query command. Likely no turret at upgrade spot case 32389.
                    }

                    var row = NewRow(i.ToString("000"));
                    string[] processedParams = null;
                    if (messages[i].Params != null)
                    {
                        processedParams = new string[messages[i].Params.Length];
                        // go through the params, resolving the data for the context
                        for (int p = 0; p < messages[i].Params.Length; ++p)
                        {
                            // skip the context lookup if we're going to query later
                            if (hasCommandToQuery &&
                                messages[i].Params[p].IndexOf(' ') == -1 &&
                                messages[i].Params[p].StartsWith(ChatHyperlinkContextRow.RESPONSE_DATA_PREFIX))
                            {
                                // A param such as "ResponseData:name", with no space, is kept as
                                // is so the row can replace it with the query result once the
                                // query is ready. Any other param is looked up in the context.
                                processedParams[p] = messages[i].Params[p];
                            }
                            else
                            {
                                // A key missing from the context becomes an empty string, so
                                // formatting still succeeds.
                                processedParams[p] = context.GetValueOrElse(messages[i].Params[p], string.Empty);
                            }
                        }
                    }
                    // The hyperlink is passed in the row's coords position and later fills {0} in
                    // the message text.
                    row.Init(messages[i].Id, hyperlink, messages[i].Msg, processedParams, queryCommand);

                }
            }

            //908699 - have labels okay within table by standardizing width of all rows to widest
            RefreshRowWidths();

            // Repositioning, then enabling the stretch and Update, is needed because rows may
            // finish setting their text on later frames.
            RowTable.repositionNow = true;
            // make the background adjust to the size of the rows
            BackgroundStretch.enabled = true;
            // Traced in Update: the first frame takes it from 2 to 1 and keeps running; the second
            // takes it to 0, enables the stretch once more and disables Update.
            mStretchCountdown = 2;
            // make sure we update for a few frames because rows may be loading text at random times
            enabled = true;

            mActive = true;
            gameObject.SetActive(true);
        }

        [ContextMenu("Trigger On Screen Resized")]
        void OnScreenResized()
        {
            // UIStretch doesn't sync with the position of the camera correctly, so we can't just adjust
            // our position properly in this situation.
            if (mActive)
                Hide();
        }

        [ContextMenu("Refresh Row Widths")]
        void RefreshRowWidths()
        {
            // Every row gets the widest label's width, e.g. rows needing 120 and 180 both become
            // 180. Rows call this again through OnWidthChanged when a query fills in their text.
            int width = 0;
            for (int i = 0; i < mActiveRows.Count; ++i)
            {
                width = Mathf.Max(width, mActiveRows[i].GetMaxWidth());
            }

            for (int i = 0; i < mActiveRows.Count; ++i)
            {
                mActiveRows[i].SetWidgitWidth(width);
            }

            RowTable.repositionNow = true;
        }

        /// <summary>
        /// Constructs a chat message in the CSV format, using the macro object dictionary to get the
        /// required fields: 'i' = message id; 'm' = coords; 'p' = parameters (optional).
        /// </summary>
        public string ProcessChatMacro(Dictionary<string, object> macroObject)
        {
            // Looks up the message by the "i" id and stores each "p" argument in Context.Scratch
            // as s0, s1 and so on. These are the same keys the row writes in UpdateDisplayText.
            // The message is processed by the scratch context, "m" fills {0}, and HTML encoding is
            // stripped. An unknown id, an entry with an empty Id, or unloaded tables return an
            // empty string.
            string id = macroObject["i"] as string;
            ChatHyperlinkContextDataParams.ChatMessageFormat message;
            if (mParams != null && mParams.AllMessages.TryGetValue(id, out message) &&
                !string.IsNullOrEmpty(message.Id))
            {
                if (macroObject.ContainsKey("p"))
                {
                    var argList = macroObject["p"] as List<object>;
                    for (int i = 0; i < argList.Count; ++i)
                    {
                        Context.Scratch[StringUtil.EmptyStringBuilder.Append('s').Append(i).ToString()] = argList[i];
                    }
                }
                return UILabel.StripHTMLEncoding(string.Format(Context.Scratch.Process(message.Msg), macroObject["m"] as string));
            }
            return String.Empty;
        }

        public void ShowCombatContext(string hyperlink, CombatController controller)
        {
            // Spectators get the Spectating set in place of Participating, then the opponent type
            // picks the VersusPlayer or VersusVega list.
            var combatMessages = mParams.CombatMessages.Participating;
            if (controller.IsPlayerSpectator())
            {
                combatMessages = mParams.CombatMessages.Spectating;
            }
            if (controller.IsVsPlayer)
                LoadMessages(hyperlink, combatMessages.VersusPlayer, controller.CurrentContext);
            else
                LoadMessages(hyperlink, combatMessages.VersusVega, controller.CurrentContext);
        }

        /// <summary>
        /// Clears the keys left from the previous battle, then stores each side as "&gt;/" followed
        /// by its FullContextStr. The list is chosen by who owns each side: the local player, a
        /// player id below 1000 (the Vega lists) or anyone else. For example, a local attacker
        /// against defender id 500 gets PlayerVsVega. InsectorAdditions are appended when both ids
        /// are above 1000 and both map ids are in the same sector.
        /// </summary>
        public void LoadBattleMessages(string hyperlink, MetaObjectController attacker, MetaObjectController defender)
        {
            var dataContext = Context.Root.Get(BATTLE_CONTEXT_PATH);
            dataContext.ClearData("attacker");
            dataContext.ClearData("defender");
            dataContext.ClearData("base");
            // Swapping puts a base on the defender side, so the FvB tables and the "base" key
            // below apply whichever order the sides arrived in.
            if (attacker is PlanetBaseController)
            {
                var temp = attacker;
                attacker = defender;
                defender = temp;
            }
            dataContext["attacker"] = StringUtil.EmptyStringBuilder.Append(">/").Append(attacker.FullContextStr).ToString();
            dataContext["defender"] = StringUtil.EmptyStringBuilder.Append(">/").Append(defender.FullContextStr).ToString();

            var combatMessages = mParams.BattleMessages.FvF;
            if (defender is PlanetBaseController)
            {
                combatMessages = mParams.BattleMessages.FvB;
                dataContext["base"] = StringUtil.EmptyStringBuilder.Append(">/").Append(defender.FullContextStr).ToString();
            }

            ChatHyperlinkContextDataParams.ChatMessageFormat[] messages = null;
            if (attacker.IsOwnedByLocalPlayer)
            {
                if (Int32.Parse(defender.PlayerId) < 1000)
                {
                    messages = combatMessages.PlayerVsVega;
                }
                else
                {
                    messages = combatMessages.PlayerVsEnemy;
                }
            }
            else if (Int32.Parse(attacker.PlayerId) < 1000)
            {
                if (defender.IsOwnedByLocalPlayer)
                {
                    messages = combatMessages.VegaVsPlayer;
                }
                else
                {
                    messages = combatMessages.VegaVsEnemy;
                }
            }
            else if (defender.IsOwnedByLocalPlayer)
            {
                messages = combatMessages.EnemyVsPlayer;
            }
            else if (Int32.Parse(defender.PlayerId) < 1000)
            {
                messages = combatMessages.EnemyVsVega;
            }
            else
            {
                messages = combatMessages.EnemyVsEnemy;
            }

            // An empty list, or none selected, leaves the menu as it was.
            if (messages != null)
            {
                if (Int32.Parse(defender.PlayerId) > 1000 && Int32.Parse(attacker.PlayerId) > 1000
                    && MetaUtils.IsInSameSector(defender.MapId, attacker.MapId))
                {
                    messages = ArrayUtils.Join(messages, mParams.BattleMessages.InsectorAdditions);
                }
                LoadMessages(hyperlink, messages, dataContext);
            }
        }

        /// <summary>
        /// Checks run in order: no controller shows the empty-space list for a planet or sector
        /// view; a meta object in a battle with at least two participants shows battle messages; a
        /// base object shows BaseObjectMessages; anything else uses the first Messages entry whose
        /// Tag equals the controller's Kind. When nothing matches, nothing is shown.
        /// </summary>
        public void ShowContext(string hyperlink, ObjectController controller)
        {
            if (mParams == null)
                return;

            if (controller == null)
            {
                if (RootView.Inst.CurrentView is PlanetView)
                {
                    LoadMessages(hyperlink, mParams.EmptySpace.Planet, Context.Root);
                }
                else if (RootView.Inst.CurrentView is SectorView)
                {
                    LoadMessages(hyperlink, mParams.EmptySpace.Sector, Context.Root);
                }
                // In any other view nothing is shown.
                return;
            }

            var meta = controller as MetaObjectController;
            if (meta != null && !String.IsNullOrEmpty(meta.BattleId) && RootView.Inst.CurrentView is MetaView)
            {
                var metaView = RootView.Inst.CurrentView as MetaView;
                if (metaView.GetMetaController != null)
                {
                    var battleParticipants = metaView.GetMetaController.GetBattleParticipants(meta.BattleId);
                    if (battleParticipants != null && battleParticipants.Count >= 2)
                    {
                        // Participant 1 is passed as attacker and participant 0 as defender. With
                        // fewer than two participants, the normal handling below applies.
                        LoadBattleMessages(hyperlink, battleParticipants[1], battleParticipants[0]);
                        return;
                    }
                }
            }

            var baseController = controller as BaseObjectController;
            if (baseController != null)
            {
                LoadMessages(hyperlink, mParams.BaseObjectMessages, baseController.CurrentContext);
            }
            else 
            {
                Context context = controller.CurrentContext;

                // Only the first matching tag is used, and within it the first Data entry whose
                // Expression passes. Every Data entry needs an Expression, since it is called
                // without a null check.
                for (int j = 0; j < mParams.Messages.Length; ++j)
                {
                    if (mParams.Messages[j].Tag == controller.Kind)
                    {
                        var data = mParams.Messages[j].Data;
                        for (int i = 0; i < data.Length; ++i)
                        {
                            if (data[i].Expression(context) == true)
                            {
                                LoadMessages(hyperlink, data[i].Messages, controller.CurrentContext);
                                break;
                            }
                        }
                        break;
                    }
                }
            }
        }

        public void ShowGenericResponses(string hyperlink)
        {
            if (mParams == null)
                return;

            // The generic list is evaluated against the root context, so its conditions and params
            // cannot use an object's data.
            LoadMessages(hyperlink, mParams.GenericResponses, Context.Root);
        }

        /// <summary>
        /// Removes rows that have already been populated, for disabling the sidebar.
        /// </summary>
         void ClearRows()
        {
            // Each row is hidden, moved under RowPool and cleared, which drops its query
            // subscription, before being pushed for reuse. Its event handlers from NewRow stay
            // attached, so reuse needs no new subscription.
            foreach (var row in mActiveRows)
            {
                row.gameObject.SetActive(false);
                row.transform.parent = RowPool;
                row.Clear();
                mDisabledRows.Push(row);
            }
            mActiveRows.Clear();
        }

        /// <summary>
        /// Instantiates a new row in the menu.
        /// </summary>
        private ChatHyperlinkContextRow NewRow(string rowName)
        {
            // A pooled row is moved back under RowTable and renamed. A new row is created under
            // RowTable, its depth adjusted against Background.depth, and its events wired exactly
            // once for its lifetime.
            ChatHyperlinkContextRow newRow = null;
            if (mDisabledRows.Count > 0)
            {
                // reenable disabled row
                newRow = mDisabledRows.Pop();
                newRow.transform.parent = RowTable.transform;
                newRow.gameObject.name = rowName;
                newRow.gameObject.SetActive(true);
            }
            else
            {
                GameObject row = NGUITools.AddChild(RowTable.gameObject, RowPrefab);
                row.name = rowName;
                NGUITools.AdjustDepth(row, Background.depth);
                newRow = row.GetComponent<ChatHyperlinkContextRow>();
                newRow.OnSelectHyperlinkString += OnSelectHyperlinkString;
                newRow.OnWidthChanged += RefreshRowWidths;
            }

            mActiveRows.Add(newRow);
            return newRow;
        }

        /// <summary>
        /// Both id and message must be set; otherwise the menu only closes. Logged in, the option
        /// is sent as a dictionary with the same "i", "m" and "p" keys that ProcessChatMacro reads.
        /// The menu is hidden in every case.
        /// </summary>
        private void OnSelectHyperlinkString(string id, string msg, string coords, string[] args)
        {
            if (String.IsNullOrEmpty(id) || String.IsNullOrEmpty(msg))
            {
                Hide();
                return;
            }

            if (RootView.Inst.BaseControl != null)
            {
                var dict = new Dictionary<string, object>();
                dict["i"] = id;
                dict["m"] = coords;
                if (args != null)
                    dict["p"] = args;

                // The coords sent here are the hyperlink passed to the row in LoadMessages.
                string csv = MiniJSON.Json.Serialize(dict);
                Chat.SendChatCommand(csv);
            }
            else
            {
                // not logged in yet, just send it to the chat window
                Chat.SetInputBox(msg, true);
            }
            Hide();
        }

        /// <summary>
        /// Runs only while LoadMessages has enabled the component, counting down mStretchCountdown.
        /// </summary>
        void Update()
        {
            // In order to have even stretch on the sides, we need to keep readjusting until all of the
            // children's labels are sorted out.
            if (--mStretchCountdown < 1)
            {
                BackgroundStretch.enabled = true;
                enabled = false;
            }
        }

        #region IKeyboardEvent
        /// <summary>
        /// None of these input events are consumed; each returns false.
        /// </summary>
        public bool OnKeyDown(KeyboardEvent k) { return false; }
        public bool OnKeyUp(KeyboardEvent k) { return false; }
        public bool OnResize() { return false; }
        public bool OnDelay() { return false; }
        public bool OnEnter() { return false; }
        public bool OnLeave() { return false; }
        public void OnLockedUpdate() { }
        public bool OnInputChanged(int action) { return false; }
        public bool OnLockRemoved() { return false; }

        public void OnMove() { }
        public void OnUp() { }
        /// <summary>
        /// Closes the menu only while it is shown.
        /// </summary>
        public void OnDown()
        {
            if (mActive)
                Hide();
        }

        /// <summary>
        /// A press on any active row's collider leaves the menu open for the row to handle; a press
        /// on anything else closes it.
        /// </summary>
        public void OnNGUIPress(Collider collider)
        {
            if (!mActive)
                return;

            bool found = false;
            for (int i = 0, cnt = mActiveRows.Count; i < cnt; ++i)
            {
                if (mActiveRows[i].Collision == collider)
                {
                    found = true;
                    break;
                }
            }
            if (!found)
                Hide();
        }
        public void OnNGUIEnd() { }
        #endregion
    }
}
