using UnityEngine;
using UnityEngine.UI;

namespace DalsaRen.Tabletop
{
    /// <summary>
    /// References to the tabletop HUD controls; TabletopPresenter fills and wires them.
    /// </summary>
    public sealed class TabletopHud : MonoBehaviour
    {
        public Text Identity, Selection, Target, Recent, Feedback;
        public InputField FacingDegrees, ElevationFeet;
        public Button SwitchIdentity, Rewind, TransferControl, ApplyFacing, ApplyElevation;
    }
}
