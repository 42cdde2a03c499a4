/*
 * Holds the Table helpers that RulesTests and SpatialTests also use, together with tests of
 * revisions, rewind, the audit trail, and the entity and board commands. Run always submits at the
 * session's current revision, so stale_revision only appears when Execute is called directly with
 * an older revision. Refused commands are expected to leave the revision unchanged, which
 * EntityCommandsRefuseBadInput checks. Board uses the default seed 7 and places a 2 ft hero with a
 * 1 ft STEP at the origin, beside a wall.
 */
using System.Collections.Generic;
using System.Linq;
using DalsaRen.Application;
using DalsaRen.Application.Commands;
using DalsaRen.Application.State;
using DalsaRen.Core.Randomness;
using DalsaRen.Core.Spatial;
using Xunit;

namespace DalsaRen.Tests
{
    /// <summary>A demo session with the GM "gm" and plain (non-character) entities.</summary>
    static class Table
    {
        /// <summary>
        /// HostPermissionPolicy is given gm, the actor these tests treat as game master; p1 and p2
        /// get permission_denied for GM-only commands.
        /// </summary>
        public static GameSession Session(uint seed = 7) => new GameSession(Demo.Rules(), new SeededRandomSource(seed), new HostPermissionPolicy("gm"));
        /// <summary>
        /// All four attributes and the melee skill are novice. CreateEntityCommand needs all four
        /// attributes (without wits it returns invalid_attributes) and refuses unknown skills.
        /// </summary>
        public static EntityState Entity(string id, string controller = null, bool adversary = false) => new EntityState { Id = id, ControllerId = controller, IsAdversary = adversary,
            Attributes = new Dictionary<string, string> { ["might"] = "novice", ["finesse"] = "novice", ["wits"] = "novice", ["empathy"] = "novice" }, Skills = new Dictionary<string, string> { ["melee"] = "novice" } };
        /// <summary>
        /// Size uses Footprint.Parse notation. Reach runs from 0 to 5 ft, and a dead zone, when
        /// set, costs -2 on the check, as ReachAgainstBandAndDeadZone shows.
        /// </summary>
        public static SpatialProfile Profile(string size = "2", double step = 5, double deadZone = 0) => new SpatialProfile { Id = "token", Size = size, StrideFeet = 5, StepFeet = step,
            ReachFloorFeet = 0, ReachCeilingFeet = 5, DeadZoneFeet = deadZone, DeadZonePenalty = -2, Provenance = "test" };
        /// <summary>
        /// Always submits at the current revision, so the command is never stale.
        /// </summary>
        public static CommandOutcome Run(this GameSession session, string actor, IGameCommand command) => session.Execute(actor, session.Revision, command);
        /// <summary>
        /// Puts the error code and message into the failure text.
        /// </summary>
        public static void Ok(CommandOutcome outcome) => Assert.True(outcome.Accepted, outcome.ErrorCode + ": " + outcome.Message);
        public static GameSession Board()
        {
            var s = Session(); var board = new SpatialBoard { WidthFeet = 20, HeightFeet = 20 };
            // A wall at x 5, y 0..9.
            for (int y = 0; y < 10; y++) board.Obstacles.Add(new GridPoint(5, y));
            // The board must be configured before placing; without one, placement fails with
            // board_missing.
            Ok(s.Run("gm", new ConfigureBoardCommand(board))); Ok(s.Run("gm", new CreateEntityCommand(Entity("hero", "p1"))));
            // A 1 ft STEP lets MovementKindsAreChecked refuse a 2 ft Shift.
            Ok(s.Run("gm", new PlaceEntityCommand("hero", Profile(step: 1), new GridPoint(0, 0)))); return s;
        }
    }

    public class SessionTests
    {
        [Fact]
        public void StaleRevisionRewindAndAudit()
        {
            var s = Table.Session();
            Table.Ok(s.Run("gm", new CreateEntityCommand(Table.Entity("hero"))));
            // The first create moved the revision to 1, so a command based on 0 is stale, and the
            // rejection is still written to the audit.
            Assert.Equal("stale_revision", s.Execute("gm", 0, new CreateEntityCommand(Table.Entity("other"))).ErrorCode);
            Assert.Equal("permission_denied", s.Rewind("p1", 1, 0, "undo").ErrorCode);
            // Snapshot 2 lies past revision 1, and a blank reason is refused as well, both with
            // invalid_rewind.
            Assert.Equal("invalid_rewind", s.Rewind("gm", 1, 2, "undo").ErrorCode);
            Assert.Equal("invalid_rewind", s.Rewind("gm", 1, 0, " ").ErrorCode);
            Assert.True(s.Rewind("gm", 1, 0, "undo").Accepted);
            // The rewind is itself revision 2, yet the state is back at snapshot 0 with no
            // entities.
            Assert.Equal((2, 0), (s.Revision, s.Snapshot.State.Entities.Count));
            // The next commit replaces the abandoned future.
            Table.Ok(s.Run("gm", new CreateEntityCommand(Table.Entity("other"))));
            // Two entries remain, snapshot 0 and the new commit at index 1; the snapshot that held
            // hero is no longer in history.
            Assert.Equal((2, 1), (s.HistoryCount, s.HistoryIndex));
            // Audit lines are matched as whole strings. A null controller is written as GM.
            Assert.Contains("revision=1; actor=gm; command=CreateEntityCommand; rules=demo-1/demo-fingerprint; entity_created: hero; controller=GM", s.Audit);
            Assert.Contains("rejected; revision=1; code=stale_revision; Command was based on stale state.", s.Audit);
            Assert.Contains("revision=2; actor=gm; rewound: snapshot=0; reason=undo", s.Audit);
        }

