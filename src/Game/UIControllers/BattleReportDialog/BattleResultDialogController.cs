/*
 * Shows a battle result dialog from a BattleResultDescr. Init passes null to FollowFleet, writes
 * the result into the "dialog.battleResult" context, sets up the surveillance and locate buttons,
 * fills the player and enemy detail panels, plays star sounds and removes the brag button where
 * bragging is not allowed. A callback given through SetPointsCallback runs once, on Close or
 * CloseAll, unless the game has quit. AddLoot switches the salvage area between a blueprint sprite
 * and a formation map and then plays the salvage tween.
 */
using System;
using Game.Controllers.Base;
using Game.Controllers.Managers;
using Game.Descriptor;
using Game.Entity;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.FleetFormation.Components;
using Game.UIControllers.BattleReportDialog.Components;
using Game.UIControllers.ShipFactory.Components;
using Lib.Core;
using Lib.Core.Utils;
using Lib.Engine.Audio;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using UnityEngine;
using DialogController = Lib.Engine.UIManagement.DialogController;

namespace Game.UIControllers.BattleReportDialog {
    public class BattleResultDialogController : DialogController {
        /// <summary>
        /// Exposes the brag message entries set in the inspector.
        /// </summary>
        public BattleResultDialogController.BragMessageData[] GetBragMessages {
            get { return this.BragMessages; }
        }

        public const string BATTLE_RESULT_CONTEXT = "dialog.battleResult";

        [SerializeField]

        private MultiStateButton ViewSurvellanceButton;
        [SerializeField]

        private MultiStateButton LocateEnemyButton;
        [SerializeField]
        private PlayerBattleResultDetails PlayerDetails;
        [SerializeField]
        private PlayerBattleResultDetails EnemyDetails;
        
        [SerializeField]
        private UITexture mBlueprintSprite;
        [SerializeField]
        private FormationPositionMap mFormationMap;
        [SerializeField]
        private BragMessageData[] BragMessages;

        [SerializeField]
        private UIPlayTween SalvageTween;
        [SerializeField]
        private GameObject BlueprintAnimation;
        [SerializeField]
        private ContextPathComponent BlueprintPath;
        [SerializeField]
        private ContextLabelComponent BlueprintLabel;
        [SerializeField]
        private UIWidget mBragButton;
        private string mBattleId;

        private BattleResultDescr mBattleResult;
        /// <summary>
        /// Set by SetPointsCallback and run by whichever of Close or CloseAll comes first, then
        /// cleared.
        /// </summary>
        private Lib.Core.Process.Call mPointsCallback;

        /// <summary>
        /// Extra delay for each star sound, indexed by star position: 750, 1000 and 1250 for stars
        /// one to three.
        /// </summary>
        private int[] mSoundStarDelays = new[] { 750, 1000, 1250 };

        public string BattleId {
            get { return mBattleId; }
            set { mBattleId = value; }
        }

        public void SetPointsCallback(Lib.Core.Process.Call callback) {
            mPointsCallback = callback;
        }

        /// <summary>
        /// The optional controller is passed straight to WriteToContext, so null is allowed.
        /// </summary>
        public void Init(BattleResultDescr br, BattleResultController controller = null) {
            FleetManager.Inst.FollowFleet(null);
            this.mBattleResult = br;

            mBattleResult.WriteToContext(BATTLE_RESULT_CONTEXT, Context.Root.Get(BATTLE_RESULT_CONTEXT), controller);

            this.gameObject.SetContext(BATTLE_RESULT_CONTEXT);

            this.mBattleId = mBattleResult.BattleID;
            // Any non-empty replay id shows the surveillance button.
            bool hasReplay = !string.IsNullOrEmpty(mBattleResult.replayId);
            if (this.ViewSurvellanceButton != null) {
                ViewSurvellanceButton.gameObject.SetActive(hasReplay);
            }

            bool hasAI = mBattleResult.HasAI;
            if (LocateEnemyButton != null) {
                // Locating the enemy is disabled for battles that involved AI.
                this.LocateEnemyButton.ButtonEnabled = !hasAI;
            }

            // int.Parse throws a FormatException if the configured user id is not numeric, so Init
            // fails before the detail panels are filled.
            int localUserId = int.Parse(Config.Inst.USER_ID);

            // The player whose id equals the local id goes to PlayerDetails under "player". Every
            // other player is passed to EnemyDetails under "enemy" in turn, so with several
            // opponents EnemyDetails.Init runs once per opponent.
            for (int i = 0, cnt = mBattleResult.players.Length; i < cnt; i++) {
                if (mBattleResult.players[i].id == localUserId) {
                    if (this.PlayerDetails != null) {
                        PlayerDetails.Init(mBattleResult.players[i], "player");
                    }
                } else {
                    if (this.EnemyDetails != null) {
                        EnemyDetails.Init(mBattleResult.players[i], "enemy");
                    }
                }
            }

            // Finds the local player by string id and plays one star sound per star with growing
            // delays; for example, three stars play at 750, 1000 and 1250.
            for (int i = 0, cnt = mBattleResult.players.Length; i < cnt; i++) {
                if (mBattleResult.players[i].id.ToString() == Config.Inst.USER_ID &&
                    mBattleResult.players[i].stars != null) {
                    for (int s = 0; s < mBattleResult.players[i].stars.Length; s++) {
                        var si = Singleton<AudioEngine>.Inst.GetSoundFromBankName("uibattleresultstar");
                        si.DelayIncrease = mSoundStarDelays[s];

                        Singleton<AudioEngine>.Inst.Play(si);
                    }

                    break;
                }
            }

            // The brag button is destroyed rather than hidden when the platform cannot brag or the
            // battle involved AI.
            if (mBragButton != null && (!Singleton<RootView>.Inst.PlatformComms.CanBrag || br.HasAI)) {
                NGUITools.Destroy(mBragButton.gameObject);
            }
        }

