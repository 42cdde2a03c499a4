/*
 * Draws an authored playspace in world units of feet: a background sprite fitted to its rectangle,
 * a grid of line renderers over the board, and one sprite per layout object with its artwork
 * transform applied. Render rebuilds everything from scratch on each call, destroying what the
 * previous call created, and records each grid line next to a major or minor flag. LateUpdate then
 * reads the orthographic camera and, when the on-screen scale changes, hides minor lines that
 * would be too dense and resizes all lines so their width stays roughly constant in screen pixels.
 */
using System.Collections.Generic;
using DalsaRen.Application.Authoring;
using DalsaRen.Core.Spatial;
using UnityEngine;

namespace DalsaRen.Tabletop.Authoring
{
    public sealed class PlayspaceRenderer : MonoBehaviour
    {
        [SerializeField] private SpriteRenderer _background;
        [SerializeField] private SpriteRenderer _objectPrefab;
        [SerializeField] private LineRenderer _gridPrefab;
        [SerializeField] private Transform _gridRoot;
        [SerializeField] private Transform _objectRoot;
        [SerializeField] private Camera _camera;
        /// <summary>
        /// Minor grid lines are hidden when one foot spans fewer screen pixels than this; major
        /// lines stay visible.
        /// </summary>
        [SerializeField] private float _minimumCellPixels = 6;
        /// <summary>
        /// Every GameObject that Render instantiates is kept here, so the next Render can destroy
        /// it.
        /// </summary>
        private readonly List<GameObject> _generated = new List<GameObject>();
        /// <summary>
        /// _gridLines and _majorLines are parallel lists: index i in both refers to the same line,
        /// and GridLine keeps them in step.
        /// </summary>
        private readonly List<LineRenderer> _gridLines = new List<LineRenderer>();
        private readonly List<bool> _majorLines = new List<bool>();
        /// <summary>
        /// A negative scale never matches a real camera, so after each Render the next LateUpdate
        /// always restyles the new lines.
        /// </summary>
        private float _lastPixelsPerFoot = -1;
        public void Render(SpatialBoard board, PlayspaceLayout layout, SceneImageCache images)
        {
            // Tears down the previous output and resets the cached scale before building again.
            foreach (var item in _generated) Destroy(item); _generated.Clear(); _gridLines.Clear(); _majorLines.Clear(); _lastPixelsPerFoot = -1;
            var background = layout.Background; _background.sprite = images.Get(background.AssetId); _background.enabled = _background.sprite != null;
            // The background is centred on its offset rectangle at z = 1. Its scale divides the
            // target size in feet by the sprite's native bounds, so a 2 x 1 unit sprite on a 40 x
            // 20 ft background gets scale (20, 20).
            if (_background.sprite != null) { _background.transform.position = new Vector3((float)(background.OffsetX + background.WidthFeet / 2d), (float)(background.OffsetY + background.HeightFeet / 2d), 1); _background.transform.localScale = new Vector3((float)background.WidthFeet / _background.sprite.bounds.size.x, (float)background.HeightFeet / _background.sprite.bounds.size.y, 1); }
            // Lines run at every whole foot from 0 to the board size inclusive, so a 10 ft wide
            // board gets 11 vertical lines. A line is major when its coordinate is a multiple of
            // MajorEveryFeet; with 5, that is x = 0, 5 and 10.
            if (layout.Grid.Visible) { Color color; ColorUtility.TryParseHtmlString("#" + layout.Grid.Color, out color); color.a = (float)layout.Grid.Opacity; for (var x = 0; x <= board.WidthFeet; x++) GridLine(new Vector3(x, 0), new Vector3(x, board.HeightFeet), color, x % layout.Grid.MajorEveryFeet == 0); for (var y = 0; y <= board.HeightFeet; y++) GridLine(new Vector3(0, y), new Vector3(board.WidthFeet, y), color, y % layout.Grid.MajorEveryFeet == 0); }
            foreach (var obj in layout.Objects) {
                // Objects whose artwork has no resolvable sprite are skipped instead of drawn
                // empty.
                var sprite = images.Get(obj.Artwork.AssetId); if (sprite == null) continue;
                var renderer = Instantiate(_objectPrefab, _objectRoot); _generated.Add(renderer.gameObject); renderer.name = obj.Name; renderer.sprite = sprite;
                // Position is the centre of the object's rectangle plus the artwork offset. The
                // rotation is negated, so positive artwork degrees turn the opposite way to
                // Unity's z rotation.
                renderer.transform.position = new Vector3(obj.X + obj.WidthFeet / 2f + (float)obj.Artwork.OffsetX, obj.Y + obj.HeightFeet / 2f + (float)obj.Artwork.OffsetY, 0);
                renderer.transform.rotation = Quaternion.Euler(0, 0, (float)-obj.Artwork.RotationDegrees);
                // The scale fits the sprite's native bounds to the object's size in feet, then
                // multiplies by the artwork scale.
                renderer.transform.localScale = new Vector3(obj.WidthFeet / sprite.bounds.size.x * (float)obj.Artwork.ScaleX, obj.HeightFeet / sprite.bounds.size.y * (float)obj.Artwork.ScaleY, 1);
            }
        }
        /// <summary>
        /// The width multiplier set here applies only until LateUpdate, which resets it to 1 and
        /// sets explicit widths.
        /// </summary>
        private void GridLine(Vector3 from, Vector3 to, Color color, bool major) { var line = Instantiate(_gridPrefab, _gridRoot); _generated.Add(line.gameObject); _gridLines.Add(line); _majorLines.Add(major); line.startColor = line.endColor = color; line.widthMultiplier = major ? 2 : 1; line.positionCount = 2; line.SetPositions(new[] { from, to }); }
        private void LateUpdate()
        {
            if (_camera == null || _camera.pixelHeight <= 0) return;
            // An orthographic size is half the visible height in world units, so 1080 px over 2 x
            // 27 ft gives 20 px per foot.
            var pixelsPerFoot = _camera.pixelHeight / (2f * _camera.orthographicSize);
            // Restyling is skipped while the scale is effectively unchanged.
            if (Mathf.Abs(pixelsPerFoot - _lastPixelsPerFoot) < 0.001f) return;
            _lastPixelsPerFoot = pixelsPerFoot;
            for (var i = 0; i < _gridLines.Count; i++)
            {
                var line = _gridLines[i];
                if (line == null) continue;
                // With a minimum of 6, a view at 4 px per foot hides every minor line.
                line.enabled = _majorLines[i] || pixelsPerFoot >= _minimumCellPixels;
                line.widthMultiplier = 1;
                // The width in feet is 1 px, or 1.5 px for major lines, divided by pixels per
                // foot, and never thinner than the prefab's start width. At 20 px per foot a minor
                // line is 0.05 ft wide.
                line.startWidth = line.endWidth = Mathf.Max(_gridPrefab.startWidth, (_majorLines[i] ? 1.5f : 1f) / pixelsPerFoot);
            }
        }
    }
}
