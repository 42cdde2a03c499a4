/*
 * Connects the character app to a tabletop presenter and its input. Initialize must run first: it
 * loads the session for the current actor, hides the HUD and blocks board input until the board
 * page is shown. Placing a character adds a board from the fixture when the session has none, then
 * places the selected character at the typed anchor. Each frame, Update reloads the presenter when
 * the actor changes and refreshes the presenter and app when the session revision moves. It also
 * copies a newly selected token that has a character back into the app's selection.
 */
using System;
using DalsaRen.Application;
using DalsaRen.Application.Characters;
using DalsaRen.Application.Commands;
using DalsaRen.Application.State;
using DalsaRen.Core.Characters;
using DalsaRen.Core.Spatial;
using DalsaRen.Tabletop;
using UnityEngine;
using UnityEngine.UI;

namespace DalsaRen.UI.Characters
{
    /// <summary>Unity adapter: routes character-library state into a tabletop session.</summary>
    public sealed class CharacterTabletopBridge : MonoBehaviour
    {
        public TabletopPresenter Presenter; public TabletopInput Input; public TabletopFixture Fixture; public Canvas TabletopHud;
        public Button OpenTabletop, PlaceCharacter; public InputField AnchorX, AnchorY; public GameObject PlacementControls;
        private CharacterApp _app; private long _revision = -1; private string _actor, _selected;
        public void Initialize(CharacterApp app)
        {
            // Turning off the HUD canvas's raycaster as well as the canvas keeps the hidden HUD
            // from taking pointer events.
            _app = app; TabletopHud.enabled = false; var raycaster = TabletopHud.GetComponent<GraphicRaycaster>(); if (raycaster != null) raycaster.enabled = false;
            Presenter.LoadSession(app.Session, app.Actor);
            _actor = app.Actor;
            Input.InputBlocked = true; PlacementControls.SetActive(false);
            OpenTabletop.onClick.AddListener(() => { app.Show("board"); Input.InputBlocked = false; });
            PlaceCharacter.onClick.AddListener(() => app.Guard(Place));
        }
        /// <summary>
        /// Board input and placement controls are live only on the "board" page; any other page
        /// blocks input and hides them.
        /// </summary>
        public void SetPage(string page) { Input.InputBlocked = page != "board"; PlacementControls.SetActive(page == "board"); }
        private void Place()
        {
            var selected = _app.Selected; if (selected == null) throw new ArgumentException("Select a character before placing it.");
            // The board comes from a fresh fixture session and is configured only when the session
            // has no board yet; if that command fails, nothing is placed.
            if (_app.Session.Snapshot.State.Board == null) if (!_app.Execute(new ConfigureBoardCommand(Fixture.CreateSession().Snapshot.State.Board))) return;
            var profile = CharacterOperations.Profile(selected, CharacterRules.Derive(selected.Character, selected.Attributes, _app.Rules));
            // int.Parse throws on empty or non-numeric anchor text; the anchor's third coordinate
            // is always 0.
            if (_app.Execute(new PlaceEntityCommand(selected.Id, profile, new GridPoint(int.Parse(AnchorX.text), int.Parse(AnchorY.text), 0), 0)))
                _app.Notify("Character placed. Drag to move; Shift+drag uses STEP bounds. Geometry is independent of token art.");
        }
        private void Update()
        {
            // _app is null until Initialize, so Update does nothing before then.
            if (_app == null) return; if (_actor != _app.Actor) { Presenter.LoadSession(_app.Session, _app.Actor); _actor = _app.Actor; }
            // _revision starts at -1, so the first frame after Initialize refreshes for any
            // non-negative revision.
            if (_revision != _app.Session.Revision) { _revision = _app.Session.Revision; Presenter.Refresh(); _app.Refresh(); }
            // Only selection changes are forwarded. Deselecting (null) records the change without
            // clearing the app's selection, and tokens whose entity has no character are ignored.
            var id = Presenter.Interaction.SelectedId; if (id != _selected) { _selected = id; if (id != null && _app.Session.Snapshot.State.Entities[id].Character != null) _app.SelectForTabletop(id); }
        }
    }
}
