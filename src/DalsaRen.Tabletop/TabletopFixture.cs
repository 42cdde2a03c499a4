/*
 * Builds the demo game from fixed rules, a board with blocked cells and three tokens.
 * CreateEmptySession makes a session with a time-based seed. CreateSession then sends one board
 * command, followed by a create command and a place command for each token, all as the GM. Setup
 * throws on the first refusal.
 */
using System;
using System.Collections.Generic;
using DalsaRen.Application;
using DalsaRen.Application.Commands;
using DalsaRen.Application.State;
using DalsaRen.Core.Configuration;
using DalsaRen.Core.Randomness;
using DalsaRen.Core.Spatial;
using UnityEngine;

namespace DalsaRen.Tabletop
{
    /// <summary>
    /// The demo table: rules, a 40 x 30 ft board with pillars, and the demo tokens. The player
    /// controls the hero; the ogre and the serpent are the GM's.
    /// </summary>
    public sealed class TabletopFixture : MonoBehaviour
    {
        /// <summary>
        /// One static instance serves every session this class creates.
        /// </summary>
        public static ResolutionRules Rules { get; } = new ResolutionRules("demo-1", "demo-fingerprint", 1, 10, 5, 1, 1,
            new[] { new DiceRank("novice", 4, 0), new DiceRank("apprentice", 6, 1), new DiceRank("journeyman", 8, 2), new DiceRank("expert", 10, 3), new DiceRank("master", 12, 4) },
            new[] { new SkillDefinition("melee", "might"), new SkillDefinition("athletics", "might"), new SkillDefinition("ranged", "finesse"), new SkillDefinition("stealth", "finesse"),
                new SkillDefinition("medicine", "wits"), new SkillDefinition("lore", "wits"), new SkillDefinition("insight", "empathy"), new SkillDefinition("persuasion", "empathy") },
            new[] { 12 }, new[] { 1 }, new Dictionary<string, string> { ["rules"] = "demo" });

        /// <summary>
        /// Each rectangle is x, y, width and height in grid cells, and CreateSession blocks every
        /// cell it covers.
        /// </summary>
        public RectInt[] Obstacles = { new RectInt(14, 10, 2, 2), new RectInt(26, 18, 2, 2) };

        /// <summary>
        /// The seed is forced odd, because SeededRandomSource refuses zero.
        /// </summary>
        public GameSession CreateEmptySession() { return new GameSession(Rules, new SeededRandomSource((uint)DateTime.UtcNow.Ticks | 1), new HostPermissionPolicy("gm")); }
        public GameSession CreateSession()
        {
            // A 40 by 30 ft board matches TabletopInput's default navigation bounds.
            var session = CreateEmptySession(); var board = new SpatialBoard { WidthFeet = 40, HeightFeet = 30 };
            // RectInt(14, 10, 2, 2) blocks the four cells (14,10), (15,10), (14,11) and (15,11),
            // all at height 0.
            foreach (var o in Obstacles) for (var x = o.x; x < o.x + o.width; x++) for (var y = o.y; y < o.y + o.height; y++) board.Obstacles.Add(new GridPoint(x, y, 0));
            Execute(session, new ConfigureBoardCommand(board));
            // Plain, Tall and Long footprints: 2 ft, 3 wide and 6 high, 2 wide and 6 long.
            Token(session, "hero", "player", new SpatialProfile { Id = "humanoid", Size = "2", StrideFeet = 6, StepFeet = 2, ReachFloorFeet = 0, ReachCeilingFeet = 4, Provenance = "Demo fixture" }, new GridPoint(6, 6, 0));
            // Reach starts at 2 ft and the dead zone is 2 ft, so ReachPreview reports a target
            // closer than 2 ft as out of reach and with the -2 penalty.
            Token(session, "ogre", null, new SpatialProfile { Id = "giant", Size = "3T6", StrideFeet = 8, StepFeet = 3, ReachFloorFeet = 2, ReachCeilingFeet = 9, DeadZoneFeet = 2, DeadZonePenalty = -2, Provenance = "Demo fixture" }, new GridPoint(20, 20, 0));
            Token(session, "serpent", null, new SpatialProfile { Id = "serpent", Size = "2L6", StrideFeet = 8, StepFeet = 2, ReachFloorFeet = 0, ReachCeilingFeet = 6, DeadZoneFeet = 1, DeadZonePenalty = -1, Provenance = "Demo fixture" }, new GridPoint(30, 8, 0));
            return session;
        }
        /// <summary>
        /// A token without a controller is the GM's and counts as an adversary.
        /// </summary>
        private static void Token(GameSession session, string id, string controller, SpatialProfile profile, GridPoint anchor)
        {
            // Every token gets the same ranks: apprentice in every attribute, apprentice in melee
            // and novice in athletics.
            var attributes = new Dictionary<string, string>(); foreach (var attribute in ResolutionRules.AttributeIds) attributes[attribute] = "apprentice";
            // IsAdversary follows from the missing controller, so the hero is the only
            // non-adversary.
            Execute(session, new CreateEntityCommand(new EntityState { Id = id, ControllerId = controller, IsAdversary = controller == null, Attributes = attributes, Skills = new Dictionary<string, string> { ["melee"] = "apprentice", ["athletics"] = "novice" } }));
            Execute(session, new PlaceEntityCommand(id, profile, anchor));
        }
        /// <summary>
        /// Each command is sent as the gm identity at the session's current revision. A refusal
        /// becomes an exception carrying the outcome message.
        /// </summary>
        private static void Execute(GameSession session, IGameCommand command) { var outcome = session.Execute("gm", session.Revision, command); if (!outcome.Accepted) throw new InvalidOperationException(outcome.Message); }
    }
}
