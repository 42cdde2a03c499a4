/*
 * Works out where bodies sit on a one-foot grid. A body's footprint becomes a rectangle rotated
 * about its anchor. Rasterize collects the cells that overlap a convex polygon by more than a
 * boundary touch, and a move sweeps the convex hull of the start and end rectangles. EdgeDistance
 * adds vertical clearance to the nearest horizontal gap, and Arc classifies a target's bearing
 * against the observer's facing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalsaRen.Core.Spatial {
    public static class SpatialGeometry {
        // Exact rational boundaries, with solely this absolute tolerance added. No center
        // or endpoint is rounded; half-cell boundaries remain exactly representable.
        public const double Epsilon=1e-8;
        public static double Normalize(double degrees){
            if(double.IsNaN(degrees)||double.IsInfinity(degrees)) throw new ArgumentException("Facing must be finite.");
            // Double remainder keeps the dividend's sign, so -90 % 360 is -90; adding 360 and
            // reducing again yields 270.
            return ((degrees%360.0)+360.0)%360.0;
        }
        /// <summary>
        /// The anchor is the centre of the width-by-width square whose lower corner is Position, so
        /// width 3 at (4,7) gives (5.5, 8.5); length plays no part here.
        /// </summary>
        public static PlanePoint Anchor(SpatialBody body)=>new PlanePoint(body.Position.X+body.Profile.Footprint.WidthFeet/2.0,body.Position.Y+body.Profile.Footprint.WidthFeet/2.0);
        public static PlanePoint[] Corners(SpatialBody body){
            var f=body.Profile.Footprint; var h=f.WidthFeet/2.0; var center=Anchor(body); var radians=Normalize(body.FacingDegrees)*Math.PI/180.0;
            double c=Math.Cos(radians),s=Math.Sin(radians);
            // Local x is the torso-perpendicular centered extent; local y is the centered
            // facing extent for Long, trailing behind on local Y-. Compass degrees increase
            // clockwise, with 0/North at Y+ and 90 at X+, as Arc and the token views take them.
            var local=new[]{new PlanePoint(-h,h-f.LengthFeet),new PlanePoint(h,h-f.LengthFeet),new PlanePoint(h,h),new PlanePoint(-h,h)};
            // Rotates clockwise by the facing: at 90 degrees c is 0 and s is 1, so local (0,h)
            // lands at center plus (h,0), pointing along X+.
            return local.Select(p=>new PlanePoint(center.X+p.X*c+p.Y*s,center.Y-p.X*s+p.Y*c)).ToArray();
        }
        public static HashSet<GridPoint> OccupiedCells(SpatialBody body)=>Rasterize(Corners(body));
        public static HashSet<GridPoint> SweptCells(SpatialBody body,GridPoint destination)=>Rasterize(Hull(Corners(body).Concat(Corners(body.At(destination)) ).ToArray()));
        public static HashSet<GridPoint> Rasterize(PlanePoint[] polygon){
            // Epsilon pulls the bounds inward, so a polygon edge lying exactly on a grid line adds
            // no extra row or column of candidate cells.
            var cells=new HashSet<GridPoint>(); int minX=(int)Math.Floor(polygon.Min(p=>p.X)+Epsilon),maxX=(int)Math.Ceiling(polygon.Max(p=>p.X)-Epsilon),minY=(int)Math.Floor(polygon.Min(p=>p.Y)+Epsilon),maxY=(int)Math.Ceiling(polygon.Max(p=>p.Y)-Epsilon);
            for(int x=minX;x<maxX;x++) for(int y=minY;y<maxY;y++) if(Overlaps(polygon,new[]{new PlanePoint(x,y),new PlanePoint(x+1,y),new PlanePoint(x+1,y+1),new PlanePoint(x,y+1)})) cells.Add(new GridPoint(x,y,0));
            return cells;
        }
        private static bool Overlaps(PlanePoint[] a,PlanePoint[] b){ foreach(var poly in new[]{a,b}) for(int i=0;i<poly.Length;i++){var p=poly[i];var q=poly[(i+1)%poly.Length];double nx=p.Y-q.Y,ny=q.X-p.X;
                    double amin=a.Min(v=>v.X*nx+v.Y*ny),amax=a.Max(v=>v.X*nx+v.Y*ny),bmin=b.Min(v=>v.X*nx+v.Y*ny),bmax=b.Max(v=>v.X*nx+v.Y*ny);
                    // An axis where the projections only touch or lie apart separates the shapes,
                    // so shared edges and corners count as no overlap.
                    if(amax<=bmin+Epsilon||bmax<=amin+Epsilon) return false;}
            return true; }
        private static double Cross(PlanePoint o,PlanePoint a,PlanePoint b)=>(a.X-o.X)*(b.Y-o.Y)-(a.Y-o.Y)*(b.X-o.X);
        private static PlanePoint[] Hull(PlanePoint[] points){ var sorted=points.OrderBy(p=>p.X).ThenBy(p=>p.Y).ToArray(); var hull=new List<PlanePoint>();
            // The hull is built as lower and upper monotone chains over points sorted by X then Y;
            // a cross product at or below Epsilon drops collinear and near-collinear points, so
            // only strict turns remain.
            foreach(var p in sorted){while(hull.Count>=2&&Cross(hull[hull.Count-2],hull[hull.Count-1],p)<=Epsilon)hull.RemoveAt(hull.Count-1);hull.Add(p);}
            int lower=hull.Count;
            for(int i=sorted.Length-2;i>=0;i--){var p=sorted[i];while(hull.Count>lower&&Cross(hull[hull.Count-2],hull[hull.Count-1],p)<=Epsilon)hull.RemoveAt(hull.Count-1);hull.Add(p);}
            // The upper chain ends on the first sorted point, which is already in the hull, so
            // that duplicate is removed.
            hull.RemoveAt(hull.Count-1);return hull.ToArray(); }
        public static double Distance(GridPoint a,GridPoint b)=>Math.Sqrt(Math.Pow((double)a.X-b.X,2)+Math.Pow((double)a.Y-b.Y,2)+Math.Pow((double)a.Z-b.Z,2));
        public static double EdgeDistance(SpatialBody a,SpatialBody b){
            var pa=Corners(a);var pb=Corners(b);double d=Overlaps(pa,pb)?0.0:double.MaxValue;
            for(int i=0;i<4;i++)for(int j=0;j<4;j++){d=Math.Min(d,PointSegment(pa[i],pb[j],pb[(j+1)%4]));d=Math.Min(d,PointSegment(pb[j],pa[i],pa[(i+1)%4]));}
            // The vertical gap is how far one body's base sits above the other's top, using each
            // footprint height; overlapping height ranges give zero.
            double dz=Math.Max(0,Math.Max((double)b.Position.Z-a.Position.Z-a.Profile.Footprint.HeightFeet,(double)a.Position.Z-b.Position.Z-b.Profile.Footprint.HeightFeet));
            return Math.Sqrt(d*d+dz*dz);
        }
        private static double PointSegment(PlanePoint p,PlanePoint a,PlanePoint b){
            double vx=b.X-a.X,vy=b.Y-a.Y,t=Math.Max(0,Math.Min(1,((p.X-a.X)*vx+(p.Y-a.Y)*vy)/(vx*vx+vy*vy)));
            return Math.Sqrt(Math.Pow(p.X-a.X-t*vx,2)+Math.Pow(p.Y-a.Y-t*vy,2));
        }
        public static FacingArc Arc(SpatialBody observer,SpatialBody target){
            // Passing X before Y to Atan2 gives a compass bearing, 0 along Y+ and 90 along X+, and
            // subtracting the observer's facing makes it relative.
            var a=Anchor(observer);var b=Anchor(target);double bearing=Normalize(Math.Atan2(b.X-a.X,b.Y-a.Y)*180.0/Math.PI-observer.FacingDegrees);
            // Front spans 270..90 crossing 0, Rear spans 135..225 crossing 180; the flanks fill 90..135 and 225..270.
            if(bearing<=90+Epsilon||bearing>=270-Epsilon) return FacingArc.Front;if(bearing>=135-Epsilon&&bearing<=225+Epsilon) return FacingArc.Rear;return bearing<180?FacingArc.RightFlank:FacingArc.LeftFlank;
        }
    }
}
