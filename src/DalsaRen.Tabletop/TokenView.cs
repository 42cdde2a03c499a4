/*
 * Places one token in world space from a SpatialBody. The root sits at the body's anchor, rotated
 * by facing; the art child is offset and scaled to fill the footprint; a line traces the body's
 * corners; and a small chevron marks the front. Render is used both for board tokens and for the
 * drag ghost.
 */
using DalsaRen.Application.Authoring;
using DalsaRen.Core.Spatial;
using UnityEngine;

namespace DalsaRen.Tabletop
{
    public sealed class TokenView : MonoBehaviour
    {
        public string EntityId { get; private set; }
        [SerializeField] private SpriteRenderer _art;
        [SerializeField] private Transform _artRoot;
        [SerializeField] private LineRenderer _footprint;
        [SerializeField] private LineRenderer _facing;

        public void Render(string id, SpatialBody body, ArtworkTransform artwork = null, Sprite sprite = null)
        {
            // A null sprite leaves the current one in place, and the scale below relies on that
            // sprite's bounds.
            if (sprite != null) _art.sprite = sprite;
            artwork = artwork ?? new ArtworkTransform(); EntityId = id; name = id;
            var anchor = SpatialGeometry.Anchor(body); var size = body.Profile.Footprint;
            transform.position = new Vector3((float)anchor.X, (float)anchor.Y, 0);
            transform.rotation = Quaternion.Euler(0, 0, (float)-body.FacingDegrees);
            // The art shifts along local y by -(length - width) / 2 plus the artwork offset: a
            // footprint 1 ft wide and 3 ft long moves it back by 1 ft.
            _artRoot.localPosition = new Vector3((float)artwork.OffsetX, -(size.LengthFeet - size.WidthFeet) / 2f + (float)artwork.OffsetY, 0);
            _artRoot.localRotation = Quaternion.Euler(0, 0, (float)-artwork.RotationDegrees);
            // Width maps to x and length to y, each divided by the sprite's native bounds and then
            // multiplied by the artwork scale.
            _artRoot.localScale = new Vector3(size.WidthFeet / _art.sprite.bounds.size.x * (float)artwork.ScaleX, size.LengthFeet / _art.sprite.bounds.size.y * (float)artwork.ScaleY, 1);
            var corners = SpatialGeometry.Corners(body);
            _footprint.positionCount = 4; for (var i = 0; i < 4; i++) _footprint.SetPosition(i, new Vector3((float)corners[i].X, (float)corners[i].Y, -0.1f));
            _facing.positionCount = 3; var half = size.WidthFeet / 2f;
            // The chevron's tip sits at local y = half the width, with its arms 0.3 ft behind it
            // and 0.35 ft to each side.
            _facing.SetPositions(new[] { new Vector3(-0.35f, half - 0.3f, -0.2f), new Vector3(0, half, -0.2f), new Vector3(0.35f, half - 0.3f, -0.2f) });
        }
    }
}
