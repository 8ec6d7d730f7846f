/*
 * Production progress that also writes the produced amount and keeps a refund value for the
 * produced resource in step with it. Init finds or creates a refund context and reads the base
 * refund. Each progress update then writes the original refund plus the whole produced units, and
 * only when that total changes.
 */
using System.Linq;
using Game.Utils;
using Lib.Core.Process;
using Lib.Core.Utils;
using Lib.Engine.Event;
using Lib.Engine.GameData;
using UnityEngine;

namespace Game.Event {
    public class ProductionProcess : ProgressProcess {
        public const string STR_AMOUNT = "amount";

        private float mCapacity;
        private string mProduces;
        private Context mTargetRefundContext;
        private int mOriginalValue;
        private int mCurrentValue = -1;

        public void Init(Call onComplete, float duration, float completed, Context context, float capacity, Context moduleContext, string moduleContextPath) {
            mCapacity = capacity;
            if (moduleContext != null) {
                // Without a type.produces entry no refund context is kept, and only the amount is
                // written.
                if (moduleContext.TryGetValue("type.produces", out mProduces)) {
                    var pr = moduleContext.Exists("prodRefund") as Context;
                    if (pr == null) {
                        pr = GenerateCalculatedRefundContext(context, moduleContext, mProduces, moduleContextPath);
                    }

                    moduleContext.Get("type.refund").TryGetValue(mProduces, out mOriginalValue);
                    mTargetRefundContext = pr;
                }
            }
            base.Init(onComplete, duration, completed, context);
        }

        public override void Dispose() {
            mTargetRefundContext = null;
            base.Dispose();
        }


        public override void UpdateProgress() {
            base.UpdateProgress();
            // Original 100, capacity 50 and Progress 0.3 give amount 15 and refund 115; the amount
            // stays fractional while the refund truncates it.
            var newValue = Progress * mCapacity;
            mContext[STR_AMOUNT] = newValue;
            var newRefund = mOriginalValue + (int)newValue;
            if (mTargetRefundContext != null && mCurrentValue != newRefund) {
                mCurrentValue = newRefund;
                mTargetRefundContext[mProduces] = newRefund;
            }
        }

        private Context GenerateCalculatedRefundContext(Context context, Context moduleContext, string produces, string moduleContextPath) {
            var ret = context.Get("prodRefund");
            ret[produces] = 0;
            // Builds the inherit link from the module path: path a.b gives >/a.b.type.refund.
            ret["_inherits"] = StringUtil.EmptyStringBuilder.Append(">/").Append(moduleContextPath).Append(".type.refund").ToString();

            return ret;
        }
    }
}
