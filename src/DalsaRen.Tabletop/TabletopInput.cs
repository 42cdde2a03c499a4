using DalsaRen.Core.Spatial;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace DalsaRen.Tabletop
{
    /// <summary>
    /// Board mouse and keyboard input. A left press selects the token under the cursor, and
    /// pressing the same cell again cycles through stacked tokens. Leaving the pressed cell with
    /// the button held starts a drag, whose kind comes from the keys held at that moment; release
    /// commits and Escape cancels. Scroll zooms and a right drag pans the camera.
    /// </summary>
    public sealed class TabletopInput : MonoBehaviour
    {
        public TabletopPresenter Presenter;
        public Camera BoardCamera;
        /// <summary>
        /// World rectangle, in feet, that the camera centre is kept inside.
        /// </summary>
        public Rect NavigationBounds = new Rect(0, 0, 40, 30);
        public bool InputBlocked { get; set; }
        private GridPoint? _pressed, _lastPress; private GridPoint _grab; private Vector2? _pan;

        private void Update()
        {
            if (InputBlocked || Mouse.current == null || Keyboard.current == null) return;
            var mouse = Mouse.current; var screen = mouse.position.ReadValue(); var world = World(screen); var cell = Cell(world); var interaction = Presenter.Interaction;
            // A press over UI or outside the board viewport is left to the UI; a drag or pan
            // already under way keeps running there.
            var free = BoardCamera.pixelRect.Contains(screen) && !(EventSystem.current != null && EventSystem.current.IsPointerOverGameObject());
            if (interaction.IsDragging && Keyboard.current.escapeKey.wasPressedThisFrame) { Presenter.Cancel(); _pressed = null; }
            if (free && mouse.leftButton.wasPressedThisFrame)
            {
                var id = Presenter.Pick(world, _lastPress.Equals(cell)); _lastPress = cell; Presenter.Select(id); _pressed = id == null ? (GridPoint?)null : cell;
            }
            else if (_pressed.HasValue && mouse.leftButton.isPressed && !interaction.IsDragging && !_pressed.Value.Equals(cell))
            {
                // The grab offset, taken from the anchor Begin previews at, keeps the token under
                // the same point of the cursor while it moves.
                if (!interaction.Begin(Kind())) _pressed = null; else { var anchor = interaction.Ghost.Position; _grab = new GridPoint(_pressed.Value.X - anchor.X, _pressed.Value.Y - anchor.Y, 0); }
            }
            if (interaction.IsDragging && mouse.leftButton.isPressed) { var target = interaction.Ghost.Position; target.X = cell.X - _grab.X; target.Y = cell.Y - _grab.Y; if (!target.Equals(interaction.Ghost.Position)) { interaction.PreviewAt(target); Presenter.ShowPreview(); } }
            if (mouse.leftButton.wasReleasedThisFrame) { if (interaction.IsDragging) Presenter.Commit(); _pressed = null; }
            if (free && !mouse.leftButton.isPressed && !mouse.rightButton.isPressed) Presenter.Hover(Presenter.Pick(world));
            Navigate(mouse, screen, free);
        }
        /// <summary>
        /// Zooms by a fifth per scroll event, within the scene camera's 2..512 ft range. Panning
        /// keeps the world point grabbed at the right press under the cursor.
        /// </summary>
        private void Navigate(Mouse mouse, Vector2 screen, bool free)
        {
            var scroll = mouse.scroll.ReadValue().y; if (free && scroll != 0) BoardCamera.orthographicSize = Mathf.Clamp(BoardCamera.orthographicSize * (scroll > 0 ? 0.8f : 1.25f), 2, 512);
            if (free && mouse.rightButton.wasPressedThisFrame) _pan = World(screen);
            if (!mouse.rightButton.isPressed) _pan = null;
            var position = BoardCamera.transform.position; if (_pan.HasValue) position += (Vector3)(_pan.Value - World(screen));
            BoardCamera.transform.position = new Vector3(Mathf.Clamp(position.x, NavigationBounds.xMin, NavigationBounds.xMax), Mathf.Clamp(position.y, NavigationBounds.yMin, NavigationBounds.yMax), position.z);
        }
        /// <summary>
        /// G wins over the modifiers; Ctrl+Alt is Slithering, Ctrl alone Crawl, Alt alone
        /// JumpFlight.
        /// </summary>
        private static MovementKind Kind()
        {
            var k = Keyboard.current; bool ctrl = k.ctrlKey.isPressed, alt = k.altKey.isPressed;
            return k.gKey.isPressed ? MovementKind.GameMasterPlacement : ctrl && alt ? MovementKind.Slithering : ctrl ? MovementKind.Crawl : alt ? MovementKind.JumpFlight : k.shiftKey.isPressed ? MovementKind.Shift : MovementKind.Ordinary;
        }
        /// <summary>
        /// The camera sits at z -20, so a depth of 20 maps the cursor onto the board plane.
        /// </summary>
        private Vector2 World(Vector2 screen) { return BoardCamera.ScreenToWorldPoint(new Vector3(screen.x, screen.y, 20f)); }
        private static GridPoint Cell(Vector2 world) { return new GridPoint(Mathf.FloorToInt(world.x), Mathf.FloorToInt(world.y), 0); }
    }
}
