/*
 * Declares enums for facing arcs and the kinds of movement.
 */
namespace DalsaRen.Core.Spatial
{
    public enum FacingArc { Front, LeftFlank, Rear, RightFlank }
    public enum MovementKind { Ordinary, Shift, JumpFlight, GameMasterPlacement, Crawl, Slithering, Rotate, Elevation }
}
