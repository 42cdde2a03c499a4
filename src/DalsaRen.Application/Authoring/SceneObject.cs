/*
 * Serializable placed object whose footprint, in whole feet from X and Y, must fit on the board.
 */
using System.Runtime.Serialization;

namespace DalsaRen.Application.Authoring;

[DataContract]
public sealed class SceneObject
{
    [DataMember] public string Id;
    [DataMember] public string Name;
    [DataMember] public int X, Y;
    /// <summary>
    /// Blocking objects become obstacle cells in PlayspaceDocument.Board.
    /// </summary>
    [DataMember] public bool Blocking;
    [DataMember] public int WidthFeet = 3, HeightFeet = 3;
    [DataMember] public ArtworkTransform Artwork = new();
}
