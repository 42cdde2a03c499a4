/*
 * Turns image bytes into sprites keyed by asset id and decodes each id once. Import and Load fill
 * the cache, Get reads it, and Dispose destroys every texture and sprite it made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DalsaRen.Application.Authoring;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DalsaRen.Tabletop.Authoring
{
    /// <summary>
    /// Decodes scene images once per asset id (the hash of their bytes) and keeps their sprites
    /// until Dispose.
    /// </summary>
    public sealed class SceneImageCache : IDisposable
    {
        private readonly Dictionary<string, Sprite> _sprites = new Dictionary<string, Sprite>();

        public SceneAsset Import(string path) { return Import(File.ReadAllBytes(path), Path.GetFileName(path)); }
        /// <summary>
        /// The pixel size is the decoded image's, so an unreadable image throws here.
        /// </summary>
        public SceneAsset Import(byte[] bytes, string name) { var asset = new SceneAsset { Id = SceneAsset.Identity(bytes), Name = name, Bytes = bytes }; var texture = Decode(asset).texture; asset.WidthPixels = texture.width; asset.HeightPixels = texture.height; return asset; }
        public void Load(PlayspaceDocument document) { foreach (var asset in document.Assets) Decode(asset); }
        /// <summary>
        /// A null id, or one never decoded, gives null instead of throwing.
        /// </summary>
        public Sprite Get(string assetId) { Sprite sprite; return assetId != null && _sprites.TryGetValue(assetId, out sprite) ? sprite : null; }
        private Sprite Decode(SceneAsset asset)
        {
            // An id that is already cached returns its sprite, so importing the same asset again
            // decodes nothing.
            Sprite sprite; if (_sprites.TryGetValue(asset.Id, out sprite)) return sprite;
            // LoadImage resizes the 2x2 texture to the image's size. On failure the texture is
            // destroyed before throwing, so it is not left behind.
            var texture = new Texture2D(2, 2); if (!texture.LoadImage(asset.Bytes)) { Object.Destroy(texture); throw new ArgumentException("Unreadable image: " + asset.Name); }
            // The sprite covers the whole texture, with its pivot at the centre.
            sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f)); _sprites.Add(asset.Id, sprite); return sprite;
        }
        public void Dispose() { foreach (var sprite in _sprites.Values) { Object.Destroy(sprite.texture); Object.Destroy(sprite); } _sprites.Clear(); }
    }
}
