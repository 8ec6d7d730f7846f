/*
 * Leaderboard dialog that lays out a shared context tree of rows, switches between tabbed
 * leaderboard views and routes row buttons to game actions. Init writes the tree under the
 * dialog's context path: flags, the selected view, the map, a player row, three top rows and as
 * many plain rows as the largest view needs. It then initialises every view and maps each tab name
 * to its view. Tab changes arrive through OnTabEnabled, which deactivates the previous view and
 * activates the new one; the paging and jump buttons act only on that active view. Rows made by
 * NewRow raise locate, brag, alliance info and player info events, which are handled here.
 */
using System;
using System.Collections.Generic;
using Game;
using Game.Accounts;
using Game.Entity;
using Game.Leaderboard;
using Game.UIControllers;
using Game.UIControllers.PlayerInfo;
using Game.Utils;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;
using Component=UnityEngine.Component;
using Game.Controllers;
using Game.Controllers.Base;
using Game.UIControllers.Common.MultiStateButton;
using com.belvora.net.proto;
using Lib.Core.Components;

/// <summary>
/// LeaderboardController.
/// </summary>
public class LeaderboardController : DialogController
{
      /// <summary>
      /// Brag images are numbered from 0 up to one less than this.
      /// </summary>
      public const int MAX_BRAG_IMG_NUMBER = 5;
      private static Lib.Core.Logging.Logger log = Lib.Core.Logging.Log.GetLoggerForClass(typeof(LeaderboardController));

	[SerializeField]
	private TabControllerComponent TabController;
	
	[SerializeField]
	private string InitialView;

	private ContextPathComponent mRootPath;

	[SerializeField]
	private LeaderboardViewController[] Views;

	/// <summary>
	/// Maps tab names to views and is filled in Init; OnTabEnabled looks tabs up here.
	/// </summary>
	private Dictionary<string,LeaderboardViewController> mNameToView;
    private LeaderboardViewController mActiveView;

   
	[SerializeField]
    private GameObject GPLLeaderboard;

	[SerializeField]
	private UIGrid TabSortGrid;
    
    [SerializeField]
    private ContextConditionalEnabledComponent AllianceEnableComponent;

    [SerializeField]
	public bool DelayAllRequestUpdates = false;

	[SerializeField]
	public float DelayAllRequestTime;

    /// <summary>
    /// Root of this dialog's context tree, set in Init.
    /// </summary>
    private Context mCurrentContext;

    private PlayerInfoController mInfoController;

    /// <summary>
    /// Creates a new row.
    /// </summary>
    /// <returns>The row.</returns>
    /// <param name="rowPrefab">Row prefab.</param>
    /// <param name="parent">Parent.</param>
    /// <param name="stretchContainer">Stretch container.</param>
    /// <param name="name">Name.</param>
    /// <param name="context">Context.</param>
    public LeaderboardRowController NewRow( LeaderboardRowController rowPrefab, GameObject parent, GameObject stretchContainer, string name, string context )
    {
        var go = parent.AddChild(rowPrefab.gameObject);
        var row = go.GetComponent<LeaderboardRowController>();
        // Each handler is removed before being added, so a row never holds it twice.
        row.OnLocate -= OnLocateClick;
        row.OnLocate += OnLocateClick;
        row.OnBrag -= OnBragClick;
        row.OnBrag += OnBragClick;
        row.OnInfo -= OnInfoClick;
        row.OnInfo += OnInfoClick;
        row.OnPlayerInfo -= OnPlayerInfoClick;
        row.OnPlayerInfo += OnPlayerInfoClick;
        go.name = name;
        // The row's UIStretch is sized against the given container at once.
        var stretch = go.GetComponent<UIStretch>();
        stretch.container = stretchContainer;
        stretch.UpdateNow();
        // The row binds to the given context path, so the caller chooses which entry of the tree
        // it shows.
        go.SetContext( context );



        return go.GetComponent<LeaderboardRowController>();
    }

