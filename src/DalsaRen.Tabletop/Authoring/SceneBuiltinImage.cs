/*
 * Serializable pairing of an id string with a texture.
 */
using System;
using DalsaRen.Application.Authoring;
using UnityEngine;

namespace DalsaRen.Tabletop.Authoring
{
    [Serializable] public sealed class SceneBuiltinImage { public string Id; public Texture2D Texture; }
}
