/*
 * Shows a battle report dialog built from a BattleReportInitData. InitDialog writes the battle
 * result descriptor into the shared "dialog.battleResult" context, chooses a loot state, shows or
 * hides the replay and brag buttons, and plays one sound per star the local user earned. Every
 * other handler reads mInitData or mContext, so InitDialog must run first. For AI battles the loot
 * state starts at Scanning and RootView is handed this dialog for a loot check; a later AddLoot
 * call switches the state to Found. Close dismisses an open player breakdown popup before it
 * closes the dialog, and destroying the dialog clears its context data.
 */
using Game;
using Game.Controllers.Base;
using Game.Descriptor;
using Game.Entity;
using Game.UIControllers;
using Game.UIControllers.BattleReportDialog.InitData;
using Game.UIControllers.Common.MultiStateButton;
using Lib.Core.Logging;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;
using DialogController = Lib.Engine.UIManagement.DialogController;

public class BattleReportDialogController : DialogController, IPropertyInitialisableDialog<BattleReportInitData> {
    private const string LOOT_STATE = "lootState";
    private const string BATTLE_RESULT_CONTEXT = "dialog.battleResult";
    private const string LOOT_PATH = "loot";
    [SerializeField]
    [HeaderAttribute("Buttons")]
    private MultiStateButton m_BragButton;

    [SerializeField]
    private MultiStateButton m_ViewSurveillanceButton;

    [SerializeField]
    private MultiStateButton m_ShareSurveillanceButton;

    [SerializeField]
    [HeaderAttribute("Info Popup")]
    private ContextPathComponent m_PlayerBreakdownRootPath;
    /// <summary>
    /// Stored in the context as its int value under "lootState", so the UI bound to that key sees 0
    /// to 3 rather than enum names.
    /// </summary>
    private enum LootState : int {
        NoLoot = 0,
        Scanning = 1,
        Found = 2,
        Medals = 3,
    }

    private BattleReportInitData mInitData;
    private Context mContext;
    /// <summary>
    /// Extra delay for the sound of the first, second and third star, indexed by star position.
    /// </summary>
    private int[] mSoundStarDelays = new int[3] { 1050, 1300, 1550 };

    /// <summary>
    /// Reads through mInitData, so it throws a NullReferenceException if used before InitDialog has
    /// run.
    /// </summary>
    public string BattleId {
        get { return mInitData.BattleResultDescriptor.BattleID; }
    }

    public void InitDialog(BattleReportInitData data) {
        mInitData = data;

        // The context is fetched before the descriptor writes into it, and it is cleared again in
        // OnTaldevexDestroy so a later report starts from empty data.
        mContext = Context.Root.Get(BATTLE_RESULT_CONTEXT);
        mInitData.BattleResultDescriptor.WriteToContext(BATTLE_RESULT_CONTEXT, mContext, mInitData.BattleResultController);


        // Chooses the loot state in order: an AI battle gives Scanning, a battle that is not AI
        // and not isFvF gives Medals, and anything else gives NoLoot.
        if(mInitData.BattleResultDescriptor.HasAI) {
            mContext[LOOT_STATE] = (int)LootState.Scanning;
            Singleton<RootView>.Inst.PerformBattleLogLootCheck(this);
        } else if(!mInitData.BattleResultDescriptor.isFvF) {
            mContext[LOOT_STATE] = (int)LootState.Medals;
        } else {
            mContext[LOOT_STATE] = (int)LootState.NoLoot;
        }

        gameObject.SetContext(BATTLE_RESULT_CONTEXT);
        // A replay id that is null, empty or the literal "0" counts as no replay, and both
        // surveillance buttons are hidden.
        bool hasReplay = !string.IsNullOrEmpty(mInitData.BattleResultDescriptor.replayId) &&
                         mInitData.BattleResultDescriptor.replayId != "0";
        if(m_ViewSurveillanceButton != null) {
            m_ViewSurveillanceButton.gameObject.SetActive(hasReplay);
        }
        if(m_ShareSurveillanceButton != null) {
            m_ShareSurveillanceButton.gameObject.SetActive(hasReplay);
        }

        // The brag button is only ever hidden here, never shown, so it keeps its prefab state
        // unless the platform cannot brag or the battle involved AI.
        if(m_BragButton != null && (!Singleton<RootView>.Inst.PlatformComms.CanBrag || mInitData.BattleResultDescriptor.HasAI)) {
            m_BragButton.gameObject.SetActive(false);
        }

        PlayStarAudio();
    }

