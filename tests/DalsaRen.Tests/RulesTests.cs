/*
 * Exercises check resolution through GameSession commands and also directly through CheckResolver,
 * ProbabilityEnumerator and SeededRandomSource. Each test builds a fresh session with the Table
 * helpers, runs commands as an actor id, and asserts on ErrorCode, on event Details strings and on
 * the snapshot state. Seeds are fixed, so the dice and therefore the totals, tiers and Bane counts
 * are reproducible. Several asserts compare whole Details strings, so a change to their wording or
 * field order breaks these tests.
 */
using System;
using System.Linq;
using DalsaRen.Application.Commands;
using DalsaRen.Application.State;
using DalsaRen.Core.Randomness;
using DalsaRen.Core.Resolution;
using Xunit;

namespace DalsaRen.Tests
{
    public class RulesTests
    {
        /// <summary>
        /// Gives each modifier the non-empty source label "test"; an empty label is refused as
        /// invalid_input in CheckRefusesBadInput.
        /// </summary>
        static RollModifier Mod(ModifierType type, int value) => new RollModifier(type, value, "test");

        [Fact]
        public void CheckStacksModifiersAndSettlesBanesAndDestiny()
        {
            // Seed 133 rolls 1, 1, 1, 1 on four d4.
            var s = Table.Session(133);
            Table.Ok(s.Run("gm", new CreateEntityCommand(Table.Entity("hero", "p1"))));
            // The orc has no controller and is an adversary, which sends its Banes to Destiny
            // instead of waiting for a choice.
            Table.Ok(s.Run("gm", new CreateEntityCommand(Table.Entity("orc", adversary: true))));
            // Item keeps +3, Status keeps -4: -1 in all.
            var rolled = s.Run("gm", new ResolveCheckCommand("c1", "hero", "might", "melee", 10, new[] { Mod(ModifierType.Item, 2), Mod(ModifierType.Item, 3), Mod(ModifierType.Status, -1), Mod(ModifierType.Status, -4) }));
            Table.Ok(rolled);
            // Both dice are novice d4 and both show 1, so 1 + 1 - 1 = 1 against DC 10 gives tier
            // 1, and each 1 adds a Bane, hence banes=2 and the check waits for choices.
            Assert.Equal("c1; pair=might/melee; dice=1/4,1/4; modifier=-1; dc=10; total=1; tier=1; boons=0; banes=2; phase=AwaitingBaneChoices", rolled.Events.Single().Details);
            // While c1 is waiting for choices, any further check is refused as choice_pending,
            // even one with a new id.
            Assert.Equal("choice_pending", s.Run("gm", new ResolveCheckCommand("c2", "hero", "might", "melee", 10)).ErrorCode);
            // Only the hero's controller p1 may settle its Banes, so p2 is refused.
            Assert.Equal("permission_denied", s.Run("p2", new GrantMaliceForBaneCommand("c1", 0)).ErrorCode);
            Table.Ok(s.Run("p1", new GrantMaliceForBaneCommand("c1", 0)));
            // Each Bane index can be settled once: repeating 0 gives bane_resolved, 2 is past the
            // two Banes, and the unknown id c9 gives check_missing.
            Assert.Equal("bane_resolved", s.Run("p1", new GrantMaliceForBaneCommand("c1", 0)).ErrorCode);
            Assert.Equal("invalid_bane", s.Run("p1", new GrantMaliceForBaneCommand("c1", 2)).ErrorCode);
            Assert.Equal("check_missing", s.Run("p1", new GrantMaliceForBaneCommand("c9", 0)).ErrorCode);
            Table.Ok(s.Run("p1", new GrantMaliceForBaneCommand("c1", 1)));
            // Settling the second Bane completes c1, which lets the new check c2 below through.
            Assert.Equal(CheckPhase.Complete, s.Snapshot.State.Checks["c1"].Phase);
            // An adversary's Banes go straight to Destiny, and the wits/melee pairing is noted.
            var orc = s.Run("gm", new ResolveCheckCommand("c2", "orc", "wits", "melee", 5));
            Table.Ok(orc);
            // The first event reports both Banes moving to a Destiny pool of 2, and the third
            // event records the approved wits/melee pairing.
            Assert.Equal("banes=2; pool=2", orc.Events[0].Details);
            Assert.Equal("pairing_approved", orc.Events[2].Kind);
            var state = s.Snapshot.State;
            // Malice is 2 after the two GrantMaliceForBane commands, and Destiny is 2 after the
            // orc's Banes.
            Assert.Equal((2, 2, CheckPhase.Complete), (state.Malice, state.Destiny, state.Checks["c2"].Phase));
        }

