/*
 * Drives a page that lists login platforms and lets the player link a new one or switch the
 * primary login to an already linked one. On Awake it asks the framework comms for a platform
 * list, parses the JSON reply into AuthPlatform values, and writes a status into each
 * inspector-configured entry. UpdateAllAccountItems then shows or hides each row, initialises its
 * item controller and hooks its click event. A click either logs in with that platform and reloads
 * the game, or queues a linking dialog whose completion hides the rows and repeats the request.
 * The serialized entry array is the state shared by all these steps.
 */
using System.Collections.Generic;
using Game.Comms.Framework;
using Game.Entity;
using Lib.Core;
using Lib.Core.Components;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.UIManagement;
using Lib.Core.Process;

using com.belvora.net.proto;
using Game.Accounts;
using UnityEngine;

namespace Game.UIControllers.AccountLinking
{
  public class AccountManagementPageController : TaldevexBehaviour
  {
    private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(AccountManagementPageController));

    /// <summary>
    /// Per-row state. INVALID hides the row; a click acts only on LINKED_NOT_PRIMARY (switch login)
    /// and NOT_LINKED (open linking). The other states are shown, but clicking them does nothing.
    /// </summary>
    public enum AccountStatus
    {
      INVALID,
      LINKED_NOT_PRIMARY,
      LINKED_PRIMARY,
      LINKED_DISABLED,
      NOT_LINKED
    }

    /// <summary>
    /// One entry per platform row, set in the inspector. At runtime the callbacks write each
    /// entry's status and cache its controller here.
    /// </summary>
    [SerializeField]
    AccountTypeProperties[] AccountItemGameObjects;

    [SerializeField]
    TableRepositionComponent AccountItemTableRepositionComponent;

    /// <summary>
    /// Pairs a platform with its row object, its cached item controller and the status computed for
    /// it.
    /// </summary>
    [System.Serializable]
    class AccountTypeProperties : SyviTia
    {
      public AuthPlatform socialNetwork = AuthPlatform.AUTH_PLATFORM_WEB;
      public bool disableWhenLinked;
      public GameObject gameobject;
      public AccountStatus status;
      public AccountTypeItemController controller;
    }

    /// <summary>
    /// If RootView or its comms are missing, no request is sent and the rows keep their inspector
    /// state.
    /// </summary>
    void Awake()
    {
      GetValidNetworksToLink(Call<FrameworkResponse>.Make(OnReceiveValidNetworksToLink));
    }

    protected override void OnTaldevexDestroy()
    {
      base.OnTaldevexDestroy();

      // Controllers are cached only once UpdateAllAccountItems has run, so entries that were never
      // shown have a null controller and are skipped.
      foreach (AccountTypeProperties Account in AccountItemGameObjects)
      {
        if (Account.controller != null)
        {
          Account.controller.ButtonClickListener -= OnAccountItemClicked;
        }
      }
    }

    #region Comms
    public void GetCurrentlyLinkedNetworks(Call<FrameworkResponse> callback)
    {
      log.Info("GetCurrentlyLinkedNetworks");
      // With no RootView, the call is dropped and the callback never runs.
      if (Singleton<RootView>.Inst != null)
      {
          Singleton<RootView>.Inst.FrameworkComms.GetActiveLinks(callback);
      }
    }

    public void GetValidNetworksToLink(Call<FrameworkResponse> callback)
    {
      log.Info("GetValidNetworksToLink");
      if (Singleton<RootView>.Inst != null && Singleton<RootView>.Inst.FrameworkComms != null)
      {
          Singleton<RootView>.Inst.FrameworkComms.GetValidLinks(callback);
      }
    }
    #endregion

    #region UI
    /// <summary>
    /// The handler is removed before refreshing, so a later finish from the same dialog does not
    /// trigger a second refresh. Rows are hidden first so stale states are not shown while the new
    /// request is pending.
    /// </summary>
    void OnAccountLinkComplete(AccountPageLinkingDialogController controller)
    {
      controller.OnAccountLinkFinished -= OnAccountLinkComplete;
      HideAllNetworks();
      GetValidNetworksToLink(Call<FrameworkResponse>.Make(OnReceiveValidNetworksToLink));
    }

