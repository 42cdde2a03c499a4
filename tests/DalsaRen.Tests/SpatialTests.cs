/*
 * Checks the spatial geometry directly (footprint parsing, occupied cells, facing arcs, edge
 * distance and reach previews), then checks movement through SpatialInteraction and
 * MoveEntityCommand on the walled Table board. Body builds bodies from Table.Profile, so each has
 * a 0–5 ft reach band and a -2 dead-zone penalty unless told otherwise. Within a movement test one
 * session is shared, so each accepted move sets where the next path must start.
 */
using System;
using System.Linq;
using DalsaRen.Application;
using DalsaRen.Application.Commands;
using DalsaRen.Core.Spatial;
using Xunit;

namespace DalsaRen.Tests
{
    public class SpatialTests
    {
        static SpatialBody Body(int x, int y, string size = "2", double facing = 0, int z = 0, double deadZone = 0) =>
            new SpatialBody { Position = new GridPoint(x, y, z), FacingDegrees = facing, Profile = Table.Profile(size, deadZone: deadZone) };

        [Theory]
        [InlineData("2", 2, 2, 2)]
        [InlineData("3T6", 3, 3, 6)]
        [InlineData("4L9", 4, 9, 4)]
        public void FootprintsParse(string size, int width, int length, int height)
        {
            // A bare number sets all three sides. T gives the height and L gives the length, while
            // the other sides take the first number: 3T6 is 3 by 3 by 6, and 4L9 is 4 by 9 by 4.
            var f = Footprint.Parse(size);
            Assert.Equal((width, length, height), (f.WidthFeet, f.LengthFeet, f.HeightFeet));
        }

        [Theory]
        [InlineData(null)] [InlineData("4L3")]
        public void FootprintsRefuseBadNotation(string size) => Assert.Throws<ArgumentException>(() => Footprint.Parse(size));

        [Fact]
        public void OccupiedCellsFollowSizeAndFacing()
        {
            // A 2 ft square anchored at (1,1) covers the 2×2 cells from its anchor upward in x and
            // in y.
            Assert.Equal(new[] { (1, 1), (1, 2), (2, 1), (2, 2) }, SpatialGeometry.OccupiedCells(Body(1, 1)).Select(c => (c.X, c.Y)).OrderBy(c => c));
            // A 4L9 trails 5 ft behind its anchor square: y -5..3 at facing 0, x -5..3 at facing 90.
            var north = SpatialGeometry.OccupiedCells(Body(0, 0, "4L9"));
            // 36 cells is 4 × 9.
            Assert.Equal((36, 0, 3, -5, 3), (north.Count, north.Min(c => c.X), north.Max(c => c.X), north.Min(c => c.Y), north.Max(c => c.Y)));
            var east = SpatialGeometry.OccupiedCells(Body(0, 0, "4L9", 90));
            Assert.Equal((36, -5, 3, 0, 3), (east.Count, east.Min(c => c.X), east.Max(c => c.X), east.Min(c => c.Y), east.Max(c => c.Y)));
            // Turned 45 degrees a 2 ft square is a diamond over its 4 centre cells and the 8 beside them.
            Assert.Equal(12, SpatialGeometry.OccupiedCells(Body(1, 1, "2", 45)).Count);
        }

        /// <summary>
        /// Each row keeps the observing body at (10,10) and changes only the other body's anchor or
        /// the facing, so each row pins one arc boundary.
        /// </summary>
        [Theory]
        [InlineData(15, 10, 0, FacingArc.Front)]
        [InlineData(15, 8, 0, FacingArc.RightFlank)]
        [InlineData(15, 5, 0, FacingArc.Rear)]
        [InlineData(5, 8, 0, FacingArc.LeftFlank)]
        [InlineData(5, 10, 0, FacingArc.Front)]
        [InlineData(12, 15, -90, FacingArc.RightFlank)]
        public void FacingArcsAreClockwise(int x, int y, double facing, FacingArc arc) =>
            Assert.Equal(arc, SpatialGeometry.Arc(Body(10, 10, facing: facing), Body(x, y)));

        /// <summary>
        /// Distance is measured between nearest edges of two 2 ft squares. Anchors 5 and 6 apart
        /// leave gaps of 3 and 4, giving 5. Overlapping bodies give 0. A 5 ft lift over a 2 ft
        /// height leaves 3.
        /// </summary>
        [Theory]
        [InlineData(5, 6, 0, 5)]
        [InlineData(1, 1, 0, 0)]
        [InlineData(0, 0, 5, 3)]
        public void EdgeDistanceBetweenBodies(int x, int y, int z, double feet) =>
            Assert.Equal(feet, SpatialGeometry.EdgeDistance(Body(0, 0), Body(x, y, z: z)), 9);