        [Fact]
        public void CheckRefusesBadInput()
        {
            var s = Table.Session();
            Table.Ok(s.Run("gm", new CreateEntityCommand(Table.Entity("hero"))));
            // Each case differs from a valid check in one field only, so each one maps to a single
            // error code.
            foreach (var (command, code) in new[] { (new ResolveCheckCommand("c2", "hero", "luck", "melee", 10), "unknown_attribute"),
                (new ResolveCheckCommand("c2", "hero", "might", "lore", 10), "unknown_skill"), (new ResolveCheckCommand("c2", "hero", "might", "melee", -1), "invalid_difficulty"),
                (new ResolveCheckCommand("c2", "hero", "might", "melee", 10, new[] { new RollModifier(ModifierType.Item, 1, "") }), "invalid_input") })
                Assert.Equal(code, s.Run("gm", command).ErrorCode);
            Table.Ok(s.Run("gm", new ResolveCheckCommand("c1", "hero", "might", "melee", 10)));
            // Check ids stay taken after they are accepted, so reusing c1 is refused as
            // duplicate_check.
            Assert.Equal("duplicate_check", s.Run("gm", new ResolveCheckCommand("c1", "hero", "might", "melee", 10)).ErrorCode);
            // Called directly, the resolver throws instead of returning a code; a 5 cannot come
            // from a novice d4.
            Assert.Throws<ArgumentOutOfRangeException>(() => CheckResolver.Resolve(Demo.Rules(), "novice", "novice", 5, 1, 10, Array.Empty<RollModifier>()));
        }

        [Fact]
        public void ProbabilityEnumeratesEveryFacePair()
        {
            // 2d6 against DC 7: 15 fail, 20 succeed, only 6+6 reaches 12.
            var d = ProbabilityEnumerator.Enumerate(Demo.Rules(), "apprentice", "apprentice", 7, Array.Empty<RollModifier>());
            // All 36 ordered face pairs of two d6 are counted once each, so the counts are exact
            // and not sampled.
            Assert.Equal(36, d.Outcomes);
            // Failures are the 15 pairs that sum under 7 (1+2+3+4+5). JointCounts keys read
            // tier:boons:banes, with 1 for Failure, 2 for Success and 3 for Critical, as these
            // counts show. The key 1:0:1 counts 8 because 1+2 through 1+5 and their mirrors all
            // fail with exactly one 1.
            Assert.Equal((15, 20, 1), (d.TierCounts[OutcomeTier.Failure], d.TierCounts[OutcomeTier.Success], d.TierCounts[OutcomeTier.Critical]));
            // A 1 is a Bane: 1+1 fails with two, 1+6 and 6+1 succeed with one.
            Assert.Equal((1, 8, 2), (d.JointCounts["1:0:2"], d.JointCounts["1:0:1"], d.JointCounts["2:0:1"]));
            // d12 with d4: a 12 is a Boon, and +1 lifts 12+4 alone to Critical at DC 12.
            var boon = ProbabilityEnumerator.Enumerate(Demo.Rules(), "master", "novice", 12, new[] { Mod(ModifierType.Item, 1) });
            // Only 12 + 4 + 1 = 17 reaches Critical here, and that pair has a 12 and no 1, so its
            // key is 3:1:0.
            Assert.Equal((1, 1), (boon.TierCounts[OutcomeTier.Critical], boon.JointCounts["3:1:0"]));
        }

        [Fact]
        public void SeededDiceCaptureRestoreAndRefusalsKeepRolls()
        {
            var source = new SeededRandomSource(42);
            var state = source.CaptureState();
            // Five d20 rolls are taken after the capture, and the state is then restored to before
            // them.
            var first = Enumerable.Range(0, 5).Select(_ => source.Roll(20)).ToArray();
            source.RestoreState(state);
            // The restored source replays exactly the same five rolls.
            Assert.Equal(first, Enumerable.Range(0, 5).Select(_ => source.Roll(20)));
            // RestoreState refuses this state string, the constructor refuses seed 0, and Roll
            // refuses a one-sided die.
            Assert.Throws<ArgumentException>(() => source.RestoreState("xorshift32-v1:0"));
            Assert.Throws<ArgumentOutOfRangeException>(() => new SeededRandomSource(0));
            Assert.Throws<ArgumentOutOfRangeException>(() => source.Roll(1));

            // The overflow is found after both dice are drawn; the refusal gives them back.
            var s = Table.Session(42);
            Table.Ok(s.Run("gm", new CreateEntityCommand(Table.Entity("hero"))));
            // A modifier of int.MaxValue overflows once the dice are added, so the check is
            // refused as numeric_overflow.
            Assert.Equal("numeric_overflow", s.Run("gm", new ResolveCheckCommand("c1", "hero", "might", "melee", 10, new[] { Mod(ModifierType.Item, int.MaxValue) })).ErrorCode);
            var fresh = new SeededRandomSource(42);
            // A fresh source with the same seed predicts the first two d4. When the accepted check
            // shows them, it proves the refused check left the dice position where it was.
            var dice = "dice=" + fresh.Roll(4) + "/4," + fresh.Roll(4) + "/4;";
            Assert.Contains(dice, s.Run("gm", new ResolveCheckCommand("c1", "hero", "might", "melee", 10)).Events.Single().Details);
            // Rewind restores the dice too: the same check rolls the same again.
            Assert.True(s.Rewind("gm", s.Revision, 1, "reroll").Accepted);
            Assert.Contains(dice, s.Run("gm", new ResolveCheckCommand("c1", "hero", "might", "melee", 10)).Events.Single().Details);
        }
    }
}
