/*
 * Builds a tabbed settings panel from the serialized page list. For each page that is not hidden,
 * and not hidden for single-language mode while the config enforces one language, it adds a
 * selection button under the button table and instantiates the page prefab, inactive, under the
 * display panel. Selection goes through OnSettingSelectorItemClick, which the buttons call back
 * into: it highlights one button, shows one page and closes the page that was open. The controller
 * also hooks the focus event of the dialog tagged "PlayerSettings" to re-lay out the visible page,
 * and on destroy it detaches the buttons, closes the open page and unhooks that event.
 */
using Game.UIControllers.AccountLinking;
using Game.UIControllers.Common.MultiStateButton;
using Game.UIControllers.PlayerSettingsDialog.Components.Settings.Subsettings;
using Lib.Core;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using Lib.Engine.UIManagement;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Game.UIControllers.PlayerSettings {
    using Common.Tab;

    public class SettingContentControllerHH : TabContent {
        private static Logger log = Log.GetLoggerForClass(typeof(SettingContentControllerHH));

        /// <summary>
        /// Serialized description of one settings tab; Id keys both the button and the page
        /// dictionaries, so it has to be unique among the pages that are shown.
        /// </summary>
        [Serializable]
        public struct SettingsContentPage {
            public string Id;
            public string TitleLoc;
            public string IconSpriteName;
            public GameObject Prefab;
            public bool Hide;
            public bool HideForSingleLanguageMode;
        }

        [SerializeField] private UITable mButtonTable;
        [SerializeField] private UIWidget mDisplayPanel;
        [SerializeField] private GameObject mSelectionButtonPrefab;
        public SettingsContentPage[] mContents;

        /// <summary>
        /// Static, so every instance shares it and it outlives any one panel; SetStartingIndex
        /// writes it and Init reads it to choose the first tab. It indexes mContents, so it has to
        /// stay within that array's length.
        /// </summary>
        public static int STARTING_INDEX = 1;

        private Dictionary<string, SettingsSelectionController> mSettingsButtonDisplayList;
        private Dictionary<string, GameObject> mPageList;

        private string mSelected = string.Empty;
        /// <summary>
        /// Depth base for every spawned button and page, with -1 meaning not yet computed; the
        /// first CreateButton or CreatePage fills it once, so all children start from the same
        /// depth.
        /// </summary>
        private int mNextDepth = -1;
        
        private DialogController mPlayerSettingsDialog;
        
        private void Awake() {
            Init();
        }

        public void Init() {
            mSettingsButtonDisplayList = new Dictionary<string, SettingsSelectionController>();
            mPageList = new Dictionary<string, GameObject>();
            mNextDepth = -1;
            SetupPlayerSettingsEvents();

            for (int i = 0; i < mContents.Length; i++) {
                var page = mContents[i];
                if(!page.Hide) {
                    if (!page.HideForSingleLanguageMode || !Lib.Core.Utils.Singleton<Config>.Inst.ENFORCE_SINGLE_LANGUAGE) {
                        CreateButton(page);
                        CreatePage(page);
                    }
                }
            }

            // The starting tab is selected last because the click handler ignores ids not yet in
            // mPageList; if the starting entry was skipped or has no prefab, no page is shown and
            // no button is highlighted.
            OnSettingSelectorItemClick(mContents[STARTING_INDEX].Id);
        }

        private SettingsSelectionController CreateButton(SettingsContentPage page) {
            GameObject go = NGUITools.AddChild(mButtonTable.gameObject, mSelectionButtonPrefab);

            if (mNextDepth == -1) {
                mNextDepth = NGUITools.CalculateNextDepth(gameObject);
            }
            NGUITools.AdjustDepth(go, mNextDepth);
            go.name = page.Id;

            SettingsSelectionController item = go.GetComponent<SettingsSelectionController>();
            if (item != null) {
                item.Init(this, page.Id, Context.Root.Process(page.TitleLoc), page.IconSpriteName);
                // Dictionary.Add throws on a repeated Id, whereas CreatePage skips duplicates.
                mSettingsButtonDisplayList.Add(page.Id, item);
            }

            mButtonTable.repositionNow = true;

            return item;
        }

        private void CreatePage(SettingsContentPage page) {
            // A page with a null prefab still gets a button but no page, so clicking that button
            // does nothing.
            if (!mPageList.ContainsKey(page.Id) && page.Prefab != null) {
                GameObject go = NGUITools.AddChild(mDisplayPanel.gameObject, page.Prefab);
                if (mNextDepth == -1) {
                    mNextDepth = NGUITools.CalculateNextDepth(gameObject);
                }
                NGUITools.AdjustDepth(go, mNextDepth);
                go.name = page.Id;

                ControlPage controlPage = go.GetComponent<ControlPage>();

                if (controlPage != null) {
                    controlPage.Init(mDisplayPanel.gameObject);
                } else {
                    log.Error("Control Page not found: ", page.Id);
                }

                mPageList.Add(page.Id, go);
                go.SetActive(false);
            }
        }

        public void OnSettingSelectorItemClick(string id) {
            // Reselecting the current tab does nothing, and an id with no page is ignored, so the
            // current selection stays as it was.
            if (id == mSelected) {
                return;
            }
            if (mPageList.ContainsKey(id)) {
                mSelected = id;
                foreach (KeyValuePair<string, SettingsSelectionController> kvp in mSettingsButtonDisplayList) {
                    kvp.Value.SetSelected(kvp.Key == id);
                }
                foreach (KeyValuePair<string, GameObject> kvp in mPageList) {
                    // A page that was visible and is now being hidden gets OnTabClosed before it
                    // is deactivated.
                    if (kvp.Value.gameObject.activeSelf && kvp.Key != id) {
                        ControlPage control = kvp.Value.gameObject.GetComponent<ControlPage>();
                        if (control != null) {
                            control.OnTabClosed();
                        }
                    }
                    kvp.Value.gameObject.SetActive(kvp.Key == id);
                    if (kvp.Key == id) {
                        Lib.Engine.Components.GUI.TaldevexTableComponent table = kvp.Value.GetComponentInChildren<Lib.Engine.Components.GUI.TaldevexTableComponent>();
                        if (table != null) {
                            table.Reposition();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stores the index of the first entry whose Id matches; an unknown id leaves the index
        /// unchanged. Only later Init calls read it, so a panel that is already built keeps its
        /// tab.
        /// </summary>
        public void SetStartingIndex(string id) {
            for (int i = 0; i < mContents.Length; i++) {
                if (mContents[i].Id == id) {
                    STARTING_INDEX = i;
                    return;
                }
            }
        }

        /// <summary>
        /// Buttons drop their reference to this controller, any page still active is closed the
        /// same way a tab switch closes it, and the focus handler is removed so the dialog stops
        /// calling into this object. The null checks cover a destroy that happens before Init has
        /// run.
        /// </summary>
        protected override void OnTaldevexDestroy() {
            if (mSettingsButtonDisplayList != null) {
                foreach (var item in mSettingsButtonDisplayList) {
                    item.Value.ClearController();
                }
            }

            if (mPageList != null) {
                foreach (KeyValuePair<string, GameObject> kvp in mPageList) {
                    GameObject page = kvp.Value.gameObject;
                    if (page != null) {
                        ControlPage control = page.GetComponent<ControlPage>();
                        if (control != null && page.activeSelf) {
                            control.OnTabClosed();
                        }
                    }
                }
            }
            
            if (mPlayerSettingsDialog != null) {
                mPlayerSettingsDialog.OnDialogGainFocus -= HandleOnDialogGainFocus;
            }

            base.OnTaldevexDestroy();
        }

        public override void OnTabContentDisabled() {
            base.OnTabContentDisabled();
        }

        public void SpawnAccountLinkingDialog() {
            Singleton<GameEventManager>.Inst.SpawnAccountLinkingDialog(false);
        }

        public void OnAccountLinkingDialogLoaded(GameObject go) {
            AccountLinkingDialogController controller = go.GetComponent<AccountLinkingDialogController>();
            if (controller) {
                controller.Init(AccountLinkType.Normal);
            } else {
                log.Error("OnAccountLinkingDialogLoaded. Cannot get DialogController");
            }
        }

        /// <summary>
        /// When no dialog carries the "PlayerSettings" tag, the hook is skipped and
        /// mPlayerSettingsDialog stays null, which OnTaldevexDestroy checks for.
        /// </summary>
        private void SetupPlayerSettingsEvents() {
            var playerSettingsPackage = Singleton<UIManager>.Inst.GetDialogPackageWithTag("PlayerSettings");
            if (playerSettingsPackage == null) {
                return;
            }
            
            mPlayerSettingsDialog = playerSettingsPackage.Dialog;
            mPlayerSettingsDialog.OnDialogGainFocus += HandleOnDialogGainFocus;
        }

        /// <summary>
        /// Does nothing before any tab is selected or while this content is inactive; otherwise it
        /// repositions the selected page's table and resets its scroll view to the start with
        /// refreshed scrollbars.
        /// </summary>
        private void HandleOnDialogGainFocus() {
            if (string.IsNullOrEmpty(mSelected) || !gameObject.activeSelf) {
                return;
            }
            
            foreach (KeyValuePair<string, GameObject> kvp in mPageList) {
                if (kvp.Key == mSelected) {
                    var table = kvp.Value.GetComponentInChildren<Lib.Engine.Components.GUI.TaldevexTableComponent>();
                    if (table != null) {
                        table.Reposition();
                    }
                    
                    var scrollViewComponent = kvp.Value.GetComponentInChildren<UIScrollView>();
                    if (scrollViewComponent != null) {
                        scrollViewComponent.ResetPosition();
                        scrollViewComponent.UpdateScrollbars(true);
                    }
                }
            }
        }
    }
}
