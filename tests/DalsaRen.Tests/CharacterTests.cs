/*
 * Exercises the character commands end to end through a GameSession that has a fixed random seed
 * and "gm" as host. Each fact first commits the demo hero built from the shipped catalog and
 * rules. It then sends commands as "gm", "player" or "stranger". It checks either the refusal text
 * or the character read back from the session snapshot. The closing theory calls
 * CharacterRules.Validate directly on a hero altered one rule at a time. With a fixed seed of 7,
 * check rolls repeat from run to run, so counts such as bane decisions and malice stay
 * reproducible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalsaRen.Application;
using DalsaRen.Application.Authoring;
using DalsaRen.Application.Characters;
using DalsaRen.Application.Commands;
using DalsaRen.Application.State;
using DalsaRen.Core.Characters;
using DalsaRen.Core.Randomness;
using DalsaRen.Core.Spatial;
using Xunit;

namespace DalsaRen.Tests
{
    /// <summary>
    /// Each xUnit fact gets a new instance, so every test starts from its own session and its own
    /// uncommitted hero.
    /// </summary>
    public sealed class CharacterTests
    {
        readonly GameSession _session = new GameSession(Demo.Rules(), new SeededRandomSource(7), new HostPermissionPolicy("gm"));
        /// <summary>
        /// _hero is only the draft handed to commit and import commands; the session's accepted
        /// copy is read through Entity and Hero, and edits to _hero after commit are not what the
        /// assertions inspect.
        /// </summary>
        readonly EntityState _hero = CharacterDemo.Create(Demo.Catalog(), Demo.Rules());

        string Id => _hero.Id;
        /// <summary>
        /// The snapshot is read again on each access, so a value read after a command reflects that
        /// command's effect.
        /// </summary>
        EntityState Entity => _session.Snapshot.State.Entities[Id];
        CharacterData Hero => Entity.Character;
        /// <summary>
        /// Sends the command at the session's current revision so it is never judged stale, and
        /// puts the outcome message into the failure text when a command is unexpectedly refused.
        /// </summary>
        void Ok(IGameCommand command, string actor = "gm") { var outcome = _session.Execute(actor, _session.Revision, command); Assert.True(outcome.Accepted, outcome.Message); }
        void Refused(IGameCommand command, string expected, string actor = "gm")
        {
            var outcome = _session.Execute(actor, _session.Revision, command);
            Assert.False(outcome.Accepted);
            // Error code and message are joined, so one expected string can match either the code
            // (such as "permission_denied") or a phrase of the message.
            Assert.Contains(expected, outcome.ErrorCode + ": " + outcome.Message);
        }
        /// <summary>
        /// Passions are added to the draft before committing, because commit is the only point
        /// where the tests give the hero Passions.
        /// </summary>
        void Commit(params Passion[] passions) { _hero.Character.Passions.AddRange(passions); Ok(new CommitCharacterCommand(_hero)); }
        static Tether Tether(string id, string kind, string subject, string direction, SoulRank rank) => new Tether { Id = id, Kind = kind, Subject = subject, Direction = direction, Rank = rank };

        [Fact]
        public void CommitCreatesOnceAndImportAcceptsLaterLevelsUnplaced()
        {
            // A "player" may not create a character; only the "gm" host commits here.
            Refused(new CommitCharacterCommand(_hero), "permission_denied", "player");
            Commit();
            Refused(new CommitCharacterCommand(_hero), "duplicate_character");
            // The copy keeps every trait of the committed hero but changes the Id, so it does not
            // collide with it; level 2 and a spatial body make it a later-level character that is
            // still placed.
            var veteran = PlayspaceCodec.Copy(_hero);
            veteran.Id = "veteran"; veteran.Character.Level = 2;
            veteran.Spatial = new SpatialBody { Profile = new SpatialProfile { Id = "veteran", Size = "2" } };
            // Commit enforces creation rules, so level 2 is refused there while import of the same
            // data is accepted.
            Refused(new CommitCharacterCommand(veteran), "starts at level 1");
            Ok(new ImportCharacterCommand(veteran));
            // Import keeps the character but drops its spatial body, leaving it unplaced on the
            // board.
            Assert.Null(_session.Snapshot.State.Entities["veteran"].Spatial);
            Refused(new ImportCharacterCommand(veteran), "duplicate_character");
        }

        [Fact]
        public void EquipmentKeepsSlotsFreeAndFollowsTheWeapon()
        {
            Commit();
            // The sword starts equipped, so equipping the spear into the same slot is refused
            // until the sword is unequipped on the next line.
            Refused(new EquipCharacterItemCommand(Id, "demo.spear", true), "share a slot", "player");
            Ok(new EquipCharacterItemCommand(Id, "demo.sword", false), "player");
            Ok(new EquipCharacterItemCommand(Id, "demo.spear", true), "player");
            // With the spear equipped, derived reach is 10 ft, so derived stats are computed from
            // the weapon that is currently equipped.
            Assert.Equal(10, CharacterRules.Derive(Hero, Entity.Attributes, Demo.Rules()).ReachCeilingFeet);
            // demo.axe is not among the hero's items, so equipping it fails with item_missing
            // rather than a slot error.
            Refused(new EquipCharacterItemCommand(Id, "demo.axe", true), "item_missing");
            Refused(new EquipCharacterItemCommand(Id, "demo.spear", false), "permission_denied", "stranger");
        }

        [Fact]
        public void ResourcesMoveWithinTheirLimits()
        {
            Commit();
            // HP 16 minus 5 gives the asserted 11, and recoveries 3 minus 1 gives 2; an increase
            // of 6 from 11 would reach 17, which is outside 0..16.
            Ok(new AdjustCharacterResourceCommand(Id, "hp", -5, "arrow"));
            Ok(new AdjustCharacterResourceCommand(Id, "recovery", -1, "bandage"));
            Assert.Equal((11, 2), (Hero.Hp, Hero.Recoveries));
            Refused(new AdjustCharacterResourceCommand(Id, "hp", 6, "heal"), "HP must be 0..16");
            Refused(new AdjustCharacterResourceCommand(Id, "gold", 1, "loot"), "Unknown resource");
            // A blank explanation is refused, so every resource change needs a non-whitespace
            // reason.
            Refused(new AdjustCharacterResourceCommand(Id, "hp", 1, " "), "explanation");
            Refused(new AdjustCharacterResourceCommand(Id, "hp", 1, "heal"), "permission_denied", "player");
        }

        [Fact]
        public void StrainBreaksAtTheFloorAndRestsRecover()
        {
            Commit();
            // Three points of strain on might reach the Broken floor, which queues a GM ruling and
            // blocks more might strain as well as checks with that attribute.
            Ok(new CharacterStrainCommand(Id, "might", 3, "crushed"));
            Assert.Equal("might Broken: Injury outcome and action restrictions require GM ruling.", Assert.Single(Hero.PendingAdjudications));
            Refused(new CharacterStrainCommand(Id, "might", 1, "again"), "Broken floor");
            Refused(new ResolveCharacterCheckCommand(Id, "lift", "might", "athletics", 10, "lift"), "broken_adjudication");
            // A partial rest aimed at might lowers its strain from 3 to the asserted 2; the full
            // rest later clears all strain and sets willpower to 3, even though it had dropped to
            // 1.
            Ok(new CharacterRestCommand(Id, false, "might"));
            Assert.Equal(2, Hero.Strain["might"]);
            Ok(new CharacterStrainCommand(Id, "wits", 1, "fear"));
            Ok(new AdjustCharacterResourceCommand(Id, "wp", -2, "doubt"));
            Ok(new CharacterRestCommand(Id, true));
            Assert.Empty(Hero.Strain);
            Assert.Equal(3, Hero.Willpower);
            Refused(new CharacterRestCommand(Id, true), "permission_denied", "player");
        }

        [Fact]
        public void CheckWithPassionsLeavesBanesForStrainMaliceAndWear()
        {
            // duty is a Major passion and rage a Defining one; only a Defining passion may choose
            // strain, as the c3 refusals below show.
            Commit(new Passion { Id = "duty", Urge = "Guard the weak", Rank = SoulRank.Major }, new Passion { Id = "rage", Urge = "Avenge", Rank = SoulRank.Defining });
            var passions = new[] { new PassionUse { Id = "duty", Resonance = true, Option = "wp" }, new PassionUse { Id = "rage", Option = "banes" } };
            // With the fixed seed the modifier total is -1; spending duty's resonance on the "wp"
            // option lifts willpower from 3 to 4.
            Ok(new ResolveCharacterCheckCommand(Id, "c1", "might", "melee", 10, "charge", passions));
            var check = _session.Snapshot.State.Checks["c1"];
            Assert.Equal(-1, check.Result.ModifierTotal);
            Assert.Equal(4, Hero.Willpower);
            Assert.True(check.BaneDecisions.Count >= 2);
            // Unresolved bane decisions on c1 block a new check until each slot is settled.
            Refused(new ResolveCharacterCheckCommand(Id, "c2", "wits", "lore", 10, "recall"), "choice_pending");
            Refused(new PersonalBaneCommand("c1", 0, "wits"), "permission_denied", "player");
            Ok(new PersonalBaneCommand("c1", 0, "might"), "player");
            // Slot 0 became personal strain on might, so every remaining slot grants one malice;
            // malice therefore equals the decision count minus 1.
            for (int slot = 1; slot < check.BaneDecisions.Count; slot++) Ok(new GrantMaliceForBaneCommand("c1", slot), "player");
            Assert.Equal(CheckPhase.Complete, _session.Snapshot.State.Checks["c1"].Phase);
            Assert.Equal((1, check.BaneDecisions.Count - 1), (Hero.Strain["might"], _session.Snapshot.State.Malice));

            Ok(new ResolveCharacterCheckCommand(Id, "c2", "wits", "lore", 10, "recall", new[] { new PassionUse { Id = "duty", Option = "banes" } }));
            // Only an item the hero carries equipped can take a bane as wear; the unequipped spear
            // is refused, and the sword gains 1 wear plus a pending ruling.
            Refused(new PersonalBaneCommand("c2", 0, "demo.spear", true), "invalid_item");
            Ok(new PersonalBaneCommand("c2", 0, "demo.sword", true), "player");
            Assert.Equal(1, Hero.Items.Single(i => i.Id == "demo.sword").Wear);
            Assert.Contains(Hero.PendingAdjudications, p => p.StartsWith("Wear on demo.sword"));

            // These four refusals cover strain on a non-Defining passion, resonance with no WP or
            // Strain choice, a passion used twice and a passion id the hero lacks.
            Refused(new ResolveCharacterCheckCommand(Id, "c3", "wits", "lore", 10, "x", new[] { new PassionUse { Id = "duty", Option = "strain" } }), "requires Defining");
            Refused(new ResolveCharacterCheckCommand(Id, "c3", "wits", "lore", 10, "x", new[] { new PassionUse { Id = "rage", Resonance = true } }), "Choose WP or Strain");
            Refused(new ResolveCharacterCheckCommand(Id, "c3", "wits", "lore", 10, "x", new[] { passions[0], passions[0] }), "only once");
            Refused(new ResolveCharacterCheckCommand(Id, "c3", "wits", "lore", 10, "x", new[] { new PassionUse { Id = "greed" } }), "Unknown Passion");
        }

        [Fact]
        public void TethersGrowRewordAndCostWillpower()
        {
            Commit();
            // Growing craft raises it to Major; after metamorphosis and calibration, willpower
            // stands at 2 and XP at 3.
            Ok(new TransformTetherCommand(Id, "craft", "grow", "years of practice"));
            Ok(new TransformTetherCommand(Id, "home", "metamorphosis", "moved", Tether("home", "Attachment", "My village", "Protect", SoulRank.Defining)));
            Ok(new TransformTetherCommand(Id, "truth", "calibrate", "wording", Tether("truth", "Conviction", "Honesty", "Preserve", SoulRank.Major)));
            Assert.Equal((SoulRank.Major, 2, 3), (Hero.Tethers.Single(t => t.Id == "craft").Rank, Hero.Willpower, Hero.Xp));
            Refused(new TransformTetherCommand(Id, "home", "grow", "more"), "Already Defining");
            Refused(new TransformTetherCommand(Id, "home", "fade", "gone"), "Unsupported");
            // Calibration must change the tether, so a replacement identical to the current one is
            // refused.
            Refused(new TransformTetherCommand(Id, "home", "calibrate", "same", Tether("home", "Attachment", "My village", "Protect", SoulRank.Defining)), "has not changed");
            Ok(new AdjustCharacterResourceCommand(Id, "wp", -2, "spent"));
            // Willpower 2 less 2 leaves 0, so a further grow is refused for lack of willpower.
            Refused(new TransformTetherCommand(Id, "truth", "grow", "zeal"), "Insufficient Willpower");
        }

        [Fact]
        public void PassionIntegratesAndApotheosisRenewsTheSoul()
        {
            Commit(new Passion { Id = "duty", Urge = "Guard the weak", Rank = SoulRank.Major });
            // The new tether must sit one rank below the passion it integrates: Major duty allows
            // only a Minor tether.
            Refused(new IntegratePassionCommand(Id, "duty", Tether("oath", "Conviction", "Keep my oath", "Enforce", SoulRank.Major), "sworn"), "one rank lower");
            Ok(new IntegratePassionCommand(Id, "duty", Tether("oath", "Conviction", "Keep my oath", "Enforce", SoulRank.Minor), "sworn"));
            // Integration adds a fourth tether and costs one willpower, from 3 to 2.
            Assert.Equal((4, 2), (Hero.Tethers.Count, Hero.Willpower));
            // renewed holds every tether except home, in the hero's order; renewed[0] is truth,
            // which the assertion after apotheosis confirms as Defining.
            var renewed = Hero.Tethers.Where(t => t.Id != "home").ToList();
            renewed[0].Rank = SoulRank.Defining;
            // The XP argument must lie in 0..10, so 11 is refused before the tether contents are
            // checked.
            Refused(new ApotheosisCommand(Id, "home", renewed, 11, "home saved"), "0..10");
            renewed[1].Subject = "Something else";
            // Apotheosis may raise ranks but refuses a changed subject on another tether;
            // restoring the subject lets it pass and drops home.
            Refused(new ApotheosisCommand(Id, "home", renewed, 5, "home saved"), "preserves unrelated");
            renewed[1].Subject = "Master my craft";
            Ok(new ApotheosisCommand(Id, "home", renewed, 5, "home saved"));
            Assert.Equal((SoulRank.Defining, 5), (Hero.Tethers.Single(t => t.Id == "truth").Rank, Hero.Xp));
            Assert.DoesNotContain(Hero.Tethers, t => t.Id == "home");
        }

        [Fact]
        public void SoulUpdateQueuesTheRightReview()
        {
            Commit();
            // A copy is edited so the committed draft stays unchanged while the new tether lists
            // are sent.
            var tethers = PlayspaceCodec.Copy(_hero.Character.Tethers);
            tethers[0].Subject = "My ship";
            // With the final flag set, the GM's update queues no review; the player is refused
            // that same flag further down.
            Ok(new UpdateCharacterSoulCommand(Id, tethers, new List<Passion>(), "session zero", true));
            Assert.Empty(Hero.PendingAdjudications);
            tethers[1].Subject = "Justice";
            Ok(new UpdateCharacterSoulCommand(Id, tethers, new List<Passion>(), "conversion"));
            tethers[0].Subject = "My crew";
            Ok(new UpdateCharacterSoulCommand(Id, tethers, new List<Passion>(), "mutiny"));
            // The first unflagged change queues an ordinary review; the second queues one marked
            // as a Character-Defining Moment, giving the pattern false, true.
            Assert.Equal(new[] { false, true }, Hero.PendingAdjudications.Select(p => p.Contains("Character-Defining Moment")));
            Refused(new UpdateCharacterSoulCommand(Id, tethers.Take(2).ToList(), new List<Passion>(), "loss"), "3..10");
            Refused(new UpdateCharacterSoulCommand(Id, tethers, new List<Passion> { new Passion { Id = "p", Rank = SoulRank.Minor } }, "urge"), "Passions require");
            Refused(new UpdateCharacterSoulCommand(Id, tethers, new List<Passion>(), "mine", true), "permission_denied", "player");
        }

        [Fact]
        public void XpAwardsAndQuizzesPayOnce()
        {
            Commit();
            Ok(new AwardCharacterXpCommand(Id, "goal.1", 4, "goal reached"));
            // The quiz pays the sum of its answers, 1+1+2+1+1 = 6, so with the 4-point award the
            // total is 10; each award is recorded under its id, and the quiz uses "quiz." plus its
            // id.
            Ok(new SessionQuizCommand(Id, "s1", new[] { 1, 1, 2, 1, 0, 0, 0, 0, 0, 1 }, "session 1"));
            Assert.Equal(10, Hero.Xp);
            Assert.Equal(new[] { "goal.1", "quiz.s1" }, Hero.AwardIds);
            Refused(new AwardCharacterXpCommand(Id, "goal.2", -1, "penalty"), "invalid_award");
            // Reusing quiz id s1 is refused even with different answers, because each award id
            // pays once.
            Refused(new SessionQuizCommand(Id, "s1", new int[10], "again"), "invalid_award");
            Refused(new SessionQuizCommand(Id, "s2", new int[9], "short"), "Ten quiz answers");
        }

        [Fact]
        public void AdvancementPreviewsWithoutTouchingTheSessionThenAdvances()
        {
            Commit();
            // Advancing at 0 XP is refused; 13 XP pays for level 2 and leaves 3, as the preview
            // shows.
            Refused(new AdvanceCharacterCommand(Id, "wits", "lore", "demo.feat.2", "demo.talent.1"), "level_unavailable");
            Ok(new AwardCharacterXpCommand(Id, "goal.1", 13, "goal reached"));
            // Evaluate works on the snapshot entity and returns a proposed copy; Hero.Level stays
            // 1 afterwards, so the preview did not touch the session.
            var preview = AdvancementPreview.Evaluate(Entity, Demo.Rules(), "wits", "lore", "demo.feat.2", "demo.talent.1");
            Assert.True(preview.Accepted, preview.Message);
            Assert.Equal((2, 3), (preview.Proposed.Character.Level, preview.Proposed.Character.Xp));
            Assert.Equal(1, Hero.Level);
            // Swapping the talent for a perk shows that level 2 needs a skill talent among the
            // choices.
            Assert.Contains("Missing skill_talent", AdvancementPreview.Evaluate(Entity, Demo.Rules(), "wits", "lore", "demo.feat.2", "demo.perk.2").Message);
            Ok(new AdvanceCharacterCommand(Id, "wits", "lore", "demo.feat.2", "demo.talent.1"));
            Assert.Equal(("expert", "journeyman", 2), (Entity.Attributes["wits"], Entity.Skills["lore"], Hero.Level));
            Assert.StartsWith("Level 2:", Assert.Single(Hero.PendingAdjudications));
        }

        [Fact]
        public void RulingsAreRequestedOnceAndSettledByTheGm()
        {
            Commit();
            Ok(new RequestCharacterRulingCommand(Id, CharacterRulingKind.Effort, "push through"), "player");
            Refused(new RequestCharacterRulingCommand(Id, CharacterRulingKind.Effort, "push through"), "already pending", "player");
            // Casting 9 to the enum tests a value outside the defined kinds.
            Refused(new RequestCharacterRulingCommand(Id, (CharacterRulingKind)9, "odd"), "Unknown character ruling");
            Refused(new AdjudicateCharacterCommand(Id, 0, "granted"), "permission_denied", "player");
            Ok(new AdjudicateCharacterCommand(Id, 0, "granted"));
            Assert.Empty(Hero.PendingAdjudications);
            // Settling a ruling removes it from the pending list and writes "kind: request =>
            // answer" into the journal.
            Assert.Contains("Effort: push through => granted", Hero.Journal);
            // With no pending ruling left, index 0 is refused.
            Refused(new AdjudicateCharacterCommand(Id, 0, "granted"), "pending ruling");
        }

        [Fact]
        public void ConditionsAreReplacedWithoutDuplicates()
        {
            Commit();
            Ok(new SetCharacterConditionsCommand(Id, new[] { "prone", "prone", "dazed" }, "tripped"));
            // Duplicates are dropped and first-seen order is kept: prone, prone, dazed becomes
            // prone, dazed.
            Assert.Equal(new[] { "prone", "dazed" }, Hero.Conditions);
            Refused(new SetCharacterConditionsCommand(Id, new[] { "" }, "blank"), "Condition labels");
        }

        [Fact]
        public void FrictionTradesStrainForCappedWillpower()
        {
            Commit();
            // Friction adds 1 strain to the named attribute and 1 willpower, from 3 to 4.
            Ok(new TetherFrictionCommand(Id, "truth", "empathy", "lied for a friend"));
            Assert.Equal((1, 4), (Hero.Strain["empathy"], Hero.Willpower));
            Ok(new AdjustCharacterResourceCommand(Id, "wp", 6, "rallied"));
            // 4 + 6 = 10, and a second friction leaves willpower at its cap of 10.
            Ok(new TetherFrictionCommand(Id, "home", "wits", "left home"));
            Assert.Equal(10, Hero.Willpower);
            Refused(new TetherFrictionCommand(Id, "fame", "wits", "none"), "active Tether");
        }

        /// <summary>
        /// Each entry changes exactly one rule on a valid demo hero, so the matching theory row can
        /// expect a single validation error.
        /// </summary>
        static readonly Dictionary<string, Action<EntityState>> Breaks = new Dictionary<string, Action<EntityState>>
        {
            ["catalog"] = e => e.Character.Catalog = null,
            ["name"] = e => e.Character.Name = " ",
            ["level"] = e => e.Character.Level = 11,
            ["level 2"] = e => e.Character.Level = 2,
            ["ancestry"] = e => e.Character.AncestryId = "demo.guardian",
            ["skill"] = e => e.Skills.Remove("lore"),
            ["die"] = e => e.Attributes["wits"] = "legend",
            ["cap"] = e => e.Skills["lore"] = "master",
            ["tethers"] = e => e.Character.Tethers.RemoveAt(0),
            ["passion"] = e => e.Character.Passions.AddRange(new[] { new Passion { Id = "p", Urge = "u", Rank = SoulRank.Minor }, new Passion { Id = "p", Urge = "v", Rank = SoulRank.Minor } }),
            ["item"] = e => e.Character.Items[0].DefinitionId = "demo.axe",
            ["item id"] = e => e.Character.Items[1].Id = "demo.sword",
            ["slot"] = e => e.Character.Items[1].Equipped = true,
            ["hp"] = e => e.Character.Hp = 17,
            ["wp"] = e => e.Character.Willpower = -1,
            ["recoveries"] = e => e.Character.Recoveries = -1,
            ["attribute steps"] = e => e.Attributes["wits"] = "expert",
            ["skill steps"] = e => e.Skills["lore"] = "journeyman",
            ["feat"] = e => e.Character.Choices.Add("demo.feat.2"),
            ["perk"] = e => e.Character.Choices.Remove("demo.perk.1"),
        };

        /// <summary>
        /// The creation flag says whether the broken rule applies only at creation; rows marked
        /// true break budgets or choices that only the level-1 build enforces.
        /// </summary>
        [Theory]
        [InlineData("catalog", false, "catalog is required")]
        [InlineData("name", false, "Name the character")]
        [InlineData("level", false, "Level must be 1..10")]
        [InlineData("level 2", true, "starts at level 1")]
        [InlineData("ancestry", false, "Missing ancestry definition: demo.guardian")]
        [InlineData("skill", false, "every skill")]
        [InlineData("die", false, "Unknown die rank: legend")]
        [InlineData("cap", false, "lore cannot exceed d10 at level 1")]
        [InlineData("tethers", false, "3..10")]
        [InlineData("passion", false, "Passions require unique IDs")]
        [InlineData("item", false, "demo.axe")]
        [InlineData("item id", false, "Item IDs must be unique")]
        [InlineData("slot", false, "share a slot")]
        [InlineData("hp", false, "HP must be 0..16")]
        [InlineData("wp", false, "Willpower must be 0..10")]
        [InlineData("recoveries", false, "Recoveries")]
        [InlineData("attribute steps", true, "attribute dice use 9 of 8 steps")]
        [InlineData("skill steps", true, "skill dice use 15 of 14 steps")]
        [InlineData("feat", true, "Choose one class feat")]
        [InlineData("perk", true, "Choose one ancestry perk")]
        public void ValidateRefusesABrokenCharacter(string change, bool creation, string message)
        {
            var hero = CharacterDemo.Create(Demo.Catalog(), Demo.Rules());
            // A fresh hero passes creation validation first, so any later exception comes from the
            // single change applied next.
            CharacterRules.Validate(hero.Character, hero.Attributes, hero.Skills, Demo.Rules(), true);
            Breaks[change](hero);
            var error = Assert.Throws<ArgumentException>(() => CharacterRules.Validate(hero.Character, hero.Attributes, hero.Skills, Demo.Rules(), creation));
            Assert.Contains(message, error.Message);
            // Creation-only rules leave later edits alone.
            if (creation) CharacterRules.Validate(hero.Character, hero.Attributes, hero.Skills, Demo.Rules(), false);
        }
    }
}