    void HideAllNetworks()
    {
      foreach (AccountTypeProperties Account in AccountItemGameObjects)
      {
        if (Account.gameobject != null)
        {
          Account.gameobject.SetActive(false);
        }
      }
    }

    void UpdateAllAccountItems()
    {
      {
        foreach (AccountTypeProperties Account in AccountItemGameObjects)
        {
          // Entries with no row object are ignored entirely.
          if (Account.gameobject == null)
          {
            continue;
          }

          if (Account.controller == null)
          {
            // The controller is looked up once and cached on the entry. A row without the
            // component logs an error and is skipped, so it is neither shown nor hidden.
            Account.controller = Account.gameobject.GetComponent<AccountTypeItemController>();
            if (Account.controller == null)
            {
              log.Error("UpdateAllAccountItems: No AccountTypeItemController found on AccountTypeProperties GameObject");
              continue;
            }
          }

          if (Account.status == AccountStatus.INVALID)
          {
            Account.gameobject.SetActive(false);
          }
          else
          {
            Account.controller.Init(Account.socialNetwork, Account.status);
            Account.gameobject.SetActive(true);
            // Removing and then adding keeps exactly one subscription even though this method runs
            // after every refresh. In C#, removing a handler that was never added is a no-op.
            Account.controller.ButtonClickListener -= OnAccountItemClicked;
            Account.controller.ButtonClickListener += OnAccountItemClicked;
          }            

        }

        // Repositioning runs after every activation change, so the table lays out only the rows
        // that are now visible.
        if (AccountItemTableRepositionComponent != null)
        {
          AccountItemTableRepositionComponent.Reposition();
        }
      }
    }

    void OnAccountItemClicked(AccountTypeItemController controller)
    {
      log.Info("Account Item Pressed. Network: ", controller.Network, ", State: ", controller.State);
      
      if (controller.State == AccountStatus.LINKED_NOT_PRIMARY)
      {
        SwitchToOtherAccount(controller.Network);
      }
      else if (controller.State == AccountStatus.NOT_LINKED)
      {
        SpawnAccountLinking(controller.Network);
      }
    }

    #endregion

    #region Account Linking
    void SpawnAccountLinking(AuthPlatform network)
    {
      log.Info("SpawnAccountLinking");

      // The analytics funnel stage is recorded before the dialog is queued, so it is counted even
      // if the dialog never loads.
      AccountLinkingAnalytics.LogFunnelStage_OpenDialog();

      // The network is bound into the callback, so OnAccountLinkingDialogLoaded receives it
      // alongside the loaded dialog object.
      UIManager.Inst.QueueDialog(
          "Account Linking",
          "GameAssets/UI/Prefabs/Desktop/AccountLinking/AccountPageLinkingDialog.prefab",
          Call<GameObject>.Make(OnAccountLinkingDialogLoaded, network));
    }

    public void OnAccountLinkingDialogLoaded(GameObject go, AuthPlatform network)
    {
      log.Info("OnAccountLinkingDialogLoaded");
      
      AccountPageLinkingDialogController controller = go.GetComponent<AccountPageLinkingDialogController>();

      controller.Init(network);
      // Balanced by the removal in OnAccountLinkComplete.
      controller.OnAccountLinkFinished += OnAccountLinkComplete;
    }
    #endregion

    #region Switch Accounts
    void SwitchToOtherAccount(AuthPlatform network)
    {
      log.Info("SwitchToOtherAccount: ", network);
      // Instead of logging out & back into an account we don't need to, we simply
      // call login on the other account so we can get the login data that the server returns,
      // and then force a reload of the game.
      UserAccountManager.Inst.Login(network, OnUserLoggedInReadyForReload);
    }

    void OnUserLoggedInReadyForReload(UserAccountManager.LoginData data, UserAccountManager.LoginResult result)
    {
      // The preference is saved before the reload, so the restarted game uses the new primary
      // login. A failed login only logs and leaves the page as it is.
      if (result == UserAccountManager.LoginResult.Success)
      {
        GameLoginController.Inst.PrimaryLoginType = data.socialNetwork;
        GameLoginController.Inst.SaveLoginPreference();

        Game.Inst.ReloadGame("Switched " + data.socialNetwork + " to Primary Login Type");
      }
      else
      {
        log.Info("OnUserLoggedInReadyForReload failed");
      }
    }

