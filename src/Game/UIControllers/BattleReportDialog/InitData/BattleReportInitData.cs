/*
 * Carries the battle result descriptor, fixed at construction, and an optional
 * BattleResultController that can be set later. The battle report dialog reads both in InitDialog
 * and passes the controller on to WriteToContext.
 */
using Game.Controllers.Base;
using Game.Descriptor;
using Lib.Engine.UIManagement;

namespace Game.UIControllers.BattleReportDialog.InitData {
    public class BattleReportInitData : DialogInitProperties {
        private BattleResultController mBattleResultController;
        private BattleResultDescr mBattleResultDescriptor;

        public BattleReportInitData(BattleResultDescr br) :
            base() {
            mBattleResultDescriptor = br;
        }

        public BattleResultController BattleResultController {
            get { return mBattleResultController; }
            set { mBattleResultController = value; }
        }

        public BattleResultDescr BattleResultDescriptor {
            get { return mBattleResultDescriptor; }
        }
    }
}
