/*
 * Defines the serializable spatial data. A profile holds a body's size notation and its movement
 * and reach distances, and a body places a profile at a grid cell with a facing. A board bounds
 * the grid and lists obstacle cells. Footprint parses the size notation on every access, and each
 * Validate throws ArgumentException on the first broken rule. The Copy and At methods give the new
 * object its own profile or obstacle list.
 */
using System;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace DalsaRen.Core.Spatial {
    public readonly struct Footprint {
        public readonly int WidthFeet, LengthFeet, HeightFeet;
        private Footprint(int width,int length,int height){WidthFeet=width;LengthFeet=length;HeightFeet=height;}
        public static Footprint Parse(string notation){
            // Accepts a width of 1..99 alone, or a width followed by T or L and a second 1..99
            // extent; "4L9" gives width 4, length 9 and height 4, while "2" gives 2 on all three
            // axes.
            var m=Regex.Match(notation ?? "","^([1-9][0-9]?)(?:([TL])([1-9][0-9]?))?$");
            if(!m.Success) throw new ArgumentException("Size must be W, WTH or WLL, e.g. 2, 3T6, 4L9 (1..99 feet).");
            int width=int.Parse(m.Groups[1].Value),extra=m.Groups[3].Success?int.Parse(m.Groups[3].Value):width;
            if(extra<width) throw new ArgumentException("Tall/Long extent cannot be smaller than the anchor width.");
            return new Footprint(width,m.Groups[2].Value=="L"?extra:width,m.Groups[2].Value=="T"?extra:width);
        }
    }
    [DataContract] public sealed class SpatialProfile{
        [DataMember] public string Id; [DataMember] public string Size;[DataMember] public double StrideFeet;
        [DataMember] public double StepFeet;[DataMember] public double ReachFloorFeet;[DataMember] public double ReachCeilingFeet;
        [DataMember] public double DeadZoneFeet;[DataMember] public int DeadZonePenalty;[DataMember] public string Provenance;
        public Footprint Footprint => Footprint.Parse(Size);
        public SpatialProfile Copy()=>(SpatialProfile)MemberwiseClone();
        public void Validate(){
            if(string.IsNullOrWhiteSpace(Id)||!Regex.IsMatch(Id,"^[a-zA-Z0-9_.-]+\\z")) throw new ArgumentException("Spatial profile requires a stable ID.");
            // Reading Footprint parses Size, so a malformed notation fails validation here.
            _=Footprint;
            foreach(double d in new[]{StrideFeet,StepFeet,ReachFloorFeet,ReachCeilingFeet,DeadZoneFeet})
                if(double.IsNaN(d)||double.IsInfinity(d)||d<0||d>1024) throw new ArgumentException(Id+": spatial distances must be finite and within 0..1024 feet.");
            // The reach ceiling may equal the floor, and the dead-zone penalty must be zero or
            // negative.
            if(StrideFeet<=0||StepFeet<=0||ReachCeilingFeet<ReachFloorFeet||DeadZonePenalty>0||string.IsNullOrWhiteSpace(Provenance)) throw new ArgumentException(Id+": invalid stride, STEP, reach band, penalty or provenance.");
        }
    }
    [DataContract] public struct GridPoint : IEquatable<GridPoint>{
        [DataMember] public int X,Y,Z;
        public GridPoint(int x,int y,int z=0){X=x;Y=y;Z=z;}
        public bool Equals(GridPoint other)=>X==other.X&&Y==other.Y&&Z==other.Z;
        public override bool Equals(object obj)=>obj is GridPoint other&&Equals(other);
        public override int GetHashCode()=>((X*397)^Y)*397^Z;
        public override string ToString()=>$"({X},{Y},{Z})";
    }
    public readonly struct PlanePoint{ public readonly double X,Y; public PlanePoint(double x,double y){X=x;Y=y;} }
    [DataContract] public sealed class SpatialBody{
        [DataMember] public GridPoint Position; [DataMember] public double FacingDegrees; [DataMember] public SpatialProfile Profile;
        public SpatialBody Copy()=>new SpatialBody{Position=Position,FacingDegrees=FacingDegrees,Profile=Profile.Copy()};
        /// <summary>
        /// The new body keeps the current facing unless one is given, and it gets its own profile
        /// copy.
        /// </summary>
        public SpatialBody At(GridPoint position,double? facing=null)=>new SpatialBody{Position=position,FacingDegrees=facing??FacingDegrees,Profile=Profile.Copy()};
    }
    [DataContract] public sealed class SpatialBoard{
        [DataMember] public int WidthFeet,HeightFeet;[DataMember] public System.Collections.Generic.List<GridPoint> Obstacles=new System.Collections.Generic.List<GridPoint>();
        [DataMember] public string PolicyVersion="m2-euclidean-conservative-v1";
        public SpatialBoard Copy()=>new SpatialBoard{WidthFeet=WidthFeet,HeightFeet=HeightFeet,Obstacles=new System.Collections.Generic.List<GridPoint>(Obstacles),PolicyVersion=PolicyVersion};
        public void Validate(){
            if(WidthFeet<1||WidthFeet>256||HeightFeet<1||HeightFeet>256||PolicyVersion!="m2-euclidean-conservative-v1") throw new ArgumentException("Board must be 1..256 feet on each axis with a supported spatial policy.");
            var seen=new System.Collections.Generic.HashSet<GridPoint>();
            // HashSet.Add returns false for a repeated cell, so a duplicate fails the same check
            // as a cell outside the board or off level zero.
            foreach(var c in Obstacles) if(c.X<0||c.Y<0||c.X>=WidthFeet||c.Y>=HeightFeet||c.Z!=0||!seen.Add(c)) throw new ArgumentException("Obstacle cells must be unique horizontal cells inside the board.");
        }
    }
}
