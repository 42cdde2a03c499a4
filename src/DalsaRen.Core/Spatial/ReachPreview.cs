/*
 * Measures the edge distance between two bodies and reports whether it lies within the attacker's
 * reach band, with both ends of the band widened by Epsilon.
 */
namespace DalsaRen.Core.Spatial {
    /// <summary>Edge distance from attacker to target against the attacker's reach band and dead zone.</summary>
    public sealed class ReachPreview{
        public double DistanceFeet{get;} public string Message{get;}
        public ReachPreview(SpatialBody attacker,SpatialBody target){
            var p=attacker.Profile; DistanceFeet=SpatialGeometry.EdgeDistance(attacker,target);
            bool within=DistanceFeet>=p.ReachFloorFeet-SpatialGeometry.Epsilon&&DistanceFeet<=p.ReachCeilingFeet+SpatialGeometry.Epsilon;
            // The dead-zone test is separate from the reach test, so a target within reach can
            // still take the penalty.
            Message=(within?"Within reach":"Out of reach")+" ("+p.ReachFloorFeet+"–"+p.ReachCeilingFeet+" ft)"+(DistanceFeet<p.DeadZoneFeet-SpatialGeometry.Epsilon?"; dead zone: "+p.DeadZonePenalty+" to the check.":".");
        }
    }
}
