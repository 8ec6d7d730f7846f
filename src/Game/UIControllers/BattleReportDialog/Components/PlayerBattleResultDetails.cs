/*
 * Builds a table of health rows for one battle participant. Init binds this object to a context
 * path and writes a name and health into "details.N" under its own context for each module, or for
 * each ship when there are no modules. It then creates one row prefab per entry bound to that
 * sub-path and repositions the table. If the object is inactive during Init, the reposition and
 * the stretch and anchor refresh are left to Table.repositionNow and to Update, which refreshes
 * once and then disables itself.
 */
using Game.Descriptor;
using Lib.Core.Logging;
using Lib.Core.Utils;
using Lib.Engine.Components;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.UIControllers.BattleReportDialog.Components {
    /// <summary>
    /// Init reads this component to find its own full context path.
    /// </summary>
    [RequireComponent(typeof(ContextPathComponent))]
    public class PlayerBattleResultDetails : Lib.Core.Components.TaldevexBehaviour {
        private static Lib.Core.Logging.Logger log = Log.GetLoggerForClass(typeof(PlayerBattleResultDetails));

        [SerializeField]
        private GameObject RowPrefab;
        [SerializeField]
        private UITable Table;

        [SerializeField]
        private UIStretch[] StretchesToUpdateAfterLoad;

        [SerializeField]
        private UIAnchor[] AnchorsToUpdateAfterLoad;

        public void Init(BattleResultDescr.PlayerResult playerData, string playerDataContextPath) {
            // A missing prefab or table logs an error and returns before any context is written or
            // any row is created.
            if (this.RowPrefab == null || this.Table == null) {
                log.Error("Row prefab or table pointer is missing. RowPrefab: ", this.RowPrefab == null ? "null" : "Exists", ", Table Pointer: ", this.Table == null ? "null" : "Exists");
                return;
            }

            this.gameObject.SetContext(playerDataContextPath);

            var contextPath = this.GetComponent<ContextPathComponent>();
            var selfContext = Context.Root.Get(contextPath.FullContextPath);
            var detailsContext = selfContext.Get("details");
            var objectsContext = Context.Root.Get("objects");

            System.Text.StringBuilder sb = StringUtil.EmptyStringBuilder;
            // Modules take priority: ships are listed only when there are no modules, and a player
            // with neither gets no rows.
            if (playerData.modules != null && playerData.modules.Length > 0) {
                for (int i = 0, cnt = playerData.modules.Length; i < cnt; i++) {
                    BattleResultDescr.ModuleResult module = playerData.modules[i];
                    Context rowData = detailsContext.Get(i.ToString());
                    // The display name is looked up as "<moduleType>.name" in the root "objects"
                    // context, and is empty when that entry is missing.
                    rowData["name"] = objectsContext.GetValueOrElse(sb.Empty().Append(module.moduleType).Append(".name").ToString(), string.Empty);
                    rowData["health"] = module.health;

                    // The row is bound to the relative path "details.i", which resolves under this
                    // object's own context.
                    this.GenerateRow(sb.Empty().Append("details.").Append(i).ToString(), i);
                }
            } else if (playerData.ships != null && playerData.ships.Length > 0) {
                for (int i = 0, cnt = playerData.ships.Length; i < cnt; i++) {
                    BattleResultDescr.ShipResult ship = playerData.ships[i];
                    Context rowData = detailsContext.Get(i.ToString());
                    rowData["name"] = objectsContext.GetValueOrElse(sb.Empty().Append(ship.shipType).Append(".name").ToString(), string.Empty);
                    rowData["health"] = ship.health;

                    this.GenerateRow(sb.Empty().Append("details.").Append(i).ToString(), i);
                }
            }

            // Flags the table to reposition itself, which covers the case where the immediate
            // reposition below is skipped.
            this.Table.repositionNow = true;

            // Immediate layout happens only when the object is active in the hierarchy; otherwise
            // Update does the refresh.
            if (this.gameObject.activeInHierarchy) {
                this.Table.Reposition();
                this.RefreshStretchesAndAnchors();
            }
        }

        private void RefreshStretchesAndAnchors() {
            // Each stretch and anchor is enabled and forced to update now; null entries in either
            // array are skipped.
            if (this.StretchesToUpdateAfterLoad != null && this.StretchesToUpdateAfterLoad.Length > 0) {
                for (int i = 0, cnt = this.StretchesToUpdateAfterLoad.Length; i < cnt; i++) {
                    UIStretch stretch = this.StretchesToUpdateAfterLoad[i];
                    if (stretch != null) {
                        stretch.enabled = true;
                        stretch.UpdateNow();
                    }
                }
            }
            if (this.AnchorsToUpdateAfterLoad != null && this.AnchorsToUpdateAfterLoad.Length > 0) {
                for (int i = 0, cnt = this.AnchorsToUpdateAfterLoad.Length; i < cnt; i++) {
                    UIAnchor anchor = this.AnchorsToUpdateAfterLoad[i];
                    if (anchor != null) {
                        anchor.enabled = true;
                        anchor.UpdateNow();
                    }
                }
            }
        }

        private void GenerateRow(string contextPath, int index) {
            GameObject obj = NGUITools.AddChild(this.Table.gameObject, this.RowPrefab);

            // Prefixes the row name with "a" and its index; for example, index 3 and a prefab
            // named "Row" give "a3 - Row".
            obj.name = StringUtil.EmptyStringBuilder.Append('a').Append(index).Append(" - ").Append(obj.name).ToString();

            obj.gameObject.SetContext(contextPath);
        }

        /// <summary>
        /// Runs only once, because it disables this behaviour first; it then refreshes layout after
        /// the rows exist.
        /// </summary>
        private void Update() {
            this.enabled = false;
            this.RefreshStretchesAndAnchors();
        }
    }
}
