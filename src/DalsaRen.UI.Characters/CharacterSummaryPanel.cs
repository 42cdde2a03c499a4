/*
 * Holds scene references to a title text, a body text and an Inspect button, with no behaviour of
 * its own.
 */
using DalsaRen.Application;
using DalsaRen.Application.Characters;
using DalsaRen.Application.State;
using DalsaRen.Core.Characters;
using DalsaRen.Core.Spatial;
using DalsaRen.Tabletop;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DalsaRen.UI.Characters
{
    public sealed class CharacterSummaryPanel : MonoBehaviour
    {
        public Text Title, Body;
        public Button Inspect;
    }
}