        public override void Close() {
            base.Close();
            // The callback runs after base.Close and is then nulled, so calling both Close and
            // CloseAll runs it only once.
            if (mPointsCallback != null && !Game.GameHasQuit) {
                mPointsCallback.Process();
                mPointsCallback = null;
            }
        }

        public override void CloseAll() {
            base.CloseAll();
            if (mPointsCallback != null && !Game.GameHasQuit) {
                mPointsCallback.Process();
                mPointsCallback = null;
            }
        }

        public void OnViewSurveillanceButton() {
            Singleton<RootView>.Inst.RequestCombatReplayView(mBattleResult.replayId, true);

            Close();
        }

        public void OnShareSurveillanceButton() {
            string enemyNameKey = StringUtil.EmptyStringBuilder.Append(BATTLE_RESULT_CONTEXT).Append(".").Append("enemy").Append(".name").ToString();

            string name = Context.Root.GetValueOrElse(enemyNameKey, "x");
            Singleton<RootView>.Inst.ChatController.SendBattleReplay(name, mBattleResult.replayId);
        }

        /// <summary>
        /// Locates the base of the first player whose id differs from the local id, then closes the
        /// bookmarks panel and this dialog even if no such player was found.
        /// </summary>
        public void OnLocateEnemyButton() {
            int localUserId = int.Parse(Config.Inst.USER_ID);

            for (int i = 0, cnt = mBattleResult.players.Length; i < cnt; i++) {
                if (mBattleResult.players[i].id != localUserId) {
                    Singleton<RootView>.Inst.BaseComms.LocatePlayerBaseById(mBattleResult.players[i].id.ToString());

                    break;
                }
            }

            Singleton<RootView>.Inst.CloseBookmarksPanel();
            Close();
        }

        public void OnBragButton() {
            Context battleResultContext = Context.Root.Get(BATTLE_RESULT_CONTEXT);
            mBattleResult.GenerateBragMessage(battleResultContext, this.gameObject);
        }

        [System.Serializable]
        public class BragMessageData : SyviTia {
            public string Ident;
            public string MessageId;
        }

        /// <summary>
        /// Reads the completed item's type and tag from the controller, and returns early for a
        /// null or disposed controller. The item and number arguments are not used.
        /// </summary>
        public void AddLoot(string item, int number, BlueprintController controller) {
            if (controller == null || controller.IsDisposed) {
                return;
            }

            string type = controller.CurrentContext.GetValueOrElse("type.completedItem.type", string.Empty);
            string tag = controller.CurrentContext.GetValueOrElse("type.completedItem.tag", string.Empty);

            // A tag of exactly "Formation" shows the formation map; any other tag shows the
            // blueprint sprite.
            bool isFormation = tag == "Formation";

            // The blueprint animation is always turned off before the loot is shown.
            NGUITools.SetActive(BlueprintAnimation, false);
                
            if (mBlueprintSprite != null) {
                NGUITools.SetActive(mBlueprintSprite.gameObject, !isFormation);
            }

            if (mFormationMap != null) {
                NGUITools.SetActive(mFormationMap.gameObject, isFormation);

                if (isFormation) {
                    // Uses "equipped" when at most one piece is missing. For example, 4 collected
                    // out of 5 pieces gives 4 >= 4, so "equipped"; 3 out of 5 gives "blueprint".
                    if (controller.NumberOfPieces >= controller.Pieces.Length - 1) {
                        mFormationMap.Init(type, "equipped", false);
                    } else {
                        mFormationMap.Init(type, "blueprint", false);
                    }
                }
            }

            // Binds the blueprint path to "/" followed by the controller's full context string
            // before the salvage tween plays.
            BlueprintPath.Path = StringUtil.EmptyStringBuilder.Append('/').Append(controller.FullContextStr).ToString();
            SalvageTween.Play(true);
        }
    }
}
