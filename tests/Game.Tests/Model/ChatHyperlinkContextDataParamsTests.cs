/*
 * Checks that LoadConditionFunctions swaps each message's Condition name for the function
 * registered under that name, and that AllMessages then finds the message by its Id.
 */
using Game.Params.UI;
using Lib.Core.Utils;
using Lib.Engine.GameData;
using UnityEngine;
using static Game.Params.UI.ChatHyperlinkContextDataParams;

namespace Game.Tests.Model;

public class ChatHyperlinkContextDataParamsTests
{
    [Fact]
    public void MessagesLookedUpByIdCarryTheirResolvedCondition()
    {
        // A fresh ExpressionManager, so this test's registration is the only one under inAlliance.
        Singleton<ExpressionManager>.RecreateSingleton();
        Func<IContext, bool> inAlliance = c => true;
        ExpressionManager.Inst.Register("inAlliance", inAlliance);
        // Every other message group gets empty arrays, leaving the one generic response as the
        // only message to index.
        var empty = new ChatMessageFormat[0];
        var p = new GameObject("ChatHyperlinks").AddComponent<ChatHyperlinkContextDataParams>();
        p.BaseObjectMessages = empty;
        p.CombatMessages = new CombatGroup { Spectating = new CombatMessageStrings { VersusVega = empty, VersusPlayer = empty }, Participating = new CombatMessageStrings { VersusVega = empty, VersusPlayer = empty } };
        p.EmptySpace = new EmptySpaceDesc { Sector = empty, Planet = empty };
        p.BattleMessages = new BattleModes { InsectorAdditions = empty };
        p.Messages = new MessageGroup[0];
        p.GenericResponses = new[] { new ChatMessageFormat { Id = "g1", Msg = "Join us", Condition = "inAlliance" } };

        p.LoadConditionFunctions();

        // The very delegate registered is expected, and the Condition string is cleared once it
        // has been resolved.
        Assert.Same(inAlliance, p.AllMessages["g1"].Expression);
        Assert.Null(p.AllMessages["g1"].Condition);
    }
}