    private const string       TAB_TARGETS_SECTOR        = "[/s.as_leaderboarddialog_tab_targets_sector_value]";
    private const string       TAB_TARGETS_PLANET        = "[/s.as_leaderboarddialog_tab_targets_planet_value]";

    /// <summary>
    /// Must run before any tab or row event, because it builds the context the rows bind to and
    /// fills mNameToView.
    /// </summary>
    public void Init(string selectedView)
    {
        if (GPLLeaderboard != null)
	    {
	        // The Google leaderboard entry is shown only when Google login is allowed.
	        GPLLeaderboard.SetActive(Config.Inst.ALLOW_LOGIN_GOOGLE);
	    }

		mRootPath = GetComponent<ContextPathComponent>();
		DebugUtils.Assert(mRootPath != null, "LeaderboardController: Unable to find path component");
		var fullRootPath = mRootPath.FullContextPath;
		var root = Context.Root.Get(fullRootPath);
        mCurrentContext = root;
        root["enableBrag"] = RootView.Inst.PlatformComms.CanBrag?1:0;

		// Targets section
		root["isAtBottom"] = 1;
		root["isAtTop"] = 1;
		root["loading"] = 1;
		if (selectedView != null)
		{
			root["currentView"] = selectedView;
		}
		else
		{
			root["currentView"] = InitialView;
		}

        // get planet id from here
        int planetId = RootView.Inst.HomePlanet;
        // Uses the map of the current MetaView instead of the home planet when its MapId is 100 or
        // more.
        if (RootView.Inst.CurrentView is MetaView && RootView.Inst.CurrentView.Controller != null && RootView.Inst.CurrentView.Controller.MapId >= 100)
        {
            planetId = RootView.Inst.CurrentView.Controller.MapId;
        }

	    root["mapId"] = planetId;
        // Chooses the sector or planet tab label key for that map.
        root["mapName"] = (MetaUtils.IsSectorMap(planetId)) ? TAB_TARGETS_SECTOR : TAB_TARGETS_PLANET;

        string commandPath = ">/" + fullRootPath;

		// Top/player rows section
		var player = root.Get("player");
		WriteDefaultRowContexts(player);
		var top = root.Get("top");
		// Three top rows, with only the middle one (index 1) flagged borderAlt.
		for (int i = 0; i < 3; ++i)
		{
			var row = top.Get(i.ToString());
			WriteDefaultRowContexts(row);
			row["lbRoot"] = commandPath;
			row["borderAlt"] = (i == 1) ? 1 : 0;
		}

		// Rest of rows section
		int numRows = 0;
		// The row pool is sized for the largest view so any tab can reuse it.
		foreach (var view in Views)
		{
			numRows = Mathf.Max(numRows, view.GetMaxRows());
		}

		var rows = root.Get("rows");
		for (int i = 0; i < numRows; ++i)
		{
			var row = rows.Get(i.ToString());
			WriteDefaultRowContexts(row);
			row["lbRoot"] = commandPath;
			// Alternates the border flag: rows 0, 2 and 4 get 1, and the odd rows get 0.
			row["borderAlt"] = (i % 2 == 0) ? 1 : 0;
		}

		// Pushes the new values to bound components before the views are initialised.
		gameObject.ForceUpdateContext();
		mNameToView = new Dictionary<string,LeaderboardViewController>( Views.Length );
		foreach (var v in Views)
		{
            v.Init();
            // Dictionary.Add throws if two views report the same tab name.
            mNameToView.Add( v.GetTabName(), v );
		}

        // Subscribed before the tab is chosen so the initial SetTab reaches OnTabEnabled.
        TabController.OnTabEnabled += OnTabEnabled;

        if (selectedView != null)
        {
            // When the wanted tab is already current, OnTabEnabled is called directly instead of
            // through SetTab, so its view still gets activated.
            if (selectedView == TabController.CurrentTabName)
            {
                OnTabEnabled(selectedView);
            }
            else
            {
                TabController.SetTab(selectedView);
            }
        }
        else
        {

            if (InitialView == TabController.CurrentTabName)
            {
                OnTabEnabled(InitialView);
            }
            else
            {
                TabController.SetTab(InitialView);
            }
        }

        SortTabs();

        if (AllianceEnableComponent != null)
        {
            AllianceEnableComponent.OnEnabled -= OnAllianceEnableComponent_Enabled;
            // Removed before added so repeated Init calls keep a single subscription.
            AllianceEnableComponent.OnEnabled += OnAllianceEnableComponent_Enabled;
        }
    }