    void OnRemoteAccountLoggedIn(UserAccountManager.LoginData data, UserAccountManager.LoginResult result)
    {
      log.Info("OnRemoteAccountLoggedIn. Account: ", data.socialNetwork, ", successful: ", result);

      // This account has been used to log in, so log out of it
      log.Info("Spawn Account Linking");
      // Logs out of the returned platform whatever the result was; the result is only logged.
      UserAccountManager.Inst.LogoutOfAccountType(data.socialNetwork);
    }
    #endregion

    #region Framework Callbacks

    void OnReceiveCurrentlyLinkedNetworks(FrameworkResponse response)
    {
      if (response.Successful)
      {
        log.Info("OnReceiveCurrentlyLinkedNetworks. FrameworkResponse Successful. data: ", response.Data);

        List<AuthPlatform> activeLinks = ParseFrameworkNetworkList("activeLinks", response.Data);

        // Precedence for each entry is: disabled platform, then the current primary login, then
        // membership in the active links list. For example, a non-disabled, non-primary platform
        // found in the list with disableWhenLinked false becomes LINKED_NOT_PRIMARY.
        foreach (AccountTypeProperties Account in AccountItemGameObjects)
        {
          // make sure network is not disabled
          if (UserAccountManager.Inst.IsNetworkDisabled(Account.socialNetwork))
          {
            Account.status = AccountStatus.INVALID;
          }
          // is network the primary account? 
          else if (Account.socialNetwork == GameLoginController.Inst.PrimaryLoginType)
          {
            Account.status = AccountStatus.LINKED_PRIMARY;
          }
          else
          {
            bool found = false;

            // The scan does not stop at a match, so duplicates in the list give the same result.
            for (int linkNetwork = 0; linkNetwork < activeLinks.Count; linkNetwork++)
            {
              if (Account.socialNetwork == activeLinks[linkNetwork])
              {
                found = true;
              }
            }

            if (found)
            {
              if (Account.disableWhenLinked)
              {
                // Some linked accounts are disabled (such as Google accounts)
                Account.status = AccountStatus.LINKED_DISABLED;
              }
              else
              {
                // Account is linked but not primary, display switch ability option
                Account.status = AccountStatus.LINKED_NOT_PRIMARY;
              }
            }
            else
            {
              // Account is not linked, display link me option
              Account.status = AccountStatus.NOT_LINKED;
            }
          }

          log.Info("Account: ", Account.socialNetwork, " State:", Account.status);
        }

        UpdateAllAccountItems();
      }
      else
      {
        log.Error("OnReceiveCurrentlyLinkedNetworks FrameworkResponse returned Unsuccessful");
      }
    }

    void OnReceiveValidNetworksToLink(FrameworkResponse response)
    {
      if (response.Successful)
      {
        log.Info("OnReceiveValidNetworksToLink. FrameworkResponse Successful. data: ", response.Data);

        List<AuthPlatform> activeLinks = ParseFrameworkNetworkList("validLinks", response.Data);

        // Here the list holds platforms that can still be linked. An entry found in it becomes
        // NOT_LINKED; an entry not found becomes LINKED_DISABLED or LINKED_NOT_PRIMARY, depending
        // on disableWhenLinked.
        foreach (AccountTypeProperties Account in AccountItemGameObjects)
        {
          // make sure network is not disabled
          if (!Config.Inst.ALLOW_ACCOUNT_LINKING || UserAccountManager.Inst.IsNetworkDisabled(Account.socialNetwork))
          {
            Account.status = AccountStatus.INVALID;
          }
          // is network the primary account? 
          else if (Account.socialNetwork == GameLoginController.Inst.PrimaryLoginType)
          {
              Account.status = AccountStatus.LINKED_PRIMARY;
          }
          else
          {
            bool found = false;

            for (int linkNetwork = 0; linkNetwork < activeLinks.Count; linkNetwork++)
            {
              if (Account.socialNetwork == activeLinks[linkNetwork])
              {
                found = true;
              }
            }

            if (found)
            {
              // Account is not linked, display link me option
              Account.status = AccountStatus.NOT_LINKED;
            }
            else if (Account.disableWhenLinked)
            {
              // Some linked accounts are disabled (such as Google accounts)
              Account.status = AccountStatus.LINKED_DISABLED;
            }
            else
            {
              // Account is linked but not primary, display switch ability option
              Account.status = AccountStatus.LINKED_NOT_PRIMARY;
            }
          }

          log.Info("Account: ", Account.socialNetwork, " State:", Account.status);
        }

        UpdateAllAccountItems();
      }
      else
      {
        log.Error("OnReceiveValidNetworksToLink FrameworkResponse returned Unsuccessful");
      }
    }

