/*
 * Drives a tabbed leaderboard dialog. Init hides both board containers, writes the chosen map id
 * and a map label into the shared "/dialog.leaderboard" data context, subscribes to tab changes,
 * and then opens the requested section. Every tab change goes through HandleOnTabEnabled, which
 * shows either the top board or the targets board and tells that board which type and id to load.
 * Planet, Sector and Alliance share one board component, while AttackableTargets has its own. The
 * button handlers act on the top board, and destroying the dialog removes the tab subscription.
 */
using UnityEngine;
using Lib.Engine.UIManagement;
using Lib.Engine.Components;
using Lib.Core.Utils;
using Game.UIControllers.InfiniteLeaderboard.Components;
using Game.Entity;
using Game.Utils;


namespace Game.UIControllers.InfiniteLeaderboard
{
    public class InfiniteLeaderboardDialog : DialogController
    {
        private const string TAB_TARGETS_SECTOR = @"[/s.as_leaderboarddialog_tab_targets_sector_value]";
        private const string TAB_TARGETS_PLANET = @"[/s.as_leaderboarddialog_tab_targets_planet_value]";
        
        [SerializeField] private InfiniteLeaderboardComponent m_LeaderboardComponent;
        [SerializeField] private InfiniteLeaderboardComponent m_TargetLeaderboardComponent;
        [SerializeField] private TabControllerComponent m_TabController;
        [SerializeField] private GameObject m_TopLeaderboardContainer;
        [SerializeField] private GameObject m_TargetLeaderboardContainer;

        /// <summary>
        /// Last section handled. It starts empty, so the first tab event after Init is never
        /// skipped as a repeat.
        /// </summary>
        private string mCurrentLeaderboardSection = string.Empty;
        
        public void Init(string section)
        {
            m_TopLeaderboardContainer.SetActive(false);
            m_TargetLeaderboardContainer.SetActive(false);
            // Cleared so that calling Init again still loads the requested section, even if it is
            // the one shown before.
            mCurrentLeaderboardSection = string.Empty;

            // determine the map
            int mapId = Singleton<RootView>.Inst.HomePlanet;
            // The current view's map id replaces the home planet only when the view is a MetaView
            // with a controller and that id is 100 or more. For example, a map id of 42 keeps the
            // home planet.
            if (Singleton<RootView>.Inst.CurrentView is MetaView &&
                Singleton<RootView>.Inst.CurrentView.Controller != null &&
                Singleton<RootView>.Inst.CurrentView.Controller.MapId >= 100)
            {
                mapId = Singleton<RootView>.Inst.CurrentView.Controller.MapId;
            }
            
            // setup the context
            Lib.Engine.GameData.Context context = Lib.Engine.GameData.Context.Root.Get("/dialog.leaderboard");
            context["mapId"] = mapId;
            // The label is one of two localization keys, picked by whether this map id counts as a
            // sector map.
            context["mapName"] = MetaUtils.IsSectorMap(mapId) ? TAB_TARGETS_SECTOR : TAB_TARGETS_PLANET;
            
            RegisterEventListeners();

            // setup the leaderboards and active the appropriate section
            m_LeaderboardComponent.Init(3);
            m_TargetLeaderboardComponent.Init(0);
            // Planet is passed straight to the handler rather than through SetTab. Any other name,
            // including an unknown one, goes to the tab controller, which may raise OnTabEnabled.
            if (section == "Planet")
            {
                HandleOnTabEnabled("Planet");
            }
            else
            {
                m_TabController.SetTab(section);
            }
        }
        
        protected override void OnTaldevexDestroy()
        {
            DeregisterEventListeners();
            
            base.OnTaldevexDestroy();
        }
        
        private void RegisterEventListeners()
        {
            // Removing the handler first keeps it subscribed only once when Init runs again on the
            // same dialog.
            DeregisterEventListeners();
            
            m_TabController.OnTabEnabled += HandleOnTabEnabled;
        }
        
        private void DeregisterEventListeners()
        {
            m_TabController.OnTabEnabled -= HandleOnTabEnabled;
        }

        private void HandleOnTabEnabled(string tabName)
        {
            // Repeat events for the section already shown are ignored, so selecting the same tab
            // again does not reload its board.
            if (tabName == mCurrentLeaderboardSection)
                return;
            
            mCurrentLeaderboardSection = tabName;
            
            // A name that matches no case is still recorded as current, but it changes no board or
            // container.
            switch (tabName)
            {
                case "Planet":
                    ShowTopLeaderboard(true);
                    m_LeaderboardComponent.SetBoardType(
                        InfiniteLeaderboardComponent.LeaderboardType.Planet, 
                        Singleton<RootView>.Inst.HomePlanet, 
                        Singleton<Config>.Inst.USER_ID, 
                        -1
                    );
                    break;
                case "Sector":
                    ShowTopLeaderboard(true);
                    m_LeaderboardComponent.SetBoardType(
                        InfiniteLeaderboardComponent.LeaderboardType.Sector, 
                        Singleton<RootView>.Inst.HomeSector, 
                        Singleton<Config>.Inst.USER_ID, 
                        -1
                    );
                    break;
                case "AttackableTargets":
                    ShowTopLeaderboard(false);
                    // determine the map
                    int mapId = Singleton<RootView>.Inst.HomePlanet;
                    // Same map choice as Init, worked out again here because the current view may
                    // differ from when the dialog opened.
                    if (Singleton<RootView>.Inst.CurrentView is MetaView &&
                        Singleton<RootView>.Inst.CurrentView.Controller != null &&
                        Singleton<RootView>.Inst.CurrentView.Controller.MapId >= 100)
                    {
                        mapId = Singleton<RootView>.Inst.CurrentView.Controller.MapId;
                    }
                    m_TargetLeaderboardComponent.SetBoardType(
                        InfiniteLeaderboardComponent.LeaderboardType.Targets, 
                        mapId, 
                        Singleton<Config>.Inst.USER_ID,
                        -1
                    );
                    break;
                case "Alliance":
                    ShowTopLeaderboard(true);
                    // The Alliance board gets -1 where the other tabs pass a map or sector id.
                    m_LeaderboardComponent.SetBoardType(
                        InfiniteLeaderboardComponent.LeaderboardType.Alliance, 
                        -1, 
                        Singleton<Config>.Inst.USER_ID,
                        -1
                    );
                    break;
            }
        }
        
        /// <summary>
        /// After any call, exactly one of the two containers is active.
        /// </summary>
        private void ShowTopLeaderboard(bool isVisible)
        {
            m_TopLeaderboardContainer.SetActive(isVisible);
            m_TargetLeaderboardContainer.SetActive(!isVisible);
        }

        public void OnFindMePressed()
        {
            // Only the top board is searched. The targets board has no locate or jump action in
            // this dialog.
            m_LeaderboardComponent.LocatePlayer();
        }

        public void OnTopOfPagePressed()
        {
            m_LeaderboardComponent.JumpToTop();
        }

        public void OnShowPlatformAchievements()
        {
        }

    }

}
