/*
 * Runs the in-game chat tray. Raw chat-server lines arrive through DispatchChat and are parsed
 * into channel events. Messages are stored per channel in four ChatTab objects, and only the
 * active tab is mirrored into pooled NGUI rows inside a scroll view. Outgoing text enters at
 * OnTextSubmit: slash commands go to ProcessSlashCommand, while plain text and JSON macros go out
 * through SendToChatServerOrElse and the gateway connection handed to Init. Init must run first,
 * because it builds the row pools, tabs, command regexes and per-channel context values that later
 * code reads directly. The class also keeps a local ignore list mirrored to the server, fades
 * floating rows while the tray is collapsed, and drives the tray slide, drag-to-open gesture and
 * drag-and-drop hyperlink icon.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Game;
using Game.Comms.Base;
using Game.Controllers;
using Game.Controllers.Base;
using Game.Entity;
using Game.UIControllers;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.ChatDialog.Components;
using Game.UIControllers.ChatDialog.Data;
using Game.UIControllers.MessagingDialog;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.ClientSettings;
using Lib.Engine.Components;
using Lib.Engine.Components.GUI;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using Lib.Engine.Graphics;
using Lib.Engine.UIManagement;
using UnityEngine;

/// <summary>
/// Most state here is built by Init, not by Unity callbacks. OnEnable returns early until the
/// gateway connection is set, so the owner must call Init after instantiation before any message or
/// input reaches this component.
/// </summary>
public sealed class ChatUIController : DialogController
{
    private static Logger log = Log.GetLoggerForClass(typeof(ChatUIController));

    #region Constants

    /// <summary>
    /// Shown as the input placeholder on tablet platforms only, after Context.Root.Process resolves
    /// it.
    /// </summary>
    private const string CHAT_DEFAULT_MESSAGE = "[/s.chat_begin_typing]";
    private const string SYS_MSG_NOT_IN_CHAT_CHANNEL = "[/s.chat_sys_msg_not_in_chat]";
    private const string SYS_MSG_HELP = "[/s.chat_sys_msg_help]";
    /// <summary>
    /// Two resolved keys joined by a newline. ProcessSlashCommand picks this variant when the
    /// active tab is the Group channel and ignore commands are allowed.
    /// </summary>
    private const string SYS_MSG_HELP_GROUP = "[/s.chat_sys_msg_help]\n[/s.chat_sys_msg_help_group]";
    private const string SYS_MSG_HELP_NO_IGNORE = "[/s.chat_sys_msg_help_no_ignore]";
    private const string SYS_MSG_HELP_GROUP_NO_IGNORE = "[/s.chat_sys_msg_help_no_ignore]\n[/s.chat_sys_msg_help_group]";
    private const string SYS_MSG_UNKNOWN_COMMAND = "[/s.chat_sys_msg_unknown_cmd]";
    private const string SYS_MSG_MUTED = "[/s.chat_sys_msg_muted]";
    private const string SYS_MSG_GROUP_INFO = "[/s.chat_sys_msg_grp_info]";
    private const string SYS_MSG_ALREADY_IN_GROUP = "[/s.chat_sys_msg_already_in_group]";
    private const string SYS_MSG_NO_SPACE_ALLOWED = "[/s.chat_sys_msg_grp_no_spaces]";
    private const string SYS_MSG_ALPHA_CHAR_ONLY = "[/s.chat_sys_msg_grp_alphanumeric]";
    private const string SYS_MSG_CHAR_LIMIT = "[/s.chat_sys_msg_grp_character_limit]";
    private const string SYS_MSG_JOIN_HELP = "[/s.chat_sys_msg_grp_join_help]";
    private const string SYS_MSG_NOT_IN_GROUP = "[/s.chat_sys_msg_grp_not_in_grp]";
    private const string SYS_MSG_CHN_DISCONNECTED = "[/s.chat_sys_msg_chn_disconnected]";
    private const string SYS_MSG_JOIN_SECTOR = "[/s.chat_sys_msg_chn_join_sector]";
    private const string SYS_MSG_JOIN_PLANET = "[/s.chat_sys_msg_chn_join_planet]";
    private const string SYS_MSG_JOIN_GROUP = "[/s.chat_sys_msg_chn_join_group]";
    private const string SYS_MSG_JOIN_ALLIANCE = "[/s.chat_sys_msg_chn_join_alliance]";
    private const string SYS_MSG_PLAYER_WELCOME = "[/s.chat_sys_msg_player_welcome]";
    private const string SYS_MSG_PLAYER_JOINED = "[/s.chat_sys_msg_player_joined]";
    private const string SYS_MSG_PLAYER_LEFT = "[/s.chat_sys_msg_player_left]";
    private const string SYS_MSG_UNKNOWN_USER_ID = "[/s.chat_sys_msg_unknown_user_id]";
    private const string SYS_MSG_PLAYER_IGNORED = "[/s.chat_sys_msg_ignored_user]";
    private const string SYS_MSG_PLAYER_UNIGNORED = "[/s.chat_sys_msg_unignored_user]";
    private const string SYS_MSG_MAX_IGNORED = "[/s.chat_sys_msg_full_ignore_list]";
    private const string SYS_MSG_PLAYER_LIST_TITLE = "[/s.chat_sys_msg_player_list_title]";
    private const string SYS_MSG_TYPE_NEXT_FOR_MORE = "[/s.chat_sys_msg_type_next_for_more]";
    private const string SYS_MSG_END_OF_LIST = "[/s.chat_sys_msg_end_of_list]";
    private const string SYS_MSG_NO_MORE_IGNORED = "[/s.chat_sys_msg_no_ignored_users]";
    private const string SYS_MSG_LIST_HELP = "[/s.chat_sys_msg_list_help]";

    /// <summary>
    /// Sizes the row pool built in InitRowPool and is passed to every ChatTab as its message cap.
    /// With all 100 rows in use, AddRow recycles the oldest visible row instead of growing the
    /// pool.
    /// </summary>
    public const int MAX_MESSAGES = 100;
    /// <summary>
    /// Applied as the input box limit, as the truncation length in OnTextSubmit, and as the body
    /// limit passed to every ChatMessageInfo constructed here.
    /// </summary>
    public const int MAX_CHARACTERS = 255;
    /// <summary>
    /// Ceiling on the sum of displayed characters across all visible rows.
    /// CheckMaxVertsAndUpdateRowPosition drops the oldest rows until the total is at or below this.
    /// </summary>
    public const int MAX_TOTAL_CHARACTERS = 16000;

    #endregion

    #region Settings

    /// <summary>
    /// Page size for /list and /next. For example, 23 entries with the default of 10 are shown as
    /// 10, then 10, then the final 3 with the end-of-list notice.
    /// </summary>
    [SerializeField]    private int NumUsersToDisplayPerPage = 10;        // Number of players to display on each /list page
    [SerializeField]    private float FadeAlertTime = 0.5f;               // Time taken to fade message alert sprite (from 0 to 1)
    /// <summary>
    /// Also the size of the floating pool created in InitFloatingRowPool. A value of zero or less
    /// makes AddFloatingMessage return before touching the pool.
    /// </summary>
    [SerializeField]    private int FloatingRowMax = 3;                   // Number of message floats allowed at one time. Should match the floating row prefab setup as these are pre-instantiated.
    [SerializeField]    private float FloatingRowFadeTime = 5.0f;         // Speed at which floating messages fade.
    /// <summary>
    /// When true, ContainerHeight places list index 0 at the top and resets the scroll view to its
    /// top edge, and IsScrollbarAtExtremes treats a scrollbar value of 0.99 or more as the end.
    /// When false, the layout is reversed and a value at zero counts as the end.
    /// </summary>
    [SerializeField]    private bool WebStyle = true;                     // Should widgets stick to top of view or bottom
    [SerializeField]    private bool AllowIgnoreCommand = true;           // Should users be able to ignore other users
    [SerializeField]    private bool ShowIgnoreIcon = true;               // Should ignore icon be displayed
    [SerializeField]    private Color SysMsgColorInfo = Color.white;      // Color used to display system info messages
    [SerializeField]    private Color SysMsgColorError = Color.red;       // Color used to display system error messages
    [SerializeField]    private Color WhisperColour = Color.white;
    [SerializeField]    private Color NormalColour = Color.white;
    [SerializeField]    private Color AnnouncementColour = Color.white;
    [SerializeField]    private Color PlayerNameColour = Color.black;
    [SerializeField]    private Color ReplayTextColour = Color.red;
    /// <summary>
    /// WrapHyperlink places these two strings around hyperlink text. Both are empty by default,
    /// which leaves the link text unmarked.
    /// </summary>
    [SerializeField]    private string HyperlinkBegin = string.Empty;
    [SerializeField]    private string HyperlinkEnd = string.Empty;

    /// <summary>
    /// Starts true so that the first EnableScrollView(false) call gets past its early return and
    /// actually disables the collider and rows.
    /// </summary>
    private bool mScrollViewEnabled = true;
    /// <summary>
    /// Mirrors the floating-chat client setting. Init and UpdateChatMessagesSetting refresh it, and
    /// AddFloatingMessage shows nothing while it is false.
    /// </summary>
    private bool mSettings = true;

    /// <summary>
    /// The ignore icon needs both flags, so turning off AllowIgnoreCommand hides the icon whatever
    /// ShowIgnoreIcon says.
    /// </summary>
    public bool IgnoreIconEnabled
    {
        get { return AllowIgnoreCommand && ShowIgnoreIcon; }
    }

    public Color PrivateMessageColour
    {
        get { return WhisperColour; }
    }

    public Color ChatMessasgeColour
    {
        get { return NormalColour; }
    }

    public Color AnnouncementMessageColour
    {
        get { return AnnouncementColour; }
    }

    public bool ScrollViewEnabled
    {
        get { return mScrollViewEnabled; }
    }

    #endregion

    #region Header Row Components

    [SerializeField]    private ContextPathComponent ContextPath = null;

    #endregion

    #region Tray GameObjects

    [SerializeField]    private Vector3 ButtonOpenPosition = Vector3.zero;  // Relative local position to this object.
    [SerializeField]    private BoneAnchorComponent ButtonAnchor = null;    // Anchor component on the expand/collapse button. From this we can determine the transition's final position
    [SerializeField]    private Transform HudOffsetPoint = null;
    [SerializeField]    private UIScrollView ScrollView = null;
    [SerializeField]    private TabControllerComponent TabController = null;
    [SerializeField]    private TweenPosition ContainerAnimation = null;
    [SerializeField]    private UIInput InputLabel = null;

    #endregion

    #region Prefabs & Rows

    [SerializeField]    private UIPanel RowPanel = null;                // Panel containing the rows. Used for clipping.
    [SerializeField]    private GameObject RowPrefab = null;            // Row prefab
    [SerializeField]    private GameObject RowPoolRoot = null;          // Used to store inactive rows.
    [SerializeField]    private Transform RowParent = null;             // Parent transform for displaying rows
    [SerializeField]    private UIWidget RowWidgit = null;              // Used to stretch scroll view to match the size of its contents
    [SerializeField]    private Collider RowCollider = null;            // Used to disable row interactions when scroll view is disabled.
    [SerializeField]    private float RowSeparation = 0.0f;

    #endregion

    #region Alert Sprites

    [SerializeField]    private UISprite MainAlertSprite = null;        // Animate sprite to show that new MainRow is available
    [SerializeField]    private UISprite SectorAlertSprite = null;      // Animate sprite to show that new SectorRow is available
    [SerializeField]    private UISprite PlanetAlertSprite = null;      // Animate sprite to show that new PlanetRow is available
    [SerializeField]    private UISprite GroupAlertSprite = null;       // Animate sprite to show that new GroupRow is available
    [SerializeField]    private UISprite AllianceAlertSprite = null;    // Animate sprite to show that new AllianceRow is available

    /// <summary>
    /// Stops every new message from restarting the alert fade-in. It is set when the fade-in starts
    /// and cleared when the tray opens and fades the sprite back out.
    /// </summary>
    private bool mShowingAlertSprite = false;

    #endregion

    //---------------------------------------

    #region Floating Text 

    [SerializeField]    private TweenAlpha FloatingRowsHideAnimator = null;     // Animates floating chat rows fading in/out as we expand/collapse tray
    [SerializeField]    private GameObject FloatingRowPrefab = null;            // Floating message prefab
    [SerializeField]    private GameObject FloatingRowRoot = null;              // Floating message root object. Stretched according to number of messages.
    [SerializeField]    private float FloatingRowSeparation = 0.0f;

    #endregion

    #region Main Body

    [SerializeField]    private ChatHyperlinkContextMenuController HyperlinkMenuController = null;

    #endregion

    #region Drag & Drop

    [SerializeField]    private Transform DragIcon = null;
    [SerializeField]    private UnityEventCallbackComponent DragUpdateComponent = null;

    #endregion

    //---------------------------------------

    private Game.Comms.Base.BaseGatewayConnection mComms = null;

    /// <summary>
    /// Logical open state of the tray. It is changed by OpenCloseChatTray, by the flick and snap
    /// logic in OnTrayButtonUp, and by ForceSlidingTrayHome.
    /// </summary>
    private bool mExpanded = false;

    /// <summary>
    /// Indexed by the integer value of ChatChannelType. mActiveTab stays null until the tab
    /// controller first fires SetTab, and AddRow, SystemMessageCurrentTab and the send paths read
    /// it without a null check.
    /// </summary>
    private ChatTab[] mTabs = null;
    private ChatTab mActiveTab = null;

    /// <summary>
    /// Rows move between the pending stack and the visible list but are never created or destroyed
    /// after Init. The two collections together always hold the MAX_MESSAGES pooled rows, and
    /// mVisibleRows is kept in display order with index 0 oldest.
    /// </summary>
    private Stack<ChatRowData> mPendingRows = null;
    private List<ChatRowData> mVisibleRows = null;
    /// <summary>
    /// Fixed-size ring of floating rows. Index 0 is the one recycled next, and AddFloatingMessage
    /// moves it to the end after reuse.
    /// </summary>
    private List<ChatRowData> mVisibleFloatingRows = null;

    /// <summary>
    /// Created lazily by AddChatMessageToPending and set back to null once replayed, so null means
    /// nothing is queued.
    /// </summary>
    private List<string> mPendingChatMessages = null;

    /// <summary>
    /// Replaced wholesale whenever the server sends a list, and edited locally by the ignore
    /// methods. IsPlayerIgnored compares entries by Id only.
    /// </summary>
    private List<ChatPlayerInfo> mIgnoredPlayers = new List<ChatPlayerInfo>();
    /// <summary>
    /// Remaining entries of the player list being paged by NextPlayerPageList. Null means no
    /// listing is in progress.
    /// </summary>
    private List<ChatPlayerInfo> mPlayerDisplayList = null;

    /// <summary>
    /// Invoked with the player id after the local ignore list gains or loses that player, or after
    /// ForceIgnoreUserById sends a request for a player not found locally.
    /// </summary>
    public Action<string> OnAddedToIgnorelist;
    public Action<string> OnRemovedFromIgnorelist;

    /// <summary>
    /// Screen-space point the expand button moves toward while the container tweens. It is
    /// recomputed on each open and close.
    /// </summary>
    private Vector3 mTransformedButtonPosition = Vector3.zero;

    /// <summary>
    /// Tray-drag state: mStartPoint is the last accepted x sample in UI units, and the flag gates
    /// ProcessContainerDrag and floating messages.
    /// </summary>
    private bool mContainerIsDragging = false;
    private float mStartPoint = 0.0f;
    private bool mRegistredForPositionTweenUpdate = false;

    /// <summary>
    /// Separate from mContainerIsDragging; this tracks the drag-and-drop icon, whose last dropped
    /// local position is remembered in mDragOriginalLocalPos.
    /// </summary>
    private bool mIsDragging = false;
    private Vector3 mDragOriginalLocalPos = Vector3.zero;

    /// <summary>
    /// Hex colour strings built lazily by the properties below and kept once built.
    /// </summary>
    private string mPlayerNameColourStr = null;
    private string mReplayTextColourStr = null;

    /// <summary>
    /// Matches any character outside A-Z, a-z and 0-9, so IsMatch returning true means the group
    /// name is rejected. For example, "abc_1" matches on "_".
    /// </summary>
    private readonly Regex mAlphaNumericTest = new Regex("[^A-Za-z0-9]");

    private Context mContext = null;
    /// <summary>
    /// Resolved lazily on first use. ContextPath must be assigned before Init reads it, and later
    /// changes to the path are not picked up.
    /// </summary>
    private Context CurrentContext
    {
        get
        {
            if (mContext == null)
            {
                mContext = Context.Root.Get(ContextPath.FullContextPath);
            }
            return mContext;
        }
    }

    public void Init(BaseGatewayConnection comms)
    {
        // The handler is removed before being added, so calling Init more than once leaves a
        // single subscription on the update callback.
        if (DragUpdateComponent == null)
        {
            DragUpdateComponent = gameObject.GetOrCreateComponent<UnityEventCallbackComponent>();
        }
        if (DragUpdateComponent != null)
        {
            DragUpdateComponent.OnUpdate -= DragUpdateComponent_OnUpdate;
            DragUpdateComponent.OnUpdate += DragUpdateComponent_OnUpdate;
        }

        mComms = comms;
        InputLabel.characterLimit = MAX_CHARACTERS;

        InitChatCommands();

        if (Singleton<Gfx>.Inst.QualitySettings.IsAnyTabletPlatform())
        {
            InputLabel.defaultText = Context.Root.Process(CHAT_DEFAULT_MESSAGE);
        }

        // Each row controller gets a back-reference to this dialog before the pools call SetupRow
        // on it.
        mChatRowGenericController.Init(this);
        mChatRowChatController.Init(this);
        mChatRowSystemMessageController.Init(this);
        mChatRowBattleReplayController.Init(this);

        //Create pools and move new rows to the back of the queue
        InitRowPool();
        InitFloatingRowPool();

        //Make sure we are not pinned to top of a scroll view if we use center anchor
        if (ScrollView != null)
        {
            // The reset anchor follows the stacking direction: (0,1) pins to the top for WebStyle
            // and (0,0) pins to the bottom otherwise.
            if (WebStyle)
            {
                ScrollView.relativePositionOnReset = new Vector2(0.0f, 1.0f);
            }
            else
            {
                ScrollView.relativePositionOnReset = new Vector2(0.0f, 0.0f);
            }
            ScrollView.ResetPosition();
        }

        // Creates tabs and names them based on their index
        mTabs = new ChatTab[4];
        // Each tab is created for the channel whose enum value equals its index. Channel values
        // not listed in the switch get a null alert sprite.
        for (int i = 0; i < 4; ++i)
        {
            UISprite sprite = null;
            switch ((ChatChannelType)i)
            {
                case ChatChannelType.Group:
                    sprite = GroupAlertSprite;
                    break;
                case ChatChannelType.Planet:
                    sprite = PlanetAlertSprite;
                    break;
                case ChatChannelType.Sector:
                    sprite = SectorAlertSprite;
                    break;
                case ChatChannelType.Alliance:
                    sprite = AllianceAlertSprite;
                    break;
            }

            // FadeAlertTime and MAX_MESSAGES are handed to every tab, so each tab's history cap
            // matches the row pool size.
            mTabs[i] = new ChatTab(this, (ChatChannelType)i, sprite, FadeAlertTime, MAX_MESSAGES);
        }

        Context context = CurrentContext;

        //Set members for each public channel
        foreach (string channelType in Enum.GetNames(typeof(ChatChannelType)))
        {
            Context channelContext = context.Get(channelType);
            channelContext["connected"] = 0;
            channelContext["id"] = string.Empty;

            //alliance only members
            if (channelType == ChatChannelType.Alliance.ToString())
            {
                channelContext["tag"] = string.Empty;
            }
        }

        // The tab controller reports tabs by name, and SetTab parses that name back into a
        // ChatChannelType.
        TabController.OnTabEnabled += SetTab;

        // SystemMessage chooses the destination tab from the Channel this ChatChannelInfo parses
        // out of the prefix, and falls back to the active tab when GetChannelTab returns null.
        ChatChannelInfo chInfo = new ChatChannelInfo("grp_ ");

        // The message to send when attempting to connect to a group (eg. /join)
        SystemMessage(chInfo, ChatMessageType.SystemInfo, SYS_MSG_GROUP_INFO, SystemMessageAddFlags.ResolveContextString | SystemMessageAddFlags.AddToTab);

        // Sets the alert sprite
        if (MainAlertSprite != null)
        {
            MainAlertSprite.alpha = 0.0f;
        }

        if (ContainerAnimation != null)
        {
            // The flag makes sure the tween update handler and finish delegate are attached only
            // once, even if Init runs again.
            if (!mRegistredForPositionTweenUpdate)
            {
                mRegistredForPositionTweenUpdate = true;
                ContainerAnimation.OnUpdated += OnPositionTweenUpdated;
                // The finish delegate is bound by method name, so renaming OnTweenFinished would
                // break this binding without a compile error.
                ContainerAnimation.onFinished.Add(new EventDelegate(this, "OnTweenFinished"));
            }
        }

        // Floating chat messages setting
        Singleton<ClientSettingsManager>.Inst.TryGetSetting("interface.floatingchat", out mSettings);
        Context rootContext = Context.Root;
        // Resets the shared unread-messages counter and marks the tray as closed in this dialog's
        // context.
        rootContext["/dialog.messaging.unreadMessages"] = 0;
        CurrentContext["open"] = 0;
    }

    public void OnMessagingPress()
    {
        // The suspension context value defaults to "-1" when absent. Any value other than "-1" or
        // "0" (for example "120") shows the suspended popup instead of opening the messaging
        // dialog.
        string suspensionRemaining = Context.Root.GetValueOrElse(Game.Controllers.Base.PrivateConversationManagerController.CONTEXT_SUSPEND_TIME + ".rem", "-1");
        if (suspensionRemaining != "-1" && suspensionRemaining != "0")
        {
            GenericPopupDialogController.ButtonSetup[] genPopUpButtons = new GenericPopupDialogController.ButtonSetup[1];
            genPopUpButtons[0].buttonType = GenericPopupDialogController.ButtonType.GenBlue;
            genPopUpButtons[0].id = "ok";
            genPopUpButtons[0].label = "[/s.ok:U]";
            Singleton<GameEventManager>.Inst.AddPopupDialog("privatemessagingpopup", "[/s.dialog_nesmiss_title]", "[/s.private_msg_player_suspended]", genPopUpButtons, null, true, false, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
        }
        else
        {
            // Queues the messaging prefab, and the callback initialises its controller with an
            // empty string once the GameObject exists.
            Singleton<UIManager>.Inst.QueueDialog(
                "Messaging",
                "GameAssets/UI/Prefabs/Desktop/Messaging/Messaging.prefab",
                Call<GameObject>.Make(delegate(GameObject g)
                {
                    g.GetComponent<MessagingDialogController>().Init(String.Empty);
                }));
        }
    }

    private void OnDisable()
    {
        // Ends any drag-and-drop in progress so the update callback is switched off and the icon
        // position is saved.
        StopDragging();
    }

    private void OnEnable()
    {
        // OnEnable can fire before Init or after disposal; in both cases there are no rows or
        // connection to act on.
        if (mComms == null || IsDisposed)
        {
            return;
        }

        // The scroll view is reset only when the view already fits or sits at its end, so a user
        // reading older messages is not moved.
        if (ScrollView != null && IsScrollbarAtExtremes())
        {
            ScrollView.ResetPosition();
        }
    }

    private static readonly char[] SPLIT_CHARACTER_SPACE = new char[] { ' ' };
    private static readonly char[] SPLIT_CHARACTER_COMMA = new char[] { ',' };

    /// <summary>
    /// Builds MAX_MESSAGES inactive rows under RowPoolRoot and pushes them onto the pending stack.
    /// The assert guards against building the pool twice, and RowPrefab is cleared afterwards.
    /// </summary>
    private void InitRowPool()
    {
        DebugUtils.Assert(mPendingRows == null && mVisibleRows == null, "ChatUIController: Row pool is already initialised");

        mPendingRows = new Stack<ChatRowData>(MAX_MESSAGES);
        mVisibleRows = new List<ChatRowData>(MAX_MESSAGES);
        for (int i = 0; i < MAX_MESSAGES; ++i)
        {
            GameObject rowObject = NGUITools.AddChild(RowPoolRoot, RowPrefab);
            rowObject.SetActive(false);

            ChatRowData row = rowObject.GetComponent<ChatRowData>();
            mChatRowGenericController.SetupRow(row, ScrollView);

            mPendingRows.Push(row);
        }

        RowPrefab = null;
    }

    /// <summary>
    /// Floating rows stay active but start fully transparent. AddFloatingMessage makes one visible
    /// by setting its alpha and starting its fade.
    /// </summary>
    private void InitFloatingRowPool()
    {
        DebugUtils.Assert(mVisibleFloatingRows == null && FloatingRowPrefab != null, "ChatUIController: Floating row pool is already initialised");

        mVisibleFloatingRows = new List<ChatRowData>();
        for (int i = 0; i < FloatingRowMax; ++i)
        {
            GameObject rowObject = NGUITools.AddChild(FloatingRowRoot, FloatingRowPrefab);

            ChatRowData row = rowObject.GetComponent<ChatRowData>();
            mChatRowGenericController.SetupRow(row, ScrollView);
            mChatRowGenericController.Widget(row).alpha = 0.0f;

            mVisibleFloatingRows.Add(row);
        }

        FloatingRowPrefab = null;
    }

    public StringBuilder WrapHyperlink(string hyperlink, StringBuilder builder)
    {
        // Returns the same builder, so callers can keep appending to it.
        return builder.Append(HyperlinkBegin).Append(hyperlink).Append(HyperlinkEnd);
    }

    

    public void UpdateChatMessagesSetting()
    {
        Singleton<ClientSettingsManager>.Inst.TryGetSetting("interface.floatingchat", out mSettings);
    }

    public float HudOffset
    {
        get
        {
            // Only the x component of the offset point's local position is used; with no offset
            // point the offset is zero.
            return HudOffsetPoint == null ? 0.0f : HudOffsetPoint.localPosition.x;
        }
    }

    public bool IsExpanded
    {
        get { return mExpanded; }
    }

    public string PlayerNameColourStr
    {
        get
        {
            if (mPlayerNameColourStr == null)
            {
                // Channels are scaled from 0–1 to 0–255 and truncated. For example, (1, 0.5, 0)
                // gives 255, 127, 0 and the string "FF7F00". The result is cached, so later colour
                // changes are not reflected.
                int redValue = (int)(PlayerNameColour.r * 255.0f);
                int greenValue = (int)(PlayerNameColour.g * 255.0f);
                int blueValue = (int)(PlayerNameColour.b * 255.0f);
                mPlayerNameColourStr = redValue.ToString("X2") + greenValue.ToString("X2") + blueValue.ToString("X2");
            }

            return mPlayerNameColourStr;
        }
    }

    public string ReplayColourStr
    {
        get
        {
            if (mReplayTextColourStr == null)
            {
                // Built the same way as PlayerNameColourStr and likewise cached after the first
                // read.
                int redValue = (int)(ReplayTextColour.r * 255.0f);
                int greenValue = (int)(ReplayTextColour.g * 255.0f);
                int blueValue = (int)(ReplayTextColour.b * 255.0f);
                mReplayTextColourStr = redValue.ToString("X2") + greenValue.ToString("X2") + blueValue.ToString("X2");
            }

            return mReplayTextColourStr;
        }
    }

    // Lays out the visible rows and returns their total height
    private int ContainerHeight
    {
        get
        {
            // Reading this repositions every visible row. For example, three rows 20 high with a
            // separation of 2 are placed at y = 0, -22 and -44, and the property returns 66.
            Vector3 position = Vector3.zero;
            int numRows = mVisibleRows.Count;
            if (WebStyle)
            {
                for (int i = 0; i < numRows; ++i)
                {
                    ChatRowData row = mVisibleRows[i];
                    row.Controller.CachedTransform(row).localPosition = position;
                    position.y -= row.Controller.Height(row) + RowSeparation;
                }
            }
            else
            {
                // The non-web layout walks the list backwards, so the last entry sits at y = 0 and
                // index 0 ends up lowest.
                for (int i = numRows - 1; i >= 0; --i)
                {
                    ChatRowData row = mVisibleRows[i];
                    row.Controller.CachedTransform(row).localPosition = position;
                    position.y -= row.Controller.Height(row) + RowSeparation;
                }
            }
            return (int)(-position.y);
        }
    }

    public Color GetColorForSystemMessage(ChatMessageType msgType)
    {
        switch (msgType)
        {
            case ChatMessageType.SystemPlayerLine:
                return SysMsgColorInfo;
            case ChatMessageType.SystemInfo:
                return SysMsgColorInfo;
            case ChatMessageType.SystemError:
                return SysMsgColorError;
        }

        // Only the three system types have colours; any other type logs at fatal level and falls
        // back to white.
        log.Fatal("Unable to find colour for system message type: ", msgType);
        return Color.white;
    }

    public bool IsPlayerIgnored(ChatPlayerInfo info)
    {
        return IsPlayerIgnored(info.Id);
    }

    public bool IsPlayerIgnored(string id)
    {
        // Linear scan by Id; other fields of ChatPlayerInfo are not compared.
        for (int i = 0; i < mIgnoredPlayers.Count; ++i)
        {
            if (mIgnoredPlayers[i].Id == id)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// We so often need player info for non-local players (to ignore them, 
    /// add them to messaging, debug) that it is useful to have this. It
    /// matches the APM logic for non-local player data.
    /// </summary>
    /// <param name="id"></param>
    /// <param name="info"></param>
    /// <returns></returns>
    private bool TryGetPlayerInfoById(string id, out ChatPlayerInfo info)
    {
        // check ignore list first
        int count = mIgnoredPlayers.Count;
        // An ignore-list entry counts only if it is also valid, and the first match is returned
        // before any tab is searched.
        for (int i = 0; i < count; ++i)
        {
            ChatPlayerInfo data = mIgnoredPlayers[i];
            if (data.Id == id && mIgnoredPlayers[i].IsValid)
            {
                info = mIgnoredPlayers[i];
                return true;
            }
        }

        //check each tab and each message
        foreach (ChatTab tab in mTabs)
        {
            // Only tabs whose channel info is valid are searched, so players seen only in a
            // channel that has since been left are not found.
            if (tab.ChannelInfo.IsValid)
            {
                foreach (ChatMessageInfo msg in tab.Messages)
                {
                    if (msg.Player.Id == id)
                    {
                        info = msg.Player;
                        return true;
                    }
                }
            }
        }

        // On a miss the out value is a default ChatPlayerInfo, and the callers rely on the false
        // return rather than on this value.
        info = new ChatPlayerInfo();
        return false;
    }

    public void RefreshCurrentTab()
    {
        if (mActiveTab == null)
        {
            return;
        }
        if (ScrollView != null)
        {
            // Spring and momentum are cleared before the rows change so leftover motion from the
            // old content does not scroll the rebuilt list.
            ScrollView.DisableSpring();
            ScrollView.currentMomentum = Vector3.zero;
        }
        ClearRows();

        // The tab's messages are copied before Reverse so the tab's own list is not reordered.
        // Rows are then added without layout, and one UpdateRowPositions pass follows.
        List<ChatMessageInfo> messages = new List<ChatMessageInfo>(mActiveTab.Messages);
        messages.Reverse();
        foreach (ChatMessageInfo msg in messages)
        {
            AddRow(msg, false);
        }
        UpdateRowPositions(true);
        ScrollView.ResetPosition();
    }

    private void SetTab(string tabName)
    {
        // Enum.Parse throws on a name that is not a ChatChannelType member, so tab names must
        // match the enum exactly.
        ChatChannelType chType = (ChatChannelType)Enum.Parse(typeof(ChatChannelType), tabName);
        //cant set it to the same channel.
        if (mActiveTab != null)
        {
            // Reselecting the current channel returns before any deactivate or rebuild.
            if (mActiveTab.Channel == chType)
            {
                return;
            }
            mActiveTab.OnDeactivate();
            mActiveTab = null;
        }
        if (ScrollView != null)
        {
            ScrollView.DisableSpring();
            ScrollView.currentMomentum = Vector3.zero;
        }
        ClearRows();

        // Same rebuild as RefreshCurrentTab, after activating the new tab; an out-of-range channel
        // value leaves no active tab and only logs.
        if (chType >= 0 && (int)chType < mTabs.Length)
        {
            mActiveTab = mTabs[(int)chType];
            mActiveTab.OnActivate();

            List<ChatMessageInfo> messages = new List<ChatMessageInfo>(mActiveTab.Messages);
            messages.Reverse();
            foreach (ChatMessageInfo msg in messages)
            {
                AddRow(msg, false);
            }
            UpdateRowPositions(true);
            ScrollView.ResetPosition();
        }
        else
        {
            log.Error("Unable to set tab: ", chType);
        }
    }

    public void SetHyperlink(string location, ObjectController controller, bool appendHyperlinkToInputBox = true)
    {
        // The context menu is shown in every case; the flag only controls whether the location
        // text is also appended to the input.
        HyperlinkMenuController.ShowContext(location, controller);
        if( appendHyperlinkToInputBox )
        {
            AppendToInputBox(location);
        }            
    }

    public void SetInputBox(string msg, bool andSend = false)
    {
        // Sending reuses the normal submit path, so the value is trimmed, sanitised, truncated and
        // routed exactly like typed text.
        InputLabel.value = msg;
        if (andSend)
        {
            OnTextSubmit();
        }
    }

    /// <summary>
    /// These two fields remember the text before the last append and the text just after it. If the
    /// input still equals the post-append text, the next append replaces the earlier one instead of
    /// stacking. For example, "hi " plus "A" gives "hi A", and then appending "B" gives "hi B".
    /// </summary>
    string mMessageBeforeEdit = string.Empty;
    string mMessageWithEdit = string.Empty;
    public void AppendToInputBox(string msg)
    {

        if (InputLabel.value == mMessageWithEdit)
        {
            InputLabel.value = mMessageBeforeEdit + msg;
        }
        else
        {
            // The user changed the input since the last append (or never appended), so the current
            // text becomes the new base.
            mMessageBeforeEdit = InputLabel.value;
            InputLabel.value += msg;
        }

        mMessageWithEdit = InputLabel.value;
    }

    private string GetAfterSplit(string source, string[] array, int index)
    {
        // The assert requires at least index + 2 tokens.
        DebugUtils.Assert(array.Length > index + 1, "ChatUIController: Index is beyond the end of the array");
        int totalLength = 0;
        // Skips the first index + 1 tokens by summing their lengths plus one separator each, which
        // assumes single spaces between them. For example, "grp_x say hello world" with index 1
        // skips 6 + 4 characters and returns "hello world".
        for (int i = 0; i <= index; ++i)
        {
            totalLength += array[i].Length + 1;
        }
        return source.Substring(totalLength);
    }

    #region Dispatch Chat from Server
    private bool IsChatSystemReadyForMessages
    {
        get
        {
            // Messages are shown only once the hyperlink descriptor is loaded and the base view's
            // VIP data reports ready; until then DispatchChat queues them.
            return HyperlinkMenuController.DescriptorLoaded && 
            //dont display messages until player is out of protection....
            Singleton<RootView>.Inst.BaseControl != null && Singleton<RootView>.Inst.BaseControl.VIPIncentives != null && Singleton<RootView>.Inst.BaseControl.VIPIncentives.VIPDataForChatSystemReady;
        }
    }

    private void AddChatMessageToPending(string message)
    {
        if (mPendingChatMessages == null)
        {
            // Created on first use because the field is reset to null after each replay.
            mPendingChatMessages = new List<string>();
        }

        mPendingChatMessages.Add(message);
    }

    // temporary (hopefully) hack to deal with VIP effects rolling the message off the view as we are inducting the chat window.
    // we'll need to find a more generic solution at some stage which shoves things into a pending messages stack while the chat
    // view is online but not available to deal with the chat messages. Ugh.
    public void LoadPendingChatMessages()
    {
        // While not ready, the queue is kept untouched. Once ready, entries are replayed in
        // arrival order and the queue is dropped; each replay passes the readiness check, so
        // nothing is queued again.
        if (IsChatSystemReadyForMessages)
        {
            if (mPendingChatMessages != null)
            {
                for (int i = 0; i < mPendingChatMessages.Count; i++)
                {
                    DispatchChat(mPendingChatMessages[i]);
                }
            }

            mPendingChatMessages = null;
        }
    }

    public void DispatchChat(string command)
    {
        // Incoming lines are held in arrival order until the chat system is ready.
        if (!IsChatSystemReadyForMessages)
        {
            AddChatMessageToPending(command);
            return;
        }

        // Lines have the form "<channel> <verb> <args>", split into at most four tokens so the
        // last token keeps any spaces in the remaining text.
        string[] split = command.Split(SPLIT_CHARACTER_SPACE, 4);

        // Fewer than three tokens means there is no payload, and the line is only logged.
        if (split.Length >= 3)
        {
            ChatChannelInfo chInfo = new ChatChannelInfo(split[0]);

            if (chInfo.IsValid)
            {
                // Channel specific messages
                switch (split[1])
                {
                    case "join":
                        // GetAfterSplit(command, split, 1) hands each handler everything after the
                        // channel and verb tokens.
                        OnJoinChannel(chInfo, GetAfterSplit(command, split, 1));
                        break;
                    case "leave":
                        OnLeaveChannel(chInfo, GetAfterSplit(command, split, 1));
                        break;
                    case "say":
                        OnChatMessage(chInfo, GetAfterSplit(command, split, 1));
                        break;
                    case "list":
                        OnIgnoredList(chInfo, GetAfterSplit(command, split, 1));
                        break;
                    case "group":
                        OnMembersList(chInfo, GetAfterSplit(command, split, 1));
                        break;
                    case "mjoin":
                        OnMemberJoin(chInfo, GetAfterSplit(command, split, 1));
                        break;
                    case "mleave":
                        // "mleave" needs both a player token and a reason. Because of the
                        // four-token limit, any spaces in the reason stay inside split[3].
                        if (split.Length == 4)
                        {
                            OnMemberLeave(chInfo, split[2], split[3]);
                        }
                        else
                        {
                            log.Error("Invalid message format: ", command);
                        }
                        break;
                    case "muted":
                        // Only the third token is passed here, so any further text in split[3] is
                        // not seen by OnMuted.
                        OnMuted(chInfo, split[2]);
                        break;
                    case "welcome":
                        //ignored
                        break;
                    default:
                        log.Error("Unkown message type: ", split[1]);
                        break;
                }
            }
            else
            {
                // Non-Channel specific messages
                if (split[1] == "list")
                {
                    // When the first token is not a channel, a "list" verb still refreshes the
                    // ignore list. A first token of "full" also posts the full-list notice to the
                    // active tab.
                    mIgnoredPlayers = ParsePlayersList(GetAfterSplit(command, split, 1));
                    if (split[0] == "full")
                    {
                        SystemMessageCurrentTab(ChatMessageType.SystemInfo, SYS_MSG_MAX_IGNORED, SystemMessageAddFlags.ResolveContextString | SystemMessageAddFlags.AddToTab);
                    }
                }
                else
                {
                    log.Error("Invalid channel Id: ", split[0]);
                }
            }
        }
        else
        {
            log.Error("Invalid Message Format: ", command);
        }
    }

    private void UpdateIgnoredUI()
    {
        foreach (ChatRowData row in mVisibleRows)
        {
            // Each visible row redraws its ignore button from the updated ignore list.
            row.Controller.UpdateIgnoreButtonState(row);
        }
    }

    private List<ChatPlayerInfo> ParsePlayersList(string str)
    {
        // Comma-separated entries; those that ChatPlayerInfo rejects as invalid are dropped
        // silently.
        string[] userStr = str.Split(SPLIT_CHARACTER_COMMA);
        List<ChatPlayerInfo> players = new List<ChatPlayerInfo>(userStr.Length);

        for (int i = 0; i < userStr.Length; ++i)
        {
            ChatPlayerInfo player = new ChatPlayerInfo(userStr[i]);
            if (player.IsValid)
            {
                players.Add(player);
            }
        }

        return players;
    }

    private ChatTab GetChannelTab(ChatChannelType channelType)
    {
        // Range-checks the enum value against the tab array and returns null with an error log
        // instead of throwing.
        if (channelType >= 0 && (int)channelType < mTabs.Length)
        {
            return mTabs[(int)channelType];
        }
        else
        {
            log.Error("Invalid channel: ", channelType);
            return null;
        }
    }

    private ChatTab GetChannelTab(ChatChannelInfo chInfo)
    {
        if (!chInfo.IsValid)
        {
            log.Error("Invalid channel info");
            return null;
        }
        return GetChannelTab(chInfo.Channel);
    }

    private void OnJoinChannel(ChatChannelInfo chInfo, string result)
    {
        ChatTab tab = GetChannelTab(chInfo);
        if (tab != null)
        {
            // Marks the channel connected in context and stores its id, which UI bound to these
            // paths reads.
            Context channelContext = CurrentContext.Get(chInfo.Channel.ToString());
            channelContext["connected"] = 1;
            channelContext["id"] = chInfo.Id;

            tab.OnJoinChannel(chInfo);
            // The active tab's rows are cleared because the tab has just switched to a new
            // channel; messages added afterwards repopulate them.
            if (tab == mActiveTab)
            {
                ClearRows();
            }

            string sysMsg;
            // Planet, sector and group notices append the channel id after the resolved text,
            // while the alliance notice is the resolved text alone.
            switch (tab.Channel)
            {
                case ChatChannelType.Planet:
                    sysMsg = Context.Root.Process(SYS_MSG_JOIN_PLANET) + chInfo.Id;
                    break;
                case ChatChannelType.Sector:
                    sysMsg = Context.Root.Process(SYS_MSG_JOIN_SECTOR) + chInfo.Id;
                    break;
                case ChatChannelType.Alliance:
                    sysMsg = Context.Root.Process(SYS_MSG_JOIN_ALLIANCE);
                    break;
                default:
                    sysMsg = Context.Root.Process(SYS_MSG_JOIN_GROUP) + chInfo.Id;
                    break;

            }


            SystemMessage(tab.ChannelInfo, ChatMessageType.SystemInfo, sysMsg, SystemMessageAddFlags.AddToTab);
        }
    }

    private void OnLeaveChannel(ChatChannelInfo chInfo, string reason)
    {
        ChatTab tab = GetChannelTab(chInfo);
        if (tab != null)
        {
            // The tab updates first; the context is then marked disconnected under the tab's
            // channel name.
            tab.OnLeaveChannel(chInfo);
            
            Context channelContext = CurrentContext.Get(tab.Channel.ToString());
            channelContext["connected"] = 0;

            // Leaving a group clears the visible rows and shows the group join help again; other
            // channels get a disconnected notice in their tab.
            if (tab.Channel == ChatChannelType.Group)
            {
                if (tab == mActiveTab)
                {
                    ClearRows();
                }
                SystemMessage(chInfo, ChatMessageType.SystemInfo, SYS_MSG_GROUP_INFO, SystemMessageAddFlags.ResolveContextString | SystemMessageAddFlags.AddToTab);
            }
            else
            {
                SystemMessage(tab.ChannelInfo, ChatMessageType.SystemInfo, SYS_MSG_CHN_DISCONNECTED, SystemMessageAddFlags.ResolveContextString | SystemMessageAddFlags.AddToTab);
            }
        }
    }

    private void OnChatMessage(ChatChannelInfo chInfo, string str)
    {
        ChatTab tab = GetChannelTab(chInfo);
        if (tab != null)
        {
            // Bodies longer than MAX_CHARACTERS are limited by ChatMessageInfo. Malformed lines
            // are logged and dropped before any display.
            ChatMessageInfo msg = new ChatMessageInfo(chInfo.ChId, ChatMessageType.Chat, str, MAX_CHARACTERS);
            if (!msg.IsValid)
            {
                log.Error("Channel[", chInfo.ChId, "] invalid message format: ", str);
                return;
            }
            // Messages from ignored players are dropped without any notice.
            if (IsPlayerIgnored(msg.Player))
            {
                return;
            }

            // A non-announcement, non-translation body that starts with '{' is treated as a JSON
            // chat macro. It is processed only if it also ends with '}'; otherwise it is logged
            // locally and remotely and not shown.
            if (!msg.Announcement && !msg.IsTranslation && !string.IsNullOrEmpty(msg.UnsanitaryBody) && msg.UnsanitaryBody[0] == '{')
            {
                // first character of a json chat macro
                if (msg.UnsanitaryBody[msg.UnsanitaryBody.Length - 1] == '}')
                {

                    // last character of a json chat macro
                    ProcessChatCommand(tab, msg);
                }
                else
                {
                    // error condition, json string may be too long and the attempt to display an invalid json string
                    log.Error("Trying to display chat command that is invalid: ", msg.UnsanitaryBody);
                    log.Remote("ERROR.ChatUIController.GenerateChatMessage", "Trying to display chat command that is invalid");
                }
            }
            else
            {

                DisplayMessage(tab, msg);
            }
        }
    }

    private void DisplayMessage(ChatTab tab, ChatMessageInfo msg)
    {
        // The tab always keeps the message. A row is built only when the tab is on screen, and
        // translations never float, so a translated copy does not pop up twice.
        tab.AddMessage(msg);
        if (tab == mActiveTab)
        {
            AddRow(msg);
        }
        if (!msg.IsTranslation)
        {
            AddFloatingMessage(msg, tab.Channel);
        }

        // The alert fade-in runs once while the tray is closed, and mShowingAlertSprite blocks
        // restarts until the tray is opened.
        if (!mExpanded && MainAlertSprite != null && !mShowingAlertSprite)
        {
            mShowingAlertSprite = true;
            TweenAlpha.Begin(MainAlertSprite.gameObject, FadeAlertTime, 1.0f);
        }
    }

    private void OnIgnoredList(ChatChannelInfo chInfo, string str)
    {
        // The server's list replaces the local ignore list outright, the ignore buttons are
        // redrawn, and paging starts from the first page.
        mIgnoredPlayers = ParsePlayersList(str);

        // Update ignore buttons
        UpdateIgnoredUI();

        StartPlayerListPage(mIgnoredPlayers);
    }

    private void OnMembersList(ChatChannelInfo chInfo, string str)
    {
        StartPlayerListPage(ParsePlayersList(str));
    }

    private void OnMemberJoin(ChatChannelInfo chInfo, string str)
    {
        // Join notices are produced only for group and alliance channels; other channels ignore
        // these events.
        if (chInfo.Channel == ChatChannelType.Group || chInfo.Channel == ChatChannelType.Alliance)
        {
            ChatPlayerInfo player = new ChatPlayerInfo(str);
            if (player.IsValid)
            {
                if (!IsPlayerIgnored(player))
                {
                    // Use full name except for alliance
                    string displayname = chInfo.Channel == ChatChannelType.Alliance ? player.TaglessName : player.FullName;
                    // The shared empty builder produces "<name> <resolved joined text>". The
                    // notice is then posted twice: once into the tab with the player attached, and
                    // once as a floating line only.
                    string sysMsg = StringUtil.EmptyStringBuilder.Append(displayname).Append(' ').Append(Context.Root.Process(SYS_MSG_PLAYER_JOINED)).ToString(); // "{0} has joined the group"

                    SystemMessage(chInfo, player, ChatMessageType.SystemInfo, sysMsg, SystemMessageAddFlags.AddToTab);
                    SystemMessage(chInfo, ChatMessageType.SystemInfo, sysMsg, SystemMessageAddFlags.ShowFloatingText);
                }
            }
            else
            {
                log.Error("Channel[", chInfo.ChId, "]: Invalid player info format: ", str);
            }
        }
    }

    private void OnMemberLeave(ChatChannelInfo chInfo, string plInfo, string reason)
    {
        // Mirrors OnMemberJoin with the left-channel text; ignored players produce no notice.
        if (chInfo.Channel == ChatChannelType.Group || chInfo.Channel == ChatChannelType.Alliance)
        {
            ChatPlayerInfo player = new ChatPlayerInfo(plInfo);
            if (player.IsValid)
            {
                if (!IsPlayerIgnored(player))
                {
                    // Use full name except for alliance
                    string displayname = chInfo.Channel == ChatChannelType.Alliance ? player.TaglessName : player.FullName;
                    string sysMessage = StringUtil.EmptyStringBuilder.Append(displayname).Append(' ').Append(Context.Root.Process(SYS_MSG_PLAYER_LEFT)).ToString();  // "{0} has left the group"
                    SystemMessage(chInfo, player, ChatMessageType.SystemInfo, sysMessage, SystemMessageAddFlags.AddToTab);
                    SystemMessage(chInfo, ChatMessageType.SystemInfo, sysMessage, SystemMessageAddFlags.ShowFloatingText);
                }
            }
            else
            {
                log.Error("Channel[", chInfo.ChId, "]: invalid player info format: ", plInfo);
            }
        }
    }

    private void OnMuted(ChatChannelInfo chInfo, string remainingSec)
    {
        // Posts the muted error into the channel's own tab, falling back to the active tab if the
        // channel has no tab.
        SystemMessage(chInfo, ChatMessageType.SystemError, SYS_MSG_MUTED, SystemMessageAddFlags.ResolveContextString | SystemMessageAddFlags.AddToTab);
    }

    private void OnMemberWelcome(ChatChannelInfo chInfo, string plInfo)
    {
        ChatPlayerInfo player = new ChatPlayerInfo(plInfo);
        if (player.IsValid)
        {
            // The local player and ignored players produce no welcome line.
            if (!IsPlayerIgnored(player) && !player.IsLocalPlayer)
            {
                // Use full name except for alliance
                string displayname = chInfo.Channel == ChatChannelType.Alliance ? player.TaglessName : player.FullName;

                // Wraps the name in colour markup, "[RRGGBB]name[-] ", using PlayerNameColourStr,
                // then appends the resolved welcome text.
                string sysMsg = StringUtil.EmptyStringBuilder.Append('[').Append(PlayerNameColourStr).Append(']').Append(displayname).Append("[-] ").Append(
                                                     Context.Root.Process(SYS_MSG_PLAYER_WELCOME)).ToString();

                SystemMessage(chInfo, ChatMessageType.SystemInfo, sysMsg, SystemMessageAddFlags.ResolveContextString | SystemMessageAddFlags.AddToTab);
            }
        }
        else
        {
            log.Error("Channel[", chInfo.ChId, "]: Invalid player info format: ", plInfo);
        }
    }
    #endregion

    #region Tray button and animation callbacks

    public void OnExpandClick()
    {
        OpenCloseChatTray(!mExpanded);
    }

    public void OpenCloseChatTray(bool open)
    {
        // Nothing happens without a container tween. A request that matches the current state is
        // also ignored, because only the closed-to-open and open-to-closed branches act.
        if (ContainerAnimation != null)
        {

            if (!mExpanded && open)
            {
                //prime alpha
                FloatingRowsHideAnimator.ResetToBeginning();
                FloatingRowsHideAnimator.PlayForward();

                ContainerAnimation.PlayForward();

                // Records where the button should end up in screen space; OnPositionTweenUpdated
                // interpolates toward this point each frame.
                mTransformedButtonPosition = UICamera.mainCamera.WorldToScreenPoint(transform.TransformPoint(ButtonOpenPosition));


                // Sets the message alert sprite to not fading mode and set its full alpha
                if (MainAlertSprite != null && mShowingAlertSprite)
                {
                    mShowingAlertSprite = false;
                    TweenAlpha.Begin(MainAlertSprite.gameObject, FadeAlertTime, 0.0f);
                }


                //disable button anchor (we will have our own
                if (ButtonAnchor != null)
                {
                    // The button's own anchoring is switched off while open so the tween callback
                    // can position it; closing turns it back on.
                    ButtonAnchor.ConnectAnchor = false;
                }

                Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uislidechatout"));
                mExpanded = open;

                // Context "open" follows mExpanded so bound UI reflects the tray state.
                CurrentContext["open"] = 1;

            }
            else if (mExpanded && !open)
            {
                ContainerAnimation.PlayReverse();

                FloatingRowsHideAnimator.PlayReverse();

                mTransformedButtonPosition = UICamera.mainCamera.WorldToScreenPoint(transform.TransformPoint(ButtonOpenPosition));
                //enable button anchor (we will have our own
                if (ButtonAnchor != null)
                {
                    ButtonAnchor.ConnectAnchor = true;
                }

                Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uislidechatin"));
                mExpanded = open;

                CurrentContext["open"] = 0;

            }
        }
    }

    private void OnPositionTweenUpdated()
    {
        if (ButtonAnchor == null)
        {
            return;
        }

        // Tween progress as a fraction of the open offset. For example, to.x = 400 with value.x =
        // 100 gives 0.25, which moves the button a quarter of the way from an anchor x of 800
        // toward a target of 1000, so it lands at 850.
        float ratio = ContainerAnimation.value.x / ContainerAnimation.to.x;

        Vector3 buttonPosition = ButtonAnchor.CurrentAnchorPosition;


        Vector3 position = new Vector3(buttonPosition.x + (ratio * (mTransformedButtonPosition.x - buttonPosition.x)),
                            buttonPosition.y + (ratio * (mTransformedButtonPosition.y - buttonPosition.y)),
                            0.0f);


        // The interpolated screen point goes to world space and then to this transform's local
        // space before the anchor takes it.
        ButtonAnchor.mAbsoluteTweenPosition = transform.InverseTransformPoint(UICamera.mainCamera.ScreenToWorldPoint(position));
    }

    private void OnTweenFinished()
    {
        if (ButtonAnchor == null)
        {
            return;
        }

        // After a closing tween, the absolute position override is cleared so the reconnected
        // anchor governs the button again.
        if (ContainerAnimation.direction == AnimationOrTween.Direction.Reverse)
        {
            ButtonAnchor.mAbsoluteTweenPosition = Vector3.zero;
        }
    }

    public void OnTrayButtonDown()
    {
        if (DragUpdateComponent != null)
        {
            DragUpdateComponent.enabled = true;
        }

        // Touch x is scaled by the UI root pixel adjustment so drag distances match the
        // container's local units.
        mStartPoint = UICamera.lastTouchPosition.x * UIRoot.GetPixelSizeAdjustment(gameObject);
        mDragSamplePoints.Clear();
        mDragSamplePoints.Add(mStartPoint);
        mContainerIsDragging = true;
    }

    private List<float> mDragSamplePoints = new List<float>();

    /// <summary>
    /// Three or more samples allow a flick: a net move over 50 units to the right opens the tray,
    /// and one over 50 to the left closes it. Otherwise the tray snaps to the nearer end. For
    /// example, samples 100, 130 and 170 give a move of 70, so the tray opens.
    /// </summary>
    public void OnTrayButtonUp()
    {
        if (!mContainerIsDragging)
        {
            return;
        }
        //we want the nearest snap point
        float xPos = ContainerAnimation.transform.localPosition.x;
        // Syncs the tween factor with where the finger left the container so the following Play
        // continues from there instead of jumping.
        ContainerAnimation.tweenFactor = xPos / ContainerAnimation.to.x;

        if (mDragSamplePoints.Count > 2)
        {
            float dist = mDragSamplePoints[mDragSamplePoints.Count - 1] - mDragSamplePoints[0];

            if (dist > 50f)
            {
                mContainerIsDragging = false;
                // mExpanded is set to the opposite of the target first so OpenCloseChatTray's
                // state check lets the transition through.
                mExpanded = false;
                OpenCloseChatTray(true);
                Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uislidechatin"));
                return;
            }
            if (dist < -50f)
            {
                mContainerIsDragging = false;
                mExpanded = true;
                OpenCloseChatTray(false);
                Singleton<AudioEngine>.Inst.Play(Singleton<AudioEngine>.Inst.GetSoundFromBankName("uislidechatout"));
                return;
            }
        }

        mDragSamplePoints.Clear();
        mContainerIsDragging = false;
        

        // Snap rule: for example, with to.x = 400, a position of 150 closes the tray and 250 opens
        // it.
        if (xPos < ContainerAnimation.to.x / 2.0f)
        {
            mExpanded = true;
            OpenCloseChatTray(false);
        }
        else
        {
            mExpanded = false;
            OpenCloseChatTray(true);
        }
    }

    public void OnTrayButtonClick()
    {
        OnExpandClick();
    }

    #endregion

    /// <summary>
    /// Called when dragging the tray leftwards/rightwards to show/hide it
    /// </summary>
    private void ProcessContainerDrag()
    {

        // Keeps the last 10 samples for the flick test. The container moves by the delta since the
        // last accepted point only while it stays within 0 to to.x; a rejected move leaves
        // mStartPoint unchanged, so the delta keeps growing until the finger comes back into
        // range.
        if (mContainerIsDragging)
        {
            float xTouchPos = UICamera.lastTouchPosition.x * UIRoot.GetPixelSizeAdjustment(gameObject);

            mDragSamplePoints.Add(xTouchPos);
            if (mDragSamplePoints.Count > 10)
            {
                mDragSamplePoints.RemoveAt(0);
            }

            float dist = xTouchPos - mStartPoint;

            Vector3 current = ContainerAnimation.transform.localPosition;
            current.x += (dist);

            if (current.x >= 0.0f && current.x <= ContainerAnimation.to.x)
            {
                ContainerAnimation.transform.localPosition = current;
                mStartPoint = xTouchPos;
            }
        }
    }

    public void OnTextSubmit()
    {
        // With no active tab there is no channel to send to; note that the input is kept in this
        // case, since it is cleared only further down.
        if (mActiveTab == null)
        {
            log.Error("Tab not selected");
            return;
        }

        string str = InputLabel.value.Trim();

        //these characters are used in our chat macro json format. Substituting for arrow brackets because they should remain relevant to the players, whereas the square brackets might mean font formatting..?
        str = str.Replace('{', '(');
        // Braces are replaced because incoming text that starts with '{' and ends with '}' is
        // parsed as a JSON chat macro.
        str = str.Replace('}', ')');

        str = StringUtil.SanitiseUserStringForDisplay(str, false);

        // The input and the append-tracking fields are cleared together so AppendToInputBox starts
        // a fresh base.
        InputLabel.value = string.Empty;
        mMessageBeforeEdit = string.Empty;
        mMessageWithEdit = string.Empty;

        if (str.Length > 0)
        {
            if (str.Length > MAX_CHARACTERS)
            {
                str = str.Substring(0, MAX_CHARACTERS);
            }

            // A leading '/' or '\' marks a local command; everything else goes to the active tab's
            // channel as chat.
            if (str[0] == '/' || str[0] == '\\')
            {
                // Send Slash Command
                ProcessSlashCommand(str);
            }
            else
            {
                // Send Chat Message
                log.Info("Submit chat message: ", str);
                SendToChatServerOrElse(mActiveTab.ChannelInfo, str);
            }
        }
    }

    public void SendBattleReplay(string opponent, string battleId, MultiStateButton shareButton = null)
    {
        GenericPopupDialogController.ButtonSetup[] genPopUpButtons = new GenericPopupDialogController.ButtonSetup[2];
        genPopUpButtons[0].buttonType = GenericPopupDialogController.ButtonType.GenBlue;
        genPopUpButtons[0].label = "[/s.proceed]";
        genPopUpButtons[0].id = "ok";
        genPopUpButtons[1].buttonType = GenericPopupDialogController.ButtonType.Red;
        genPopUpButtons[1].label = "[/s.contextbutton_cancel:U]";
        genPopUpButtons[1].id = "cancel";
        genPopUpButtons[1].isBackButtonDefault = true;
        // Confirmation popup; the callback receives the pressed button's GameObject plus the
        // opponent, battle id and share button.
        Singleton<GameEventManager>.Inst.AddPopupDialog("confirmpostreplaytochat", "[/s.replay_share:U]", "[/s.dialog_postreplaytochatconfirm_value]",
            genPopUpButtons, Call<GameObject>.Make(this.SendBattleReplayPostConfirmation, opponent, battleId, shareButton), true, false, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
    }

    private void SendBattleReplayPostConfirmation(GameObject button, string opponent, string battleId, MultiStateButton shareButton)
    {
        // Any button other than "ok" cancels, and the share button's spam lock is released so the
        // player can try again.
        if (button.name != "ok")
        {
            log.Trace("Post Battle Replay to Chat cancelled. button: ", button.name);
            if(shareButton != null)
            {
                shareButton.ResetSpamProtectionUnlockTIme();
            }
            return;
        }

        // Other dialogs are closed and the tray opened before sending. The JSON {"r": battleId,
        // "p": [opponent]} is what ChatCommand_ChatReplay parses on receipt.
        CloseAll();
        OpenCloseChatTray(true);

        log.Info("SendBattleReplayPostConfirmation opponent: ", opponent, ", battleId: ", battleId);
        Dictionary<string, object> jsonObj = new Dictionary<string, object>();
        jsonObj["r"] = battleId;
        jsonObj["p"] = new string[] { opponent };

        string str = MiniJSON.Json.Serialize(jsonObj);

        log.Info("BattleReplay json: ", str);

        SendToChatServerOrElse(mActiveTab.ChannelInfo, str);
    }

    /// <summary>
    /// Pairs a regex with the handler to call when an incoming macro body matches it.
    /// </summary>
    struct ChatCommand
    {
        internal Regex Expression;
        internal Action<ChatTab, ChatMessageInfo> CommandCall;

        internal ChatCommand(string exp, Action<ChatTab, ChatMessageInfo> call)
        {
            Expression = new Regex(exp);
            CommandCall = call;
        }

    }

    /// <summary>
    /// Sends a chat command if it matches one of the known chat command formats.
    /// </summary>
    /// <param name="commandString"></param>
    public void SendChatCommand(string commandString)
    {
        log.Info("Sending Chat Command: ", commandString);
        // The raw string is sent only if it matches one of the known patterns, and the input is
        // cleared only in that case; anything else is reported remotely and the input is left as
        // it was.
        foreach (ChatCommand cmnd in mChatCommands)
        {
            if (cmnd.Expression.IsMatch(commandString))
            {
				SendToChatServerOrElse(mActiveTab.ChannelInfo, commandString);
                InputLabel.value = "";
                return;
            }
        }
        log.Remote("ERROR.ChatUIController.SendChatCommand", "Attempting to send invalid command");
    }

    private void StartPlayerListPage(List<ChatPlayerInfo> players)
    {
        // Works on a copy so paging does not shrink the ignore list itself.
        mPlayerDisplayList = new List<ChatPlayerInfo>(players);
        NextPlayerPageList();
    }

    private void NextPlayerPageList()
    {
        // Null check for the list
        if (mPlayerDisplayList == null)
        {
            // /next without a listing in progress shows the list help.
            SystemMessageCurrentTab(ChatMessageType.SystemInfo, SYS_MSG_LIST_HELP, SystemMessageAddFlags.ResolveContextString | SystemMessageAddFlags.AddToTab);
            return;
        }

        // Check if there is no more player
        if (mPlayerDisplayList.Count == 0)
        {
            // An emptied list is reset to null, so the following /next falls back to the list
            // help.
            mPlayerDisplayList = null;
            SystemMessageCurrentTab(ChatMessageType.SystemInfo, SYS_MSG_NO_MORE_IGNORED, SystemMessageAddFlags.ResolveContextString | SystemMessageAddFlags.AddToTab);
            return;
        }

        // The status line is posted before the names. For 13 remaining entries and a page size of
        // 10, "type next" is shown and 10 names are printed; for 3 remaining, "end of list" is
        // shown and 3 names are printed.
        int numToShow = Mathf.Min(NumUsersToDisplayPerPage, mPlayerDisplayList.Count);
        if (mPlayerDisplayList.Count == numToShow)
        {
            SystemMessageCurrentTab(ChatMessageType.SystemInfo, SYS_MSG_END_OF_LIST, SystemMessageAddFlags.ResolveContextString | SystemMessageAddFlags.AddToTab);
        }
        else
        {
            SystemMessageCurrentTab(ChatMessageType.SystemInfo, SYS_MSG_TYPE_NEXT_FOR_MORE, SystemMessageAddFlags.ResolveContextString | SystemMessageAddFlags.AddToTab);
        }

        // Display
        while (numToShow > 0)
        {
            --numToShow;

            ChatPlayerInfo info = mPlayerDisplayList[0];
            mPlayerDisplayList.RemoveAt(0);

            SystemMessagePlayerLineCurrentTab(info);
        }

        // Append suffix indicating last player
        SystemMessageCurrentTab(ChatMessageType.SystemInfo, SYS_MSG_PLAYER_LIST_TITLE, SystemMessageAddFlags.ResolveContextString | SystemMessageAddFlags.AddToTab);
    }

    private void ProcessSlashCommand(string message)
    {
        // The leading slash or backslash is removed. Splitting on single spaces means a double
        // space produces an empty parameter, and only the command word is lower-cased.
        string params_str = message.Substring(1).Trim();
        if (params_str.Length > 0)
        {
            string[] parameters = params_str.Split(SPLIT_CHARACTER_SPACE);
            switch (parameters[0].ToLower())
            {
                case "help":
                case "?":
                    if (mActiveTab.Channel == ChatChannelType.Group)
                    {
                        SystemMessageCurrentTab(ChatMessageType.SystemInfo, AllowIgnoreCommand ? SYS_MSG_HELP_GROUP : SYS_MSG_HELP_GROUP_NO_IGNORE, 
                            SystemMessageAddFlags.ResolveContextString | SystemMessageAddFlags.AddToTab);
                    }
                    else
                    {
                        SystemMessageCurrentTab(ChatMessageType.SystemInfo, AllowIgnoreCommand ? SYS_MSG_HELP : SYS_MSG_HELP_NO_IGNORE, 
                            SystemMessageAddFlags.ResolveContextString | SystemMessageAddFlags.AddToTab);
                    }
                    break;

                case "join":
                    // Check if ChatChannelType.Group is empty
                    ChatTab groupTab = GetChannelTab(ChatChannelType.Group);
                    // Checks run in this order: already in a group, too many words,
                    // non-alphanumeric name, more than 20 characters. With no name given, the join
                    // help is shown.
                    if (groupTab != null)
                    {
                        if (groupTab.ChannelInfo.IsValid)
                        {
                            SystemMessageCurrentTab(ChatMessageType.SystemError, SYS_MSG_ALREADY_IN_GROUP, SystemMessageAddFlags.ResolveContextString | SystemMessageAddFlags.AddToTab);
                        }
                        else if (parameters.Length > 2)
                        {
                            SystemMessageCurrentTab(ChatMessageType.SystemError, SYS_MSG_NO_SPACE_ALLOWED, SystemMessageAddFlags.ResolveContextString | SystemMessageAddFlags.AddToTab);
                        }
                        // Validate string only character in a-Z, A-Z, 0-9
                        else if (parameters.Length == 2)
                        {
                            if (mAlphaNumericTest.IsMatch(parameters[1]))
                            {
                                SystemMessageCurrentTab(ChatMessageType.SystemError, SYS_MSG_ALPHA_CHAR_ONLY, SystemMessageAddFlags.ResolveContextString | SystemMessageAddFlags.AddToTab);
                            }
                            else if (parameters[1].Length > 20)
                            {
                                SystemMessageCurrentTab(ChatMessageType.SystemError, SYS_MSG_CHAR_LIMIT, SystemMessageAddFlags.ResolveContextString | SystemMessageAddFlags.AddToTab);
                            }
                            else
                            {
                                // Sent straight to "grp_<name>" because the group tab has no valid
                                // channel until the server confirms the join.
                                SendToChatServer("grp_" + parameters[1], "/join");
                            }
                        }
                        else
                        {
                            SystemMessageCurrentTab(ChatMessageType.SystemInfo, SYS_MSG_JOIN_HELP, SystemMessageAddFlags.ResolveContextString | SystemMessageAddFlags.AddToTab);
                        }
                    }
                    break;

                case "leave":
                    // Check if there is a group to leave to send the msg
                    ChatTab leaveGroupTab = GetChannelTab(ChatChannelType.Group);
                    if (leaveGroupTab != null)
                    {
                        // A group tab with no valid channel gets the not-in-group error instead of
                        // a send.
                        SendToChatServerOrElse(leaveGroupTab.ChannelInfo, "/leave", SYS_MSG_NOT_IN_GROUP);
                    }
                    break;

                case "list":
                    // Request list of ignored players from server
                    if (AllowIgnoreCommand)
                    {
                        // The server answers with a "list" line, which DispatchChat hands to
                        // OnIgnoredList.
                        SendToChatServerOrElse(mActiveTab.ChannelInfo, "/list");
                    }
                    else
                    {
                        SystemMessageCurrentTab(ChatMessageType.SystemError, Context.Root.Process(SYS_MSG_UNKNOWN_COMMAND) + message,
                            SystemMessageAddFlags.AddToTab);
                    }
                    break;

                case "ignore":
                    if (AllowIgnoreCommand && parameters.Length > 1)
                    {
                        // IgnoreUserById does not check AllowIgnoreCommand itself, so this flag
                        // check is what gates the command.
                        IgnoreUserById(parameters[1], true, SYS_MSG_PLAYER_IGNORED);
                    }
                    else
                    {
                        SystemMessageCurrentTab(ChatMessageType.SystemError, Context.Root.Process(SYS_MSG_UNKNOWN_COMMAND) + message,
                            SystemMessageAddFlags.AddToTab);
                    }
                    break;

                case "unignore":
                    if (AllowIgnoreCommand && parameters.Length > 1)
                    {
                        IgnoreUserById(parameters[1], false, SYS_MSG_PLAYER_UNIGNORED);
                    }
                    else
                    {
                        SystemMessageCurrentTab(ChatMessageType.SystemError, Context.Root.Process(SYS_MSG_UNKNOWN_COMMAND) + message,
                            SystemMessageAddFlags.AddToTab);
                    }
                    break;

                case "group":
                    ChatTab groupList = GetChannelTab(ChatChannelType.Group);
                    if (groupList != null)
                    {
                        SendToChatServerOrElse(groupList.ChannelInfo, "/group", SYS_MSG_NOT_IN_GROUP);
                    }
                    break;

                case "next":
                    NextPlayerPageList();
                    break;

                case "base":
                    {
                        // Sends the home coordinates string as a plain chat line in the active
                        // channel; an empty value sends nothing.
                        string HomeClientCoords = Singleton<RootView>.Inst.HomeClientCoords;
                        if (!string.IsNullOrEmpty(HomeClientCoords))
                        {
                            SendToChatServerOrElse(mActiveTab.ChannelInfo, HomeClientCoords);
                        }
                    }
                    break;

                // add /say to be redundant with old pvm style of chat, people just knew this upto now..? so we'll dunnit 
                case "say":
                    // The whole trimmed line, including "/say", is sent to the server.
                    if (parameters.Length > 1)
                    {
                        SendToChatServerOrElse(mActiveTab.ChannelInfo, message.Trim());
                    }
                    break;

                case "whisper":
                case "pm":
                    // "/whisper" and "/pm" are both sent as "/pm <target> <text>", with the
                    // remaining words rejoined by single spaces.
                    if (parameters.Length >= 3)
                    {
                        string pmto = parameters[1];
                        string msg = string.Join(" ", parameters, 2, parameters.Length - 2);
                        SendToChatServerOrElse(mActiveTab.ChannelInfo, StringUtil.EmptyStringBuilder.Append("/pm ").Append(pmto).Append(' ').Append(msg).ToString());
                    }
                    break;

                default:
                    SystemMessageCurrentTab(ChatMessageType.SystemError, Context.Root.Process(SYS_MSG_UNKNOWN_COMMAND) + message, SystemMessageAddFlags.AddToTab);
                    break;
            }
        }
        else
        {
            SystemMessageCurrentTab(ChatMessageType.SystemError, Context.Root.Process(SYS_MSG_UNKNOWN_COMMAND) + message, SystemMessageAddFlags.AddToTab);
        }
    }

    private void SendToChatServer(string chId, string msg)
    {
        // Wire format is "<channel id> <message>".
        mComms.SendChatCommand(StringUtil.EmptyStringBuilder.Append(chId).Append(' ').Append(msg).ToString());
    }

    private void SendToChatServerOrElse(ChatChannelInfo chInfo, string msg, string sysMsg = null)
    {
        // Invalid channel info means the channel is not joined, so the player sees an error in the
        // active tab and nothing is sent.
        if (chInfo.IsValid)
        {
            SendToChatServer(chInfo.ChId, msg);
            ScrollView.currentMomentum = Vector3.zero;
            // The scroll view is reset to its end after sending only when the content is taller
            // than the panel.
            if (ScrollView != null && ContainerHeight > RowPanel.height)
            {
                // ResetPosition may call UpdateScrollbar therefore we may need to clear the momentum first
                ScrollView.ResetPosition();
            }
        }
        else
        {
            // Default system message
            if (sysMsg == null)
            {
                sysMsg = SYS_MSG_NOT_IN_CHAT_CHANNEL;
            }

            SystemMessageCurrentTab(ChatMessageType.SystemError, sysMsg, SystemMessageAddFlags.ResolveContextString | SystemMessageAddFlags.AddToTab);
        }
    }

    [Flags]
    private enum SystemMessageAddFlags
    {
        /// <summary>
        /// Bit flags combined with |: ShowFloatingText floats the line, and AddToTab stores it in
        /// the tab and shows a row if that tab is active.
        /// </summary>
        ResolveContextString = 1 << 0,    // System message's text need to resolve to be a context string. i.e. Use: Context.Root.Process(message)
        ShowFloatingText = 1 << 1,
        AddToTab = 1 << 2,
    }
    /// <summary>
    /// Named flag combinations.
    /// </summary>
    private const SystemMessageAddFlags SYS_MSG_FLG_ALL = SystemMessageAddFlags.ResolveContextString | SystemMessageAddFlags.ShowFloatingText
                                                          | SystemMessageAddFlags.AddToTab;
    private const SystemMessageAddFlags SYS_MSG_FLG_NO_FLOATING_TEXT = SystemMessageAddFlags.ResolveContextString | SystemMessageAddFlags.AddToTab;
    private const SystemMessageAddFlags SYS_MSG_FLG_NO_RESOLVE = SystemMessageAddFlags.ResolveContextString | SystemMessageAddFlags.AddToTab;

    private void SystemMessageCurrentTab(ChatMessageType messageType, string message, SystemMessageAddFlags flags)
    {
        SystemMessage(mActiveTab.ChannelInfo, messageType, message, flags);
    }

    private void SystemMessage(ChatChannelInfo channelInfo, ChatMessageType messageType, string message, SystemMessageAddFlags flags)
    {

        // With ResolveContextString, message must be a context key string; without it, the text is
        // used as given.
        if ((flags & SystemMessageAddFlags.ResolveContextString) != 0)
        {
            message = Context.Root.Process(message);
        }

        // channel info to tab
        ChatTab tab = GetChannelTab(channelInfo.Channel);
        // A channel with no tab falls back to the active tab.
        if (tab == null)
        {
            tab = mActiveTab;
        }

        // System messages get the same character limit as chat. Floating display is independent of
        // AddToTab, so a line can float without being stored.
        ChatMessageInfo msgInfo = new ChatMessageInfo(channelInfo.ChId, messageType, message, MAX_CHARACTERS);
        if ((flags & SystemMessageAddFlags.AddToTab) != 0)
        {
            tab.AddSystemMessage(msgInfo);
        }
        if ((flags & SystemMessageAddFlags.AddToTab) != 0)
        {
            if (tab == mActiveTab)
            {
                AddRow(msgInfo);
            }
        }
        if ((flags & SystemMessageAddFlags.ShowFloatingText) != 0)
        {
            AddFloatingMessage(msgInfo, channelInfo.Channel);
        }
    }

    private void SystemMessage(ChatChannelInfo channelInfo, ChatPlayerInfo player, ChatMessageType messageType, string message, SystemMessageAddFlags flags)
    {
        if ((flags & SystemMessageAddFlags.ResolveContextString) != 0)
        {
            message = Context.Root.Process(message);
        }

        // channel info to tab
        ChatTab tab = GetChannelTab(channelInfo.Channel);
        if (tab == null)
        {
            tab = mActiveTab;
        }

        // Same routing as the overload above, but the message carries the player so row
        // controllers can show player-specific parts.
        ChatMessageInfo msgInfo = new ChatMessageInfo(channelInfo.ChId, messageType, player, message, MAX_CHARACTERS);
        if ((flags & SystemMessageAddFlags.AddToTab) != 0)
        {
            tab.AddSystemMessage(msgInfo);
        }
        if ((flags & SystemMessageAddFlags.AddToTab) != 0)
        {
            if (tab == mActiveTab)
            {
                AddRow(msgInfo);
            }
        }
        if ((flags & SystemMessageAddFlags.ShowFloatingText) != 0)
        {
            AddFloatingMessage(msgInfo, channelInfo.Channel);
        }
    }

    private void SystemMessagePlayerLineCurrentTab(ChatPlayerInfo player)
    {
        SystemMessagePlayerLine(mActiveTab.ChannelInfo, player);
    }

    private void SystemMessagePlayerLine(ChatChannelInfo channelInfo, ChatPlayerInfo player)
    {
        // channel info to tab
        ChatTab tab = GetChannelTab(channelInfo.Channel);
        if (tab == null)
        {
            tab = mActiveTab;
        }
        // Alliance channels show the tagless name and every other channel the full name, matching
        // the join and leave notices.
        string displayname = channelInfo.Channel == ChatChannelType.Alliance ? player.TaglessName : player.FullName;
        ChatMessageInfo msgInfo = new ChatMessageInfo(channelInfo.ChId, ChatMessageType.SystemPlayerLine, player, displayname, MAX_CHARACTERS);
        tab.AddSystemMessage(msgInfo);
        if (tab == mActiveTab)
        {
            AddRow(msgInfo);
        }
    }

    /// <summary>
    /// The player is looked up through the ignore list and visible tab messages and must be a
    /// valid, non-local player. Ignoring an already-ignored player, or unignoring one who isn't,
    /// sends nothing, but the confirmation line is still posted whenever systemMessage is
    /// non-empty.
    /// </summary>
    public void IgnoreUserById(string userId, bool ignoreUser, string systemMessage)
    {
        ChatPlayerInfo chatPlayerInfo;
        if (TryGetPlayerInfoById(userId, out chatPlayerInfo) && chatPlayerInfo.IsValidPlayer && !chatPlayerInfo.IsLocalPlayer)
        {
            if (ignoreUser)
            {
                if (!IsPlayerIgnored(chatPlayerInfo))
                {
                    mIgnoredPlayers.Add(chatPlayerInfo);

                    // Update ignore buttons
                    UpdateIgnoredUI();

                    // Ignore requests send the player's full PlayerInfo, while unignore requests
                    // send only the Id.
                    SendToChatServer("none", "/ignore " + chatPlayerInfo.PlayerInfo);

                    if (OnAddedToIgnorelist != null)
                    {
                        OnAddedToIgnorelist(chatPlayerInfo.Id);
                    }
                }
            }
            else
            {
                if (IsPlayerIgnored(chatPlayerInfo))
                {
                    // Removes only the first entry with a matching Id.
                    for (int i = 0; i < mIgnoredPlayers.Count; ++i)
                    {
                        if (mIgnoredPlayers[i].Id == chatPlayerInfo.Id)
                        {
                            mIgnoredPlayers.RemoveAt(i);
                            break;
                        }
                    }

                    // Update ignore buttons
                    UpdateIgnoredUI();

                    SendToChatServer("none", "/allow " + chatPlayerInfo.Id);

                    if (OnRemovedFromIgnorelist != null)
                    {
                        OnRemovedFromIgnorelist(chatPlayerInfo.Id);
                    }
                }
            }

            if (!string.IsNullOrEmpty(systemMessage))
            {
                // Uses the full name regardless of channel, followed by the resolved message text.
                string displayname = chatPlayerInfo.FullName;
                string sysMessage = StringUtil.EmptyStringBuilder.Append(displayname).Append(' ').Append(Context.Root.Process(systemMessage)).ToString();
                SystemMessageCurrentTab(ChatMessageType.SystemInfo, sysMessage, SystemMessageAddFlags.AddToTab);
            }
        }
        else
        {
            SystemMessageCurrentTab(ChatMessageType.SystemError, SYS_MSG_UNKNOWN_USER_ID, SystemMessageAddFlags.ResolveContextString | SystemMessageAddFlags.AddToTab);
        }
    }

    public void ForceIgnoreUserByIdWithComformation(string userId, bool ignoreUser, Context playerContext)
    {
        GenericPopupDialogController.ButtonSetup[] genPopUpButtons = new GenericPopupDialogController.ButtonSetup[2];
        genPopUpButtons[0].buttonType = GenericPopupDialogController.ButtonType.GenBlue;
        genPopUpButtons[0].label = "[/s.ok:U]";
        genPopUpButtons[0].id = "ok";
        genPopUpButtons[0].contextpath = "";
        genPopUpButtons[1].buttonType = GenericPopupDialogController.ButtonType.Red;
        genPopUpButtons[1].label = "[/s.contextbutton_cancel:U]";
        genPopUpButtons[1].id = "cancel";
        genPopUpButtons[1].contextpath = "";
        // The dialog text is resolved against the given player context, not the root context.
        Singleton<GameEventManager>.Inst.AddPopupDialog("deleteconvconfm", "[/s.dialog_nesmiss_title]", playerContext.Process("[/s.dialog_block_user]"),
            genPopUpButtons, Call<GameObject>.Make(this.ForceIgnoreUserByIdCallback, userId, ignoreUser), true, false, "UIAssets/Prefabs/UI/Popups/GenericPopupDialog.prefab");
    }

    public void ForceIgnoreUserByIdCallback(GameObject g, string userId, bool ignoreUser)
    {
        // Only the "ok" button applies the change; cancel does nothing.
        if (g.name == "ok")
        {
            ForceIgnoreUserById(userId, ignoreUser);
        }
    }

    /// <summary>
    /// Same list handling as IgnoreUserById, but with no system lines. When the player isn't found
    /// locally and isn't the current user, the request is still sent by raw id and the listeners
    /// are notified, but the local list is not changed.
    /// </summary>
    public void ForceIgnoreUserById(string userId, bool ignoreUser)
    {
        ChatPlayerInfo chatPlayerInfo;
        if (TryGetPlayerInfoById(userId, out chatPlayerInfo) && chatPlayerInfo.IsValidPlayer && !chatPlayerInfo.IsLocalPlayer)
        {
            if (ignoreUser)
            {
                if (!IsPlayerIgnored(chatPlayerInfo))
                {
                    mIgnoredPlayers.Add(chatPlayerInfo);

                    // Update ignore buttons
                    UpdateIgnoredUI();

                    SendToChatServer("none", "/ignore " + chatPlayerInfo.PlayerInfo);

                    if (OnAddedToIgnorelist != null)
                    {
                        OnAddedToIgnorelist(chatPlayerInfo.Id);
                    }
                }
            }
            else
            {
                if (IsPlayerIgnored(chatPlayerInfo))
                {
                    for (int i = 0; i < mIgnoredPlayers.Count; ++i)
                    {
                        if (mIgnoredPlayers[i].Id == chatPlayerInfo.Id)
                        {
                            mIgnoredPlayers.RemoveAt(i);
                            break;
                        }
                    }

                    // Update ignore buttons
                    UpdateIgnoredUI();

                    SendToChatServer("none", "/allow " + chatPlayerInfo.Id);

                    if (OnRemovedFromIgnorelist != null)
                    {
                        OnRemovedFromIgnorelist(chatPlayerInfo.Id);
                    }
                }
            }
        }
        else if (Singleton<Config>.Inst.USER_ID != userId)
        {
            // the blocked user is not in the same globalmessagelist chat
            if (ignoreUser)
            {
                // Sends "<userId>::0" in place of the PlayerInfo string that is sent when the
                // player is known.
                SendToChatServer("none", "/ignore " + userId + "::0");
                if (OnAddedToIgnorelist != null)
                {
                    OnAddedToIgnorelist(userId);
                }
            }
            else
            {
                SendToChatServer("none", "/allow " + userId);
                if (OnRemovedFromIgnorelist != null)
                {
                    OnRemovedFromIgnorelist(userId);
                }
            }
        }
    }

    public void IgnoreUser(ChatPlayerInfo playerInfo, bool ignore)
    {
        // Guards are checked in order: feature disabled, local player, invalid player. Each logs
        // and returns without notifying anyone.
        if (!AllowIgnoreCommand)
        {
            log.Error("Ignore commands are currently disabled");
            return;
        }
        if (playerInfo.IsLocalPlayer)
        {
            log.Error("Unable to ignore local player");
            return;
        }
        if (!playerInfo.IsValidPlayer)
        {
            log.Error("Unable to ignore invalid player");
            return;
        }

        if (ignore)
        {
            if (!IsPlayerIgnored(playerInfo))
            {
                mIgnoredPlayers.Add(playerInfo);

                // Update ignore buttons
                UpdateIgnoredUI();

                SendToChatServer("none", "/ignore " + playerInfo.PlayerInfo);

                if (OnAddedToIgnorelist != null)
                {
                    OnAddedToIgnorelist(playerInfo.Id);
                }
            }
        }
        else
        {
            if (IsPlayerIgnored(playerInfo))
            {
                for (int i = 0; i < mIgnoredPlayers.Count; ++i)
                {
                    if (mIgnoredPlayers[i].Id == playerInfo.Id)
                    {
                        mIgnoredPlayers.RemoveAt(i);
                        break;
                    }
                }

                // Update ignore buttons
                UpdateIgnoredUI();

                SendToChatServer("none", "/allow " + playerInfo.Id);

                if (OnRemovedFromIgnorelist != null)
                {
                    OnRemovedFromIgnorelist(playerInfo.Id);
                }
            }
        }
    }

    private void ClearRows()
    {
        int numRows = mVisibleRows.Count;
        Transform rowPoolTransform = RowPoolRoot.transform;
        // Each visible row is reparented to the pool root, deactivated, reset and pushed back, so
        // the pool returns to full size.
        for (int i = 0; i < numRows; ++i)
        {
            ChatRowData row = mVisibleRows[i];
            row.Controller.CachedTransform(row).parent = rowPoolTransform;
            row.gameObject.SetActive(false);
            row.ResetData();
            mPendingRows.Push(row);
        }
        mVisibleRows.Clear();

        if (ScrollView != null)
        {
            // Scrollbars and position are refreshed for the now-empty content.
            ScrollView.UpdateScrollbars(true);
            ScrollView.ResetPosition();
        }
    }

    private bool IsScrollbarAtExtremes()
    {
        // Reading ContainerHeight here also relays the rows. Content that fits the panel always
        // counts as at the end.
        if (ScrollView != null && ContainerHeight <= RowPanel.height)
        {
            return true;
        }

        if (WebStyle && ScrollView.verticalScrollBar.value >= 0.99f)
        {
            return true;
        }
        else if (!WebStyle && ScrollView.verticalScrollBar.value <= Mathf.Epsilon)
        {
            return true;
        }

        return false;
    }

    #region Chat message row handling

    private int CountTotalNumDisplayedCharacters()
    {
        int totalNumChars = 0;
        foreach (ChatRowData row in mVisibleRows)
        {
            // Counts what each row's controller reports as displayed; the total is compared with
            // MAX_TOTAL_CHARACTERS.
            totalNumChars += row.Controller.NumDisplayedCharacters(row);
        }

        return totalNumChars;
    }

    private void AddRow(ChatMessageInfo info, bool updatePositions = true)
    {
        // A translation for a message already on screen updates that row in place and takes no row
        // from the pool.
        bool newMsgOnExistingRow = HandleNewMessageOnExistingID(info);
        if (!newMsgOnExistingRow)
        {
            // Fetch row from pool
            ChatRowData newRow = null;
            // Takes a free pooled row if there is one. Otherwise the oldest visible row is removed
            // and reused, so the list never holds more than MAX_MESSAGES rows.
            if (mPendingRows.Count > 0)
            {
                newRow = mPendingRows.Pop();
                newRow.ResetData();
            }
            else
            {
                // Remove first row
                newRow = mVisibleRows[0];
                mVisibleRows.RemoveAt(0);
                newRow.ResetData();

                FixFirstRowTitle();
            }

            // The insertion index comes from the block-grouping rules and may fall before the end
            // of the list.
            int insertPos = HandleMessageBlockGrouping(newRow, info.Player.Id, info.Body.Length);
            mVisibleRows.Insert(insertPos, newRow);

            // Setup data
            ChatRowData.ChatRowGenericController chatRowController = GetChatRowControllerFromType(info.MessageType);
            chatRowController.SetupRow(newRow, ScrollView);
            chatRowController.SetParentTransform(newRow, RowParent);
            // The row is set up with the active tab's channel, so AddRow relies on mActiveTab
            // being set.
            chatRowController.SetData(newRow, info, mActiveTab.Channel);
            newRow.gameObject.SetActive(true);
        }

        // Runs the character-cap trim even when the row was only updated in place, and lays out
        // rows only when updatePositions is true.
        CheckMaxVertsAndUpdateRowPosition(updatePositions);
    }

    public ChatRowData.ChatRowGenericController GetChatRowControllerFromType(ChatMessageType messageType)
    {
        // Message types not handled in the switch use the generic controller, as Macro does
        // explicitly.
        ChatRowData.ChatRowGenericController chatRowController = mChatRowGenericController;
        switch (messageType)
        {
            case ChatMessageType.Macro:
                chatRowController = mChatRowGenericController;
                break;
            case ChatMessageType.Chat:
                chatRowController = mChatRowChatController;
                break;

            case ChatMessageType.SystemInfo:
            case ChatMessageType.SystemError:
            case ChatMessageType.SystemPlayerLine:
                chatRowController = mChatRowSystemMessageController;
                break;
            case ChatMessageType.BattleReplay:
                chatRowController = mChatRowBattleReplayController;
                break;
        }

        return chatRowController;
    }

    /// <summary>
    /// This checks if we have already received this message before. (for cases where we translate a message which is already on screen)
    /// </summary>
    /// <param name="info"></param>
    /// <returns></returns>
    private bool HandleNewMessageOnExistingID(ChatMessageInfo info)
    {
        // Only Chat-type messages are matched. The first visible chat row with the same MessageId
        // keeps both versions, its block header is flagged as translated, and the row shows the
        // translated text when Config says the source language should be translated, otherwise the
        // original.
        if (info.MessageType == ChatMessageType.Chat)
        {
            //let's find out if we've already got this message on screen, if so we'll update it.
            for (int c = 0; c < mVisibleRows.Count; c++)
            {
                ChatRowData row = mVisibleRows[c];
                ChatRowData.ChatRowChatController chatRowController = row.Controller as ChatRowData.ChatRowChatController;
                if (chatRowController != null)
                {
                    ChatChannelType chType = chatRowController.Channel(row);

                    if (chatRowController.MessageInfo(row).MessageId == info.MessageId)
                    {
                        row = mVisibleRows[c];

                        chatRowController.SetTranslatedMessageInfo(row, info);

                        // The header block needs this anyway. Even if it is the translated message's turn to display as message, it isn't
                        // the buttons need to know about it
                        UpdateHeaderBlockAsTranslatedBlock(info.Player.Id);

                        string sourceLang = chatRowController.GetTranslatedMessageInfo(row).SourceLanguage;
                        // if it should be translated.. replace original message
                        if (Singleton<Config>.Inst.ShouldTranslateLanguage(sourceLang))
                        {
                            chatRowController.SetData(row, chatRowController.GetTranslatedMessageInfo(row), chType);
                        }
                        else
                        {
                            chatRowController.SetData(row, chatRowController.GetOriginalMessageInfo(row), chType);
                        }

                        return true;
                    }
                }
            }
        }
        return false;
    }

    private void UpdateHeaderBlockAsTranslatedBlock(string playerId)
    {
        // Walks back from the newest row while rows belong to this player. The first
        // non-continuation row found is the block header and is flagged; a row from another player
        // stops the search.
        for (int c = mVisibleRows.Count - 1; c >= 0; c--)
        {
            ChatRowData row = mVisibleRows[c];
            ChatRowData.ChatRowGenericController searchingRowController = row.Controller;
            if (searchingRowController.MessageInfo(row).Player.Id != playerId)
            {
                break;
            }

            if (!searchingRowController.ContinuationMessage(row))
            {
                searchingRowController.SetTranslationInBlock(row, true);

                break;
            }
        }
    }

    private void FixFirstRowTitle()
    {
    }

    private int HandleMessageBlockGrouping(ChatRowData newRow, string playerId, int newMessageLength)
    {
        // Fix consecutive messages in terms of layout and display
        int numRows = mVisibleRows.Count;
        // Scanning back from the newest row, the new row goes just after the first row that is
        // non-grouping or from another player. Passing rows from the same player marks the new row
        // as a continuation. For example, with rows [A, B] and a new message from A, B differs at
        // i = 1, so the result is 2 and the row is not a continuation.
        if (numRows > 0)
        {
            int earliestNonContinuation = 0;

            int totalNumChars = newMessageLength;
            for (int i = numRows - 1; i >= 0; --i)
            {
                ChatRowData lastRow = mVisibleRows[i];
                ChatRowData.ChatRowGenericController lastRowController = lastRow.Controller;
                totalNumChars += lastRow.BodyTextLength();

                if (!lastRowController.MessageInfo(lastRow).ShouldGroup)
                {
                    return i + 1;
                }

                if (lastRowController.MessageInfo(lastRow).Player.Id == playerId)
                {
                    if (!lastRowController.ContinuationMessage(lastRow))
                    {
                        earliestNonContinuation = i;
                    }

                    newRow.Controller.SetContinuationMessage(newRow, true);

                    //dont allow more than 5 messages in a block. and only allow a block of max ~120 characters, basically 5 consecutive short messages. Otherwise display them as new rows
                    if (i <= numRows - 5 || totalNumChars > 120)
                    {
                        int numRowsInBlock = numRows - earliestNonContinuation;
                        if (numRowsInBlock > 1 && numRowsInBlock <= 5)
                        {
                            return earliestNonContinuation + 1;
                        }
                        else
                        {
                            // Add to end
                            newRow.Controller.SetContinuationMessage(newRow, false);
                            return numRows;
                        }
                    }
                }
                else
                {
                    return i + 1;
                }
            }
        }

        // Reached with an empty list, or when the scan reaches index 0 inside a short same-player
        // run; in that second case the row stays marked as a continuation.
        return numRows;
    }

    public void CheckMaxVertsAndUpdateRowPosition(bool updatePositions)
    {
        // Removes the oldest rows one at a time until the displayed total is at or below the cap,
        // returning each removed row to the pool the same way ClearRows does.
        while (CountTotalNumDisplayedCharacters() > MAX_TOTAL_CHARACTERS)
        {
            log.Info("Removing row as total num displayed characters is too big.");

            Transform rowPoolTransform = RowPoolRoot.transform;

            ChatRowData firstRow = mVisibleRows[0];

            mVisibleRows.RemoveAt(0);

            firstRow.Controller.CachedTransform(firstRow).parent = rowPoolTransform;
            firstRow.gameObject.SetActive(false);
            firstRow.ResetData();
            mPendingRows.Push(firstRow);
        }

        FixFirstRowTitle();

        if (updatePositions)
        {
            // Snaps to the end only if the view was already at an extreme, so a player reading
            // older history is not moved.
            UpdateRowPositions(IsScrollbarAtExtremes());
        }
    }

    private void UpdateRowPositions(bool updatePos)
    {
        // Reading ContainerHeight places every row. Scrolling is enabled only when the content is
        // taller than the clipping panel, and RowWidgit is stretched to the content height so the
        // scroll view's bounds match.
        int containerHeight = ContainerHeight;
        EnableScrollView(containerHeight > RowPanel.height);

        RowWidgit.height = containerHeight;
        ScrollView.UpdateScrollbars(true);
        if (updatePos)
        {
            ScrollView.currentMomentum = Vector3.zero;
            ScrollView.ResetPosition();
        }
    }

    #endregion

    #region Floating Text Handling

    private void AddFloatingMessage(ChatMessageInfo info, ChatChannelType channel)
    {
        // Floating lines are skipped when the pool is empty, the tray is open, the setting is off,
        // the tray is being dragged, or the message comes from the current user.
        if (FloatingRowMax <= 0 || mExpanded || !mSettings || mContainerIsDragging || info.Player.Id == Singleton<Config>.Inst.USER_ID)
        {
            return;
        }

        ChatRowData recycle = mVisibleFloatingRows[0];

        recycle.Controller.SetData(recycle, info, channel);
        recycle.Controller.Widget(recycle).alpha = 1f;

        TweenAlpha tw = recycle.Controller.AlphaAnimator(recycle);
        tw.duration = FloatingRowFadeTime;
        //otherwise if we receive 2 floating messages from the same player  the fade animation doenst kick off..
        tw.ResetToBeginning();
        tw.PlayForward();

        // Moves the recycled row to the end so index 0 is always the next one to reuse.
        mVisibleFloatingRows.RemoveAt(0);
        mVisibleFloatingRows.Add(recycle);

        UpdateFloatingRowPositions();
    }

    private void UpdateFloatingRowPositions()
    {
        Vector3 position = Vector3.zero;
        // Stacks upward from the last entry. For example, with rows 20 high and a separation of 5,
        // the newest sits at y = 25, the next at 50 and the oldest at 75.
        for (int i = mVisibleFloatingRows.Count - 1; i >= 0; --i)
        {
            ChatRowData row = mVisibleFloatingRows[i];
            position.y += row.Controller.Height(row) + FloatingRowSeparation;
            row.Controller.CachedTransform(row).localPosition = position;
        }
    }

    #endregion

    private void EnableScrollView(bool enabled)
    {
        // No-op when the state is unchanged. Otherwise the row collider and every visible row are
        // switched together.
        if (mScrollViewEnabled == enabled)
        {
            return;
        }

        mScrollViewEnabled = enabled;
        RowCollider.enabled = enabled;

        int numRows = mVisibleRows.Count;
        for (int i = 0; i < numRows; ++i)
        {
            ChatRowData row = mVisibleRows[i];
            row.Controller.ScrollViewEnabled(row, enabled);
        }
    }

    private void DragUpdateComponent_OnUpdate()
    {
        // Per-frame callback. The drag icon follows the input 10 units above the pointer, and tray
        // dragging feeds ProcessContainerDrag. When neither is active, the component disables
        // itself so it stops ticking.
        if (mIsDragging)
        {
            Vector2 inputPos = Singleton<InputManager>.Inst.AbsoluteCurrentPosition;
            Vector3 adjustedInputPos = new Vector3(inputPos.x, inputPos.y + 10.0f, DragIcon.position.z);
            DragIcon.position = UICamera.currentCamera.ScreenToWorldPoint(adjustedInputPos);
        }
        else if (mContainerIsDragging)
        {
            ProcessContainerDrag();
        }
        else
        {
            if (DragUpdateComponent != null)
            {
                DragUpdateComponent.enabled = false;
            }
        }
    }

    public void OnStartDragClick()
    {
        //Dont do anything while the tray is animating or being dragged
        if (!mExpanded || mContainerIsDragging)
        {
            return;
        }
        Singleton<RootView>.Inst.LogUIElementClickAnalyticsEvent(DragIcon.gameObject); // analytics logging
        mIsDragging = true;
        if (DragUpdateComponent != null)
        {
            DragUpdateComponent.enabled = true;
        }
        DragIcon.localPosition = mDragOriginalLocalPos;
    }

    private void StopDragging()
    {
        if (!mIsDragging)
        {
            return;
        }

        mIsDragging = false;

        if (DragUpdateComponent != null)
        {
            DragUpdateComponent.enabled = false;
        }

        // Saves the drop position so the next OnStartDragClick restarts the icon there.
        mDragOriginalLocalPos = DragIcon.localPosition;
    }

    public void OnDragIconPressed()
    {
        //Dont do anything while the tray is animating or being dragged
        if (!mExpanded || mContainerIsDragging)
        {
            return;
        }
        // An empty input, or one still showing its placeholder, opens generic responses for the
        // home coordinates; otherwise the press submits the typed text.
        if (string.IsNullOrEmpty(InputLabel.label.text) || InputLabel.label.text == InputLabel.defaultText)
        {
            //Get the View's Home planet's hyperlink (this gets around problems with migrating from one view to another or other non-specific views)
            // and generate the standard hyperlinked responses
            HyperlinkMenuController.ShowGenericResponses(Singleton<RootView>.Inst.HomeClientCoords);
        }
        else
        {
            //  else, click to leave a chat message
            OnTextSubmit();
        }
    }

    public void OnDragRelease()
    {
        StopDragging();

        //if last hit looks valid..
        if (UICamera.lastHit.collider == null || UICamera.lastHit.collider.gameObject.tag == "GameViewEntity")
        {
            // if on combat view..
            if (Singleton<RootView>.Inst.CurrentView is CombatView)
            {
                CombatView gameView = (CombatView)Singleton<RootView>.Inst.CurrentView;
                CombatController controller = gameView.BattleController;
                // A combat view supplies its battle coordinate and controller directly; other
                // views ask RootView what lies under the release point.
                if (controller != null && gameView != null && !string.IsNullOrEmpty(gameView.BattleLocClientCoordinate))
                {
                    // Inject combat view coordinates instead of detecting location..
                    HyperlinkMenuController.ShowCombatContext(gameView.BattleLocClientCoordinate, controller);

                }
            }
            else
            {
                //else what are we dragging in to the chat box over?
                Singleton<RootView>.Inst.ChatObjectAtLocation(Singleton<InputManager>.Inst.AbsoluteCurrentPosition);
            }
        }
    }

    public void UpdateForRelocate(int planetId)
    {
        ChatTab planetTab = null, sectorTab = null;
        // Finds the planet and sector tabs by channel; the later code dereferences both without
        // checking.
        for (int i = 0; i < mTabs.Length; ++i)
        {
            ChatTab tab = mTabs[i];
            if (tab.Channel == ChatChannelType.Planet)
            {
                planetTab = tab;
            }
            if (tab.Channel == ChatChannelType.Sector)
            {
                sectorTab = tab;
            }
        }

        // Staying on the same planet id keeps both histories; a different id clears the planet and
        // sector tabs together.
        if (planetTab.ChannelInfo.Id == planetId.ToString())
        {
            return;
        }

        planetTab.Clear();
        sectorTab.Clear();
    }

    public void HideAlliances()
    {
        if (mActiveTab != null && mActiveTab.Channel == ChatChannelType.Alliance)
        {
            // Moves the selection to the sector tab only when the alliance tab is active.
            TabController.SetTab(ChatChannelType.Sector.ToString());
        }
    }

    public void ForceSlidingTrayHome()
    {
        mDragSamplePoints.Clear();
        mContainerIsDragging = false;

        Vector3 position = ContainerAnimation.transform.localPosition;

        // Snaps the container to the nearer end with no tween and cancels any drag. For example,
        // with to.x = 400, a position of 250 becomes open at 400.
        if (position.x < ContainerAnimation.to.x / 2.0f)
        {
            mExpanded = false;
            position.x = 0.0f;
        }
        else
        {
            mExpanded = true;
            position.x = ContainerAnimation.to.x;
        }

        ContainerAnimation.transform.localPosition = position;
    }
    public override void Hide()
    {
        // The tray is snapped home before the dialog hides, so no drag or half-open position
        // carries over.
        ForceSlidingTrayHome();
        base.Hide();
    }

    #region Chat Messages/Commands

    /// <summary>
    /// Patterns are tried in array order and the first match wins.
    /// </summary>
    ChatCommand[] mChatCommands;

    private void InitChatCommands()
    {
        // The first pattern requires "i" and an "m" value of three comma-separated numbers, with
        // an optional "p" array. The second requires "r" followed by a "p" array of quoted
        // strings. IsMatch is not anchored, but the caller has already checked the leading '{' and
        // trailing '}'.
        mChatCommands = new ChatCommand[]{
            new ChatCommand( @"\{\""i\""\:\"".*\"",\""m\""\:\""[0-9]+,[0-9]+,[0-9]+\""(,\""p\""\:\[.*\])?\}", ChatCommand_ChatMacro),  //json m,m,m macro format!
            new ChatCommand( @"\{\""r\""\:\"".*\"",\""p\""\:\[("".*"")\]\}",                                  ChatCommand_ChatReplay),

        };
    }
    private void ProcessChatCommand(ChatTab tab, ChatMessageInfo msg)
    {
        log.Info("Processing chat command: ", msg.UnsanitaryBody);
        foreach (ChatCommand cmnd in mChatCommands)
        {
            if (cmnd.Expression.IsMatch(msg.UnsanitaryBody))
            {
                cmnd.CommandCall(tab, msg);
                return;
            }
        }
        // A body that matches no pattern is reported remotely and never shown.
        log.Remote("ERROR.ChatUIController.ProcessChatCommand", "Unknown chat message command");
    }
    private void ChatCommand_ChatMacro(ChatTab tab, ChatMessageInfo msg)
    {

        // The converted macro text replaces the body, and the type becomes Macro so
        // GetChatRowControllerFromType picks the generic controller. An empty conversion drops the
        // message.
        Dictionary<string, object> json = MiniJSON.Json.Deserialize(msg.UnsanitaryBody) as Dictionary<string, object>;
        if (HyperlinkMenuController != null)
        {
            string converted = HyperlinkMenuController.ProcessChatMacro(json);

            if (!string.IsNullOrEmpty(converted))
            {
                msg.SetNewBody(converted, MAX_CHARACTERS);
                msg.MessageType = ChatMessageType.Macro;

                DisplayMessage(tab, msg);
            }
        }
    }
    private void ChatCommand_ChatReplay(ChatTab tab, ChatMessageInfo msg)
    {
        log.Info("ChatCommand_ChatReplay");
        // The type is set before parsing. If "r" is empty or "p" is missing or empty, nothing is
        // displayed.
        msg.MessageType = ChatMessageType.BattleReplay;
        string json = msg.UnsanitaryBody;

        log.Info("ChatCommand_ChatReplay json: ", json);
        Dictionary<string, object> obj = MiniJSON.Json.Deserialize(json) as Dictionary<string, object>;
        if (obj != null)
        {
            List<object> opponents = obj.GetAsTypeOrElse<string, object, List<object>>("p", null);
            string battleId = obj.GetAsTypeOrElse<string, object, string>("r", string.Empty);
            if (opponents != null && opponents.Count > 0 && !string.IsNullOrEmpty(battleId))
            {
                string battleVsStr = Context.Root.Process("[/s.battle_vs]");
                string playerName;
                if (tab.Channel == ChatChannelType.Alliance)
                {
                    playerName = msg.Player.TaglessName;
                }
                else
                {
                    playerName = msg.Player.FullName;
                }

                // Only the first opponent is used, sanitised for display. The body becomes the
                // resolved shared-replay text, a newline, then "<player> <vs text> <opponent>",
                // and the battle id travels in CustomData.
                string opponentName = StringUtil.SanitiseUserStringForDisplay(opponents[0].ToString(), false);

                string battleVs = StringUtil.EmptyStringBuilder.Append(playerName).Append(' ').Append(battleVsStr).Append(' ').Append(opponentName).ToString();
                msg.CustomData = new ChatReplayCustomData() { BattleId = battleId, VersusMessage = battleVs };
                string sharedString = Context.Root.Process("[/s.chat_shared_replay]");

                string display = StringUtil.EmptyStringBuilder.Append(sharedString).Append('\n').Append(battleVs).ToString();
                msg.SetNewBody(display, MAX_CHARACTERS);

                DisplayMessage(tab, msg);
            }
        }
    }
    #endregion

    #region MVC Components

    /// <summary>
    /// One controller of each kind serves every row; each method takes the ChatRowData it acts on,
    /// and AddRow picks the instance by message type.
    /// </summary>
    private ChatRowData.ChatRowGenericController mChatRowGenericController = new ChatRowData.ChatRowGenericController();
    private ChatRowData.ChatRowChatController mChatRowChatController = new ChatRowData.ChatRowChatController();
    private ChatRowData.ChatRowSystemMessageController mChatRowSystemMessageController = new ChatRowData.ChatRowSystemMessageController();
    private ChatRowData.ChatRowBattleReplayController mChatRowBattleReplayController = new ChatRowData.ChatRowBattleReplayController();

    #endregion
}