        [Fact]
        public void ReachAgainstBandAndDeadZone()
        {
            var near = new ReachPreview(Body(0, 0), Body(5, 0));
            // Anchors 5 apart leave a 3 ft edge gap, inside the 0–5 ft band; 10 apart leave 8,
            // which is out of reach.
            Assert.Equal((3.0, "Within reach (0–5 ft)."), (near.DistanceFeet, near.Message));
            Assert.StartsWith("Out of reach", new ReachPreview(Body(0, 0), Body(10, 0)).Message);
            // A 5 ft dead zone covers the 3 ft gap, so the penalty is appended to the message.
            Assert.EndsWith("dead zone: -2 to the check.", new ReachPreview(Body(0, 0, deadZone: 5), Body(5, 0)).Message);
        }

        [Fact]
        public void LegalWalkThroughTheDragInteraction()
        {
            var s = Table.Board();
            // The interaction acts as p1, who controls the hero, and Begin returns true for an
            // Ordinary move.
            var drag = new SpatialInteraction(s, new HostPermissionPolicy("gm"), "p1");
            drag.Select("hero");
            Assert.True(drag.Begin(MovementKind.Ordinary));
            drag.PreviewAt(new GridPoint(3, 1), 90);
            // PreviewAt fills in single-cell steps, and the path starts at the hero's anchor.
            Assert.Equal(new[] { new GridPoint(0, 0), new GridPoint(1, 0), new GridPoint(2, 1), new GridPoint(3, 1) }, drag.Path);
            Assert.True(drag.Preview.Legal, drag.Preview.Message);
            var done = drag.Commit();
            Table.Ok(done);
            // One straight and one diagonal step at each end: 2 + sqrt 2 ft, one 5 ft stride.
            Assert.Contains("to=(3,1,0)/90; kind=Ordinary; distance_ft=3.414; estimated_AP=1", done.Events.Single().Details);
        }

        [Fact]
        public void MovementKindsAreChecked()
        {
            var s = Table.Board();
            // DirectPath gives the straight cell line with both ends included.
            GridPoint[] Line(int x) => MovementValidator.DirectPath(new GridPoint(0, 0), new GridPoint(x, 0)).ToArray();
            string Move(string actor, GridPoint[] path, MovementKind kind, double facing = 0)
            {
                var outcome = s.Run(actor, new MoveEntityCommand("hero", path, facing, kind, "r"));
                return outcome.Accepted ? "ok" : outcome.ErrorCode + ": " + outcome.Message;
            }
            // The wall is at x 5: walking to x 6 sweeps into it on the fourth step; jumping lands clear.
            Assert.Equal("invalid_movement: Step 4: Cell (5,0,0) is blocked.", Move("p1", Line(6), MovementKind.Ordinary));
            // Two cells are 2 ft, which is over the 1 ft STEP set in Table.Board.
            Assert.Equal("invalid_movement: Shift is limited to STEP (1 ft).", Move("p1", Line(2), MovementKind.Shift));
            Assert.Equal("invalid_movement: Elevation is GM-only.", Move("p1", new[] { new GridPoint(0, 0), new GridPoint(0, 0, 5) }, MovementKind.Elevation));
            // Only the part before the colon is compared, so the message text is free to change.
            Assert.Equal("permission_denied", Move("p1", Line(9), MovementKind.GameMasterPlacement).Split(':')[0]);
            Assert.Equal("invalid_movement: The path is empty.", Move("p1", new GridPoint[0], MovementKind.Ordinary));
            Assert.Equal("invalid_movement: The path must start at the token's anchor (0,0,0).", Move("p1", new[] { new GridPoint(1, 0) }, MovementKind.Ordinary));
            Assert.Equal("invalid_movement: Facing must be finite.", Move("p1", Line(1), MovementKind.Ordinary, double.NaN));
            Assert.Equal("invalid_movement: Rotate keeps the anchor.", Move("p1", Line(1), MovementKind.Rotate));
            // Even for the GM, a 2 ft body at anchor 19 covers x 20, past the 20 ft board.
            Assert.Equal("invalid_movement: Destination: Cell (20,0,0) lies outside the board.", Move("gm", new[] { new GridPoint(0, 0), new GridPoint(19, 0) }, MovementKind.GameMasterPlacement));
            Assert.Equal("invalid_movement: Elevation changes Z only.", Move("gm", new[] { new GridPoint(0, 0), new GridPoint(1, 0, 5) }, MovementKind.Elevation));
            // From here the accepted moves chain, each path starting where the last one ended.
            Assert.Equal("ok", Move("p1", Line(1), MovementKind.Shift));
            Assert.Equal("ok", Move("p1", new[] { new GridPoint(1, 0) }, MovementKind.Rotate, 180));
            // The jump from (1,0) to (6,0) crosses the wall at x 5 and is accepted.
            Assert.Equal("ok", Move("p1", new[] { new GridPoint(1, 0), new GridPoint(6, 0) }, MovementKind.JumpFlight));
            Assert.Equal("ok", Move("gm", new[] { new GridPoint(6, 0), new GridPoint(6, 0, 5) }, MovementKind.Elevation));
            // Elevation changed only z, leaving the hero at (6,0) raised 5 ft.
            Assert.Equal(new GridPoint(6, 0, 5), s.Snapshot.State.Entities["hero"].Spatial.Position);
        }
    }
}