        [Fact]
        public void EntityCreateTransferAndOverride()
        {
            var s = Table.Session();
            Table.Ok(s.Run("gm", new CreateEntityCommand(Table.Entity("hero"))));
            Table.Ok(s.Run("gm", new TransferControlCommand("hero", "p1")));
            // Runs after the transfer, so the override applies to a player-controlled entity.
            var moved = s.Run("gm", new OverrideAttributeCommand("hero", "might", "expert", "blessing"));
            Table.Ok(moved);
            var hero = s.Snapshot.State.Entities["hero"];
            Assert.Equal(("p1", "expert"), (hero.ControllerId, hero.Attributes["might"]));
            // Details hold the entity/attribute pair, the old and new values, and the reason.
            Assert.Equal("hero/might; from=novice; to=expert; reason=blessing", moved.Events.Single().Details);
        }

        [Fact]
        public void EntityCommandsRefuseBadInput()
        {
            var s = Table.Session();
            Table.Ok(s.Run("gm", new CreateEntityCommand(Table.Entity("hero"))));
            // Each variant differs from a valid entity in one field only, so each case maps to one
            // error code.
            var three = Table.Entity("x"); three.Attributes.Remove("wits");
            var badSkill = Table.Entity("x"); badSkill.Skills["swim"] = "novice";
            var badDie = Table.Entity("x"); badDie.Attributes["might"] = "d7";
            var cases = new (IGameCommand command, string code)[] {
                (new CreateEntityCommand(Table.Entity("bad id")), "invalid_id"),
                (new CreateEntityCommand(Table.Entity("hero")), "duplicate_entity"),
                (new CreateEntityCommand(three), "invalid_attributes"),
                (new CreateEntityCommand(badSkill), "unknown_skill"),
                (new CreateEntityCommand(badDie), "invalid_input"),
                (new TransferControlCommand("ghost", "p1"), "entity_missing"),
                (new OverrideAttributeCommand("hero", "might", "expert", ""), "reason_required"),
                (new OverrideAttributeCommand("hero", "luck", "expert", "r"), "unknown_attribute") };
            foreach (var c in cases) Assert.Equal(c.code, s.Run("gm", c.command).ErrorCode);
            // None of the refused commands moved the revision past the first create.
            Assert.Equal(1, s.Revision);
        }

        [Fact]
        public void BoardConfigurePlaceAndMove()
        {
            var s = Table.Board();
            // GM placement checks the destination only, so the straight line through the wall is allowed.
            var move = s.Run("gm", new MoveEntityCommand("hero", new[] { new GridPoint(0, 0), new GridPoint(10, 12) }, 90, MovementKind.GameMasterPlacement, "teleport"));
            Table.Ok(move);
            // distance_ft is the straight length sqrt(10² + 12²) ≈ 15.62, a GM placement is
            // estimated at 0 AP, and the facing goes from 0 to 90.
            Assert.Equal("hero; from=(0,0,0)/0; to=(10,12,0)/90; kind=GameMasterPlacement; distance_ft=15.62; estimated_AP=0; AP_spent=none; path=(0,0,0) > (10,12,0); reason=teleport", move.Events.Single().Details);
            var state = s.Snapshot.State;
            // Moving the hero leaves the ten wall cells in place.
            Assert.Equal((new GridPoint(10, 12), 10), (state.Entities["hero"].Spatial.Position, state.Board.Obstacles.Count));
        }

        [Fact]
        public void BoardCommandsRefuseBadInput()
        {
            var empty = Table.Session();
            Table.Ok(empty.Run("gm", new CreateEntityCommand(Table.Entity("hero"))));
            // Without a board, placing fails with board_missing and moving an unplaced entity
            // fails with not_placed.
            Assert.Equal("board_missing", empty.Run("gm", new PlaceEntityCommand("hero", Table.Profile(), new GridPoint(0, 0))).ErrorCode);
            Assert.Equal("not_placed", empty.Run("gm", new MoveEntityCommand("hero", new[] { new GridPoint(0, 0) }, 0)).ErrorCode);
            // A PolicyVersion other than the default is refused as invalid_input.
            Assert.Equal("invalid_input", empty.Run("gm", new ConfigureBoardCommand(new SpatialBoard { WidthFeet = 20, HeightFeet = 20, PolicyVersion = "other" })).ErrorCode);
            var s = Table.Board();
            Table.Ok(s.Run("gm", new CreateEntityCommand(Table.Entity("orc"))));
            // Once the board is in use it cannot be reconfigured. The orc at (1,1) would overlap
            // the 2 ft hero at the origin, 4L3 does not parse, and a GM placement needs a reason.
            var cases = new (IGameCommand command, string code)[] {
                (new ConfigureBoardCommand(new SpatialBoard { WidthFeet = 30, HeightFeet = 30 }), "board_in_use"),
                (new PlaceEntityCommand("hero", Table.Profile(), new GridPoint(8, 8)), "already_placed"),
                (new PlaceEntityCommand("orc", Table.Profile(), new GridPoint(1, 1)), "blocked_placement"),
                (new PlaceEntityCommand("orc", Table.Profile("4L3"), new GridPoint(8, 8)), "invalid_input"),
                (new MoveEntityCommand("hero", new[] { new GridPoint(0, 0), new GridPoint(9, 9) }, 0, MovementKind.GameMasterPlacement), "reason_required") };
            foreach (var c in cases) Assert.Equal(c.code, s.Run("gm", c.command).ErrorCode);
        }
    }
}
