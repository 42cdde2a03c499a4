/*
 * Checks a token's proposed grid movement. Blocked gathers obstacle cells and the cells other
 * bodies occupy, DirectPath builds a straight cell path, and Evaluate checks the path's start,
 * facing, movement-kind permissions, swept cells and destination. Evaluate returns a preview with
 * the summed distance and an estimated action-point cost, or a refusal message.
 */
using System;
using System.Collections.Generic;

namespace DalsaRen.Core.Spatial {
    public sealed class MovementPreview{
        public bool Legal{get;} public string Message{get;} public double DistanceFeet{get;} public int EstimatedActionPoints{get;}
        public MovementPreview(bool legal,string message,double distance,int actionPoints=0){Legal=legal;Message=message;DistanceFeet=distance;EstimatedActionPoints=actionPoints;}
    }
    /// <summary>Policy m2-euclidean-conservative-v1: distance is the Euclidean length of the submitted path.</summary>
    public static class MovementValidator {
        public static HashSet<GridPoint> Blocked(SpatialBoard board,IEnumerable<SpatialBody> bodies){
            var blocked=new HashSet<GridPoint>(board.Obstacles);
            foreach(var b in bodies) blocked.UnionWith(SpatialGeometry.OccupiedCells(b));
            return blocked;
        }
        public static string CheckCells(SpatialBoard board,HashSet<GridPoint> blocked,IEnumerable<GridPoint> cells){
            foreach(var c in cells){
                // Cell coordinates are compared directly with WidthFeet and HeightFeet; Z is not
                // bounds-checked here.
                if(c.X<0||c.Y<0||c.X>=board.WidthFeet||c.Y>=board.HeightFeet) return "Cell "+c+" lies outside the board.";
                if(blocked.Contains(c)) return "Cell "+c+" is blocked.";
            }
            // Null means every cell is inside the board and unblocked.
            return null;
        }
        /// <summary>
        /// One cell a step along the longest axis, the others rounded: (0,0) to (3,1) gives
        /// (0,0) (1,0) (2,1) (3,1).
        /// </summary>
        public static List<GridPoint> DirectPath(GridPoint from,GridPoint to){
            // n is the largest axis difference; when from equals to it is 0, the loop never runs
            // and the path is just the start point.
            int dx=to.X-from.X,dy=to.Y-from.Y,dz=to.Z-from.Z,n=Math.Max(Math.Abs(dx),Math.Max(Math.Abs(dy),Math.Abs(dz)));var path=new List<GridPoint>{from};
            // AwayFromZero sends halves outward: with dy=1 and n=2, step 1 gives 0.5, which rounds
            // to 1.
            for(int i=1;i<=n;i++) path.Add(new GridPoint(from.X+(int)Math.Round((double)dx*i/n,MidpointRounding.AwayFromZero),from.Y+(int)Math.Round((double)dy*i/n,MidpointRounding.AwayFromZero),from.Z+(int)Math.Round((double)dz*i/n,MidpointRounding.AwayFromZero)));
            return path;
        }
        private static MovementPreview Refuse(string message,double distance=0)=>new MovementPreview(false,message,distance);
        public static MovementPreview Evaluate(SpatialBoard board,SpatialBody body,HashSet<GridPoint> blocked,IReadOnlyList<GridPoint> path,double facing,MovementKind kind,bool gm){
            if(path==null||path.Count==0) return Refuse("The path is empty.");
            if(!path[0].Equals(body.Position)) return Refuse("The path must start at the token's anchor "+body.Position+".");
            if(double.IsNaN(facing)||double.IsInfinity(facing)) return Refuse("Facing must be finite.");
            if((kind==MovementKind.GameMasterPlacement||kind==MovementKind.Elevation)&&!gm) return Refuse(kind+" is GM-only.");
            // Distances are summed step by step, so a zigzag path costs more than the straight
            // line between its ends.
            double distance=0; for(int i=1;i<path.Count;i++) distance+=SpatialGeometry.Distance(path[i-1],path[i]);
            var end=path[path.Count-1];
            if(kind==MovementKind.Rotate&&distance>0) return Refuse("Rotate keeps the anchor.",distance);
            if(kind==MovementKind.Elevation) foreach(var p in path) if(p.X!=body.Position.X||p.Y!=body.Position.Y) return Refuse("Elevation changes Z only.",distance);
            // Epsilon lets a shift exactly equal to STEP pass despite floating-point error.
            if(kind==MovementKind.Shift&&distance>body.Profile.StepFeet+SpatialGeometry.Epsilon) return Refuse("Shift is limited to STEP ("+body.Profile.StepFeet+" ft).",distance);
            // Jumps and flights are checked at the landing only, and GM placement at the destination only.
            if(kind!=MovementKind.JumpFlight&&kind!=MovementKind.GameMasterPlacement)
                for(int i=1;i<path.Count;i++){var error=CheckCells(board,blocked,SpatialGeometry.SweptCells(body.At(path[i-1]),path[i]));if(error!=null) return Refuse("Step "+i+": "+error,distance);}
            // The destination is tested with the requested facing normalized, while the swept
            // steps use the body's own facing at each previous point.
            var final=CheckCells(board,blocked,SpatialGeometry.OccupiedCells(body.At(end,SpatialGeometry.Normalize(facing))));
            if(final!=null) return Refuse("Destination: "+final,distance);
            // Distance 12 with stride 5 gives ceil(2.4) = 3 AP; subtracting Epsilon keeps an exact
            // multiple such as 10/5 at 2 rather than rounding up to 3.
            int ap=kind==MovementKind.GameMasterPlacement?0:(int)Math.Ceiling(distance/body.Profile.StrideFeet-SpatialGeometry.Epsilon);
            return new MovementPreview(true,kind==MovementKind.GameMasterPlacement?"Legal GM placement: destination is clear; no AP cost.":"Legal: path and destination are clear.",distance,ap);
        }
    }
}