    /// <summary>
    /// Reads the array stored under key in a JSON object and converts each entry to an
    /// AuthPlatform. Any structural problem gives an empty list. For example,
    /// {"validLinks":["a",""]} with key "validLinks" yields one platform, because the empty string
    /// is skipped.
    /// </summary>
    static public List<AuthPlatform> ParseFrameworkNetworkList(string key, string data)
    {
      log.Info("ParseFrameworkNetworkList - ", data);

      List<AuthPlatform> platforms = new List<AuthPlatform>();

      Dictionary<string, object> mapping = MiniJSON.Json.Deserialize(data) as Dictionary<string, object>;
      if (mapping != null)
      {
        object validLinksObject;
        // A missing key or a null value is reported remotely and returns the empty list, leaving
        // callers to mark every non-primary row from an empty list.
        if (!mapping.TryGetValue(key, out validLinksObject) || validLinksObject == null)
        {
          log.Remote("CRITICAL.AccountManagement.ValidateLinks", "Could not get validLinks from json");
          return platforms;
        }

        DebugUtils.Assert(validLinksObject is List<object>, "Unexpected type for ", key, ": ", validLinksObject == null ? "null" : validLinksObject.GetType().FullName);
        // A plain cast, so a non-array value throws InvalidCastException here whatever the assert
        // did.
        List<object> networksObjectList = (List<object>)validLinksObject;
        
        {
          // Each element is cast to string, so a non-string element throws InvalidCastException. A
          // null element passes the cast and is skipped by the check below.
          foreach (string network in networksObjectList)
          {
            if (string.IsNullOrEmpty(network))
            {
              log.Remote("InvalidData.AccountManagement", "OnReceiveValidNetworksToLink: validLinks contains empty string as network");
              continue;
            }

            // The string-to-platform mapping belongs to UserAccountManager; unknown strings get
            // whatever value it returns.
            AuthPlatform platform = UserAccountManager.FrameworkStringToAuthPlatform(network);
            log.Info("Found network - ", platform, ". Adding to list");
            platforms.Add(platform);
          }
        }
      }
      else
      {
        log.Remote("CRITICAL.AccountManager.ParseJSON", "OnReceiveValidNetworksToLink - JSON data is null");
      }

      log.Info("Found ", platforms.Count, " networks in list");
      return platforms;
    }

    // Used for testing
    protected void LOCAL_FAKE_GetCurrentlyLinkedNetworks()
    {
      // Feeds a fixed successful reply straight into the callback, so the status logic can be
      // exercised without any comms round trip.
      FrameworkResponse response = new FrameworkResponse();
      response.Data = "{\"activeLinks\":[\"fbid\",\"kxid\"]}";
      response.Successful = true;
      OnReceiveCurrentlyLinkedNetworks(response);
    }

    protected void LOCAL_FAKE_GetValidNetworksToLink()
    {
      FrameworkResponse response = new FrameworkResponse();
      response.Data = "{\"validLinks\":[\"fbid\",\"kxid\"]}";
      response.Successful = true;
      OnReceiveValidNetworksToLink(response);
    }
    #endregion

    #region UI Events

    /// <summary>
    /// Opens the URL from Config through the web service.
    /// </summary>
    public void OnLicenseAgreementClicked()
    {
      Services.Inst.WebService.SpawnExternalUrl(Config.Inst.LICENSE_AGREEMENT_URL);
    }
    #endregion

  }
}
