/*
 * Serializable scene-layout settings: artwork placement, a background sized in feet, and grid
 * display options. The artwork and background classes check their numbers against fixed ranges
 * through SceneValidation.Number, and the background can rescale itself from a measured distance.
 */
using System.Runtime.Serialization;

namespace DalsaRen.Application.Authoring {
    [DataContract]
    public sealed class ArtworkTransform {
        [DataMember] public string AssetId;
        [DataMember] public double ScaleX = 1, ScaleY = 1, OffsetX, OffsetY, RotationDegrees;
        public void Validate() {
            SceneValidation.Number(ScaleX, 0.01, 100, "Artwork width scale");
            SceneValidation.Number(ScaleY, 0.01, 100, "Artwork height scale");
            SceneValidation.Number(OffsetX, -1024, 1024, "Artwork X offset");
            SceneValidation.Number(OffsetY, -1024, 1024, "Artwork Y offset");
            // The wide rotation range accepts many full turns, so callers need not wrap the angle
            // to one revolution.
            SceneValidation.Number(RotationDegrees, -360000, 360000, "Artwork rotation");
        }
    }

    [DataContract]
    public sealed class SceneBackground {
        [DataMember] public string AssetId;
        [DataMember] public double WidthFeet = 40, HeightFeet = 30;
        [DataMember] public double OffsetX, OffsetY;
        [DataMember] public bool LockAspect = true;
        public void Validate() {
            SceneValidation.Number(WidthFeet, .01, 4096, "Background width");
            SceneValidation.Number(HeightFeet, .01, 4096, "Background height");
            SceneValidation.Number(OffsetX, -4096, 4096, "Background X offset");
            SceneValidation.Number(OffsetY, -4096, 4096, "Background Y offset");
        }
        public void Calibrate(double measuredWorldFeet, double knownFeet) {
            SceneValidation.Number(measuredWorldFeet, .001, 8192, "Measured span");
            SceneValidation.Number(knownFeet, .001, 4096, "Known distance");
            // Width and height are scaled by the same ratio, so the aspect is kept: a 40×30
            // background where a known 10 ft span measured 20 world feet gives ratio 0.5 and
            // becomes 20×15.
            double ratio = knownFeet / measuredWorldFeet;
            double nextWidth = WidthFeet * ratio;
            double nextHeight = HeightFeet * ratio;
            SceneValidation.Number(nextWidth, .01, 4096, "Calibrated width");
            SceneValidation.Number(nextHeight, .01, 4096, "Calibrated height");
            // Both fields are assigned together, and only after both calibrated values have passed
            // their range checks.
            WidthFeet = nextWidth; HeightFeet = nextHeight;
        }
    }

    [DataContract]
    public sealed class SceneGrid {
        [DataMember] public bool Visible = true;
        [DataMember] public double Opacity = .35;
        [DataMember] public string Color = "D9D5BD";
        [DataMember] public int MajorEveryFeet = 5;
    }
}