    protected override void OnTaldevexDestroy()
    {
        if (AllianceEnableComponent != null)
        {
            AllianceEnableComponent.OnEnabled -= OnAllianceEnableComponent_Enabled;
        }

        base.OnTaldevexDestroy();
    }

    private void OnAllianceEnableComponent_Enabled(bool enabled)
    {
        SortTabs();
    }

    /// <summary>
    /// Re-lays out the tab grid; also run whenever the alliance component raises OnEnabled.
    /// </summary>
    private void SortTabs()
    {
        if (TabSortGrid != null)
        {
            TabSortGrid.UpdateNow();
        }
    }
    
    private void WriteDefaultRowContexts(Context context)
    {
        // Every row gets defaults for both alliance and player entries, since a row may show
        // either kind of leaderboard.
        AllianceSearchResult.WriteDefaultsToContext(context);
        OldPlayerLeaderBoardItem.WriteDefaultsToContext(context);
    }
    
    private void OnTabEnabled(string tabName)
    {
        if (mActiveView != null)
        {
            mActiveView.DeactivateView();
        }

        // Throws KeyNotFoundException for a tab name that no view registered.
        mActiveView = mNameToView[tabName];
        mActiveView.ActivateView();

        if (mCurrentContext != null)
        {
            mCurrentContext["currentView"] = tabName;
        }
    }

    public void OnFindMeClick()
    {
        if (mActiveView != null)
        {
            mActiveView.MoveToPlayer();
        }
    }

    public void OnTopOfPageClick()
    {
        if (mActiveView != null)
        {
            mActiveView.MoveToTopOfLeaderboard();
        }
    }


    public void OnPageDownClick()
    {
        if( mActiveView != null)
        {
            // true flips a page down and false flips a page up.
            mActiveView.FlipPageNow( true );
        }
    }
    //------------------------------------------------------------------------------

    public void OnPageUpClick()
    {
        if ( mActiveView != null )
        {
            mActiveView.FlipPageNow( false );
        }
    }

    //------------------------------------------------------------------------------
    public void OnShowPlatformAchievements()
    {
        log.Info("OnShowPlatformAchievements");
        var platformComms = RootView.Inst.PlatformComms;
        if ( platformComms != null )
        {
            // Players whose primary login is not Google get the link-to-Google dialog, which is
            // given ShowLeaderboardWindow to open afterwards.
            if (GameLoginController.Inst.PrimaryLoginType != AuthPlatform.AUTH_GOOGLE)
            {
                GameEventManager.Inst.ShowLinkToGoogleDialog(platformComms.ShowLeaderboardWindow);
            }
            else {
                platformComms.ShowLeaderboardWindow();
            }
        }
    }

    private void OnLocateClick( LeaderboardRowController row )
    {
        log.Info("OnLocateClick");
        var context = row.CurrentContext;
        int valid;
        string id;
        // Acts only on rows marked valid with a non-empty id. It locates the base, then closes
        // this dialog and the PlayerSettings dialog.
        if( context.TryGetValue( "valid", out valid ) && context.TryGetValue( "id", out id ) )
        {
            if( valid == 1 && !string.IsNullOrEmpty(id) )
            {
                RootView.Inst.BaseComms.LocatePlayerBaseById( id );
                Close();
                UIManager.Inst.CloseDialogWithTag( "PlayerSettings" );
            }
        }
    }