    public override void Close() {
        // While the breakdown popup is open, the first Close only hides the popup, and a second
        // Close is needed to close the dialog.
        if(m_PlayerBreakdownRootPath.gameObject.activeSelf) {
            HidePlayerBreakdownPopup();
        } else {
            base.Close();
        }
    }

    protected override void OnTaldevexDestroy() {
        Context.Root.ClearData(BATTLE_RESULT_CONTEXT);
        base.OnTaldevexDestroy();
    }

    /// <summary>
    /// Plays one star sound per entry in the local player's stars array. The player is found by
    /// comparing each player id, as a string, with the configured user id, and the loop stops at
    /// the first match. For example, two stars play sounds with delays of 1050 and 1300.
    /// </summary>
    private void PlayStarAudio() {
        // We need to find the results for the player
        int numPlayers = mInitData.BattleResultDescriptor.players.Length;
        for(int i = 0; i < numPlayers; i++) {
            // Get the player result
            BattleResultDescr.PlayerResult pResult = mInitData.BattleResultDescriptor.players[i];
            if(pResult.id.ToString() == Singleton<Config>.Inst.USER_ID && pResult.stars != null) {
                for(int s = 0; s < pResult.stars.Length; s++) {
                    var si = Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibattleresultstar");
                    si.DelayIncrease = mSoundStarDelays[s];

                    Singleton<AudioEngine>.Inst.Play(si);
                }
                break;
            }
        }
    }

    /// <summary>
    /// The item and number arguments are not used. Only the controller's "type.type" value is read.
    /// A null or disposed controller leaves the loot state unchanged.
    /// </summary>
    public void AddLoot(string item, int number, BlueprintController controller) {
        if(controller == null || controller.IsDisposed) {
            return;
        }

        string type = controller.CurrentContext.GetValueOrElse("type.type", string.Empty);

        // Points the loot path at the object entry for the type; for example, type "abc" gives
        // ">/objects.abc".
        mContext[LOOT_PATH] = ">/objects." + type;
        mContext[LOOT_STATE] = (int)LootState.Found;
    }

    public void OnViewSurveillanceButtonPress() {
        Singleton<RootView>.Inst.RequestCombatReplayView(mInitData.BattleResultDescriptor.replayId, true);

        Close();
    }

    public void OnShareSurveillanceButtonPress() {
        // Builds the key "dialog.battleResult.enemy.name", and "x" is used when that key has no
        // value.
        string enemyNameKey = StringUtil.EmptyStringBuilder.Append(BATTLE_RESULT_CONTEXT).Append(".").Append("enemy").Append(".name").ToString();

        string name = StringUtil.FormatPlayerName(Context.Root.GetValueOrElse(enemyNameKey, "x"), string.Empty);
        Singleton<RootView>.Inst.ChatController.SendBattleReplay(name, mInitData.BattleResultDescriptor.replayId);
    }

    public void OnBragButtonPress() {
        Context battleResultContext = Context.Root.Get(BATTLE_RESULT_CONTEXT);
        mInitData.BattleResultDescriptor.GenerateBragMessage(battleResultContext, this.gameObject);
    }

    public void OnPlayerInfoPress(GameObject obj) {
        string contextPath = obj.GetContextPath();

        ShowPlayerBreakdownPopup(contextPath);
    }

    private void ShowPlayerBreakdownPopup(string contextPath) {
        // Prefixes "/" to the row's context path before handing it to the popup's path component.
        m_PlayerBreakdownRootPath.Path = "/" + contextPath;
        m_PlayerBreakdownRootPath.gameObject.SetActive(true);
    }

    private void HidePlayerBreakdownPopup() {
        m_PlayerBreakdownRootPath.gameObject.SetActive(false);
    }

    public void OnPlayerInfoPopupPress() {
        // Reads the id of the player whose row opened the breakdown popup, through the path
        // component's full context path.
        Context playerBreakdownContext = Context.Root.Get(m_PlayerBreakdownRootPath.FullContextPath);

        int playerId = playerBreakdownContext.GetValueOrElse("id", 0);
        // A missing id defaults to 0 and is skipped; only ids above 1000 open the player info
        // popup.
        if(playerId > 1000) {
            Singleton<GameEventManager>.Inst.SpawnPlayerInfoPopup(playerId.ToString(), null, string.Empty);
        }
    }
}