    private void OnBragClick( LeaderboardRowController row )
    {
        log.Info("OnBragClick");
      int isPlayer = 0;

      // Bragging needs platform support, at least one brag message on the active view and a row
      // marked as the player's own.
      if (RootView.Inst.PlatformComms.CanBrag && mActiveView != null && mActiveView.GetBragMessages != null && mActiveView.GetBragMessages.Length > 0 &&
          row.CurrentContext.TryGetValue( "isPlayer", out isPlayer ) && isPlayer == 1 )
      {
          LeaderboardViewController.BragMessageData[] bragMessages = mActiveView.GetBragMessages;
          int index = UnityEngine.Random.Range( 0, bragMessages.Length );
          LeaderboardViewController.BragMessageData message = bragMessages[ index ];
          // The key is dialog.bragMessages.<MessageId>; a missing entry logs an error and aborts
          // the brag.
          string messageLocKey = Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append( "dialog.bragMessages" ).Append( "." ).Append( message.MessageId ).ToString();
          Context messageContext = Context.Root.Exists( messageLocKey ) as Context;
          if( messageContext == null )
          {
              log.Error( "Unable to find brag message: ", message.MessageId );
              return;
          }

          string imagePath = messageContext.Process( "[image]" );
          // Falls back to a random brag0.jpg to brag4.jpg when the entry asks for random or the
          // image token comes back unprocessed.
          if( imagePath == "random" ||  imagePath == "[image]" )
          {
              imagePath = Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append( "images/feeddialog/" ).Append( "brag" ).Append(UnityEngine.Random.Range(0, MAX_BRAG_IMG_NUMBER)).Append( ".jpg" ).ToString();
          }

          // Message and title are processed against the row's context, so row values can fill the
          // text.
          string messageString = row.CurrentContext.Process(Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("[/").Append(messageLocKey).Append(".message]").ToString());
          string titleString = row.CurrentContext.Process(Lib.Core.Utils.StringUtil.EmptyStringBuilder.Append("[/").Append(messageLocKey).Append(".title]").ToString());
          RootView.Inst.PlatformComms.Brag(message.Ident, messageString, titleString, imagePath, "leaderboards");
      }
    }

    private void OnInfoClick( LeaderboardRowController row )
    {
        log.Info("OnInfoClick");
        Context context = row.CurrentContext;
        int valid;
        string id;
        if( context.TryGetValue( "valid", out valid ) && context.TryGetValue( "allianceId", out id ) )
        {
            if( valid == 1 && !string.IsNullOrEmpty(id ))
            {
                // Opens the alliance popup with RemoveInvite as its string callback.
                GameEventManager.Inst.AddAllianceInfoPopup( id, Call<string>.Make( new Delegate<string>( RemoveInvite ) ), null, false );
            }
        }
    }
    
    private void OnPlayerInfoClick(LeaderboardRowController row)
    {
        Context context = row.CurrentContext;
        // A missing valid or id falls back to 0 or an empty string, so rows without a valid flag
        // open nothing.
        int valid = context.GetValueOrElse("valid", 0); 
        string id;
        if(valid == 1)
        {
            id = context.GetValueOrElse("id", string.Empty);
            GameEventManager.Inst.SpawnPlayerInfoPopup(id, null, string.Empty);
        }
    }

    //------------------------------------------------------------------------------

    private void RemoveInvite( string inviteId )
    {
        // Disposes the invite object with that id if one exists.
        BaseAllianceInviteController invite = RootView.Inst.BaseControl.FindObj<BaseAllianceInviteController>( inviteId );
        
        if( invite != null )
            invite.Dispose();
    }

    //------------------------------------------------------------------------------

    public void HideAlliances()
    {
        // Leaves the alliance tab for the initial tab; other tabs are left alone.
        if( mActiveView != null && mActiveView.GetViewType() == LeaderboardViewController.LeaderboardViewType.Alliance )
        {
            TabController.SetTab( InitialView );
        }
    }

    public void ChangeTab( string tab )
    {
        TabController.SetTab( tab );
    }
}
