/*
 * Defines a scene document (board size, layout, tokens and embedded images) with its validation,
 * JSON encoding and a folder-backed scene library. SceneLibrary.Save and Export call
 * PlayspaceCodec.Encode, which validates the document, serializes it and writes it through a
 * temporary file. Read checks the file size, then Decode deserializes, validates and upgrades the
 * schema to 2. Validate checks structure and limits first; when geometry is requested it builds
 * Board() from blocking objects and places each token's cells in list order, so tokens may not
 * overlap obstacles or earlier tokens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace DalsaRen.Application.Authoring;

[DataContract]
public sealed class PlayspaceLayout
{
    [DataMember] public SceneBackground Background = new();
    [DataMember] public SceneGrid Grid = new();
    [DataMember] public double CameraX = 20, CameraY = 15, CameraZoom = 17;
    [DataMember] public List<SceneObject> Objects = new();
    /// <summary>
    /// Keyed by entity Id; Validate requires exactly one non-null entry per token and no keys for
    /// absent tokens.
    /// </summary>
    [DataMember] public Dictionary<string, ArtworkTransform> TokenArtwork = new();
}

[DataContract]
public sealed class SceneAsset
{
    /// <summary>
    /// Must equal Identity(Bytes), so an asset's Id is its content hash and identical images cannot
    /// be stored twice.
    /// </summary>
    [DataMember] public string Id;
    [DataMember] public string Name;
    [DataMember] public int WidthPixels, HeightPixels;
    /// <summary>
    /// Not a data member itself; it is serialized as base64 through EncodedBytes under the JSON
    /// name "data".
    /// </summary>
    public byte[] Bytes;

    [DataMember(Name = "data")]
    string EncodedBytes
    {
        get => Bytes == null ? null : Convert.ToBase64String(Bytes);
        set => Bytes = value == null ? null : Convert.FromBase64String(value);
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the bytes, 64 characters long.
    /// </summary>
    public static string Identity(byte[] bytes)
    {
        using SHA256 sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }
}

[DataContract]
public sealed class PlayspaceDocument
{
    /// <summary>
    /// Validate accepts 1 or 2; version 1 may not hold character tokens, and Decode rewrites the
    /// value to 2 after validating.
    /// </summary>
    [DataMember] public int SchemaVersion = 2;
    /// <summary>
    /// "N" format is 32 hex digits without hyphens, the only form Validate accepts.
    /// </summary>
    [DataMember] public string Id = Guid.NewGuid().ToString("N");
    [DataMember] public string Name = "Untitled Scene";
    [DataMember] public string Folder = "";
    [DataMember] public int WidthFeet = 40, HeightFeet = 30;
    [DataMember] public PlayspaceLayout Layout = new();
    [DataMember] public List<DalsaRen.Application.State.EntityState> Entities = new();
    [DataMember] public List<SceneAsset> Assets = new();

    /// <summary>
    /// Only grows the board: e.g. a 40x30 board with background offset 5.5 and width 40 becomes
    /// ceil(45.5) = 46 feet wide, while a smaller background leaves 40.
    /// </summary>
    public void ExpandBoardToBackground()
    {
        Layout.Background.Validate();
        SceneBackground b = Layout.Background;
        if (b.OffsetX < 0 || b.OffsetY < 0) throw new ArgumentException("Move the background offsets to zero or above before expanding the board.");
        int width = Math.Max(WidthFeet, (int)Math.Ceiling(b.OffsetX + b.WidthFeet));
        int height = Math.Max(HeightFeet, (int)Math.Ceiling(b.OffsetY + b.HeightFeet));
        // The candidate size is validated before assignment, so a failure leaves WidthFeet and
        // HeightFeet unchanged.
        new DalsaRen.Core.Spatial.SpatialBoard { WidthFeet = width, HeightFeet = height }.Validate();
        WidthFeet = width; HeightFeet = height;
    }

    public DalsaRen.Core.Spatial.SpatialBoard Board()
    {
        var board = new DalsaRen.Core.Spatial.SpatialBoard { WidthFeet = WidthFeet, HeightFeet = HeightFeet };
        HashSet<DalsaRen.Core.Spatial.GridPoint> obstacles = new();
        // Each blocking object marks every whole cell of its footprint at z = 0; X = 2 with width
        // 3 covers x = 2, 3 and 4. The set merges cells shared by overlapping objects.
        foreach (SceneObject o in Layout.Objects.Where(o => o.Blocking))
            for (int x = o.X; x < o.X + o.WidthFeet; x++)
                for (int y = o.Y; y < o.Y + o.HeightFeet; y++) obstacles.Add(new DalsaRen.Core.Spatial.GridPoint(x, y, 0));
        board.Obstacles.AddRange(obstacles);
        return board;
    }

    /// <summary>
    /// With geometry false, only the structural checks run and token placement is not checked.
    /// </summary>
    public void Validate(bool geometry = true)
    {
        if (SchemaVersion != 1 && SchemaVersion != 2)
            throw new ArgumentException("Unsupported scene schema; expected version 1 or 2.");
        if (!Guid.TryParseExact(Id, "N", out _))
            throw new ArgumentException("Scene ID must be a portable GUID.");
        if (string.IsNullOrWhiteSpace(Name) || Name.Length > 100 || Folder == null || Folder.Length > 100)
            throw new ArgumentException("Scene name is required (up to 100 characters); folder is up to 100 characters.");
        if (Layout == null || Layout.Background == null || Layout.Grid == null || Layout.Objects == null ||
            Layout.TokenArtwork == null || Entities == null || Assets == null)
            throw new ArgumentException("Scene is missing required sections.");
        if (Entities.Count > 256 || Layout.Objects.Count > 512 || Assets.Count > 128)
            throw new ArgumentException("Scene exceeds the prototype object/asset limits.");
        new DalsaRen.Core.Spatial.SpatialBoard { WidthFeet = WidthFeet, HeightFeet = HeightFeet }.Validate();
        Layout.Background.Validate();
        SceneValidation.Number(Layout.Grid.Opacity, 0, 1, "Grid opacity");
        // The color must be six hex digits with no leading '#'; a null color is tested as "" and
        // fails.
        if (Layout.Grid.MajorEveryFeet < 1 || Layout.Grid.MajorEveryFeet > 50 ||
            !System.Text.RegularExpressions.Regex.IsMatch(Layout.Grid.Color ?? "", "^[0-9a-fA-F]{6}$"))
            throw new ArgumentException("Grid needs a six-digit RGB color and major lines every 1..50 feet.");
        SceneValidation.Number(Layout.CameraX, -4096, 4096, "Camera X");
        SceneValidation.Number(Layout.CameraY, -4096, 4096, "Camera Y");
        SceneValidation.Number(Layout.CameraZoom, 2, 512, "Camera zoom");
        // Asset Ids are collected first because Check, used for background, object and token
        // artwork, looks them up here.
        var assetIds = new HashSet<string>();
        long totalBytes = 0;
        foreach (SceneAsset a in Assets)
        {
            // Each image is limited to 32 MiB and 8192 pixels per side; a repeated Id fails
            // through HashSet.Add.
            if (a == null || a.Bytes == null || a.Bytes.Length == 0 || a.Bytes.Length > 33554432 ||
                a.WidthPixels < 1 || a.HeightPixels < 1 ||
                a.WidthPixels > 8192 || a.HeightPixels > 8192 ||
                a.Id != SceneAsset.Identity(a.Bytes) || !assetIds.Add(a.Id))
                throw new ArgumentException("Invalid, oversized or duplicate scene image.");
            totalBytes += a.Bytes.Length;
        }
        if (totalBytes > 67108864) throw new ArgumentException("Scene image data exceeds 64 MiB.");
        // A null id means no image is referenced; any other id must name an asset in this
        // document.
        void Check(string id) { if (id != null && !assetIds.Contains(id)) throw new ArgumentException("Missing image asset: " + id); }
        Check(Layout.Background.AssetId);
        var objectIds = new HashSet<string>();
        foreach (SceneObject o in Layout.Objects)
        {
            if (o == null || string.IsNullOrWhiteSpace(o.Id) || !objectIds.Add(o.Id) || o.Artwork == null)
                throw new ArgumentException("Objects need unique IDs and artwork settings.");
            // The long casts keep X + WidthFeet from wrapping past int.MaxValue into a negative
            // value that would pass the bound check.
            if (o.WidthFeet < 1 || o.HeightFeet < 1 || o.WidthFeet > 256 ||
                o.HeightFeet > 256 || o.X < 0 || o.Y < 0 ||
                (long)o.X + o.WidthFeet > WidthFeet || (long)o.Y + o.HeightFeet > HeightFeet)
                throw new ArgumentException("Object " + o.Name + " leaves the board or has an invalid size.");
            o.Artwork.Validate(); Check(o.Artwork.AssetId);
        }
        var entityIds = new HashSet<string>();
        foreach (var e in Entities)
        {
            // The null-conditional chain rejects a null entity, a null Spatial and a null Profile
            // with one test.
            if (e?.Spatial?.Profile == null || string.IsNullOrWhiteSpace(e.Id) || !entityIds.Add(e.Id))
                throw new ArgumentException("Tokens need unique IDs and spatial profiles.");
            if (SchemaVersion == 1 && e.Character != null)
                throw new ArgumentException("Character tokens require scene schema 2.");
            e.Spatial.Profile.Validate();
            DalsaRen.Core.Spatial.SpatialGeometry.Normalize(e.Spatial.FacingDegrees);
            var p = e.Spatial.Position;
            // Casting to long first matters because Math.Abs(int.MinValue) throws
            // OverflowException.
            if (Math.Abs((long)p.X) > 100000 ||
                Math.Abs((long)p.Y) > 100000 ||
                Math.Abs((long)p.Z) > 100000)
                throw new ArgumentException("Token coordinates exceed the supported range.");
            if (!Layout.TokenArtwork.TryGetValue(e.Id, out var art) || art == null) throw new ArgumentException("Missing artwork settings for " + e.Id);
            art.Validate(); Check(art.AssetId);
        }
        if (Layout.TokenArtwork.Keys.Any(id => !entityIds.Contains(id))) throw new ArgumentException("Artwork references a missing token.");
        if (!geometry) return;
        var board = Board();
        board.Validate();
        // Starts with the obstacle cells; each token's cells are added after its check, so a later
        // token is tested against earlier tokens as well, and list order decides which token the
        // error names.
        HashSet<DalsaRen.Core.Spatial.GridPoint> blocked =
            new(board.Obstacles);
        foreach (var e in Entities)
        {
            HashSet<DalsaRen.Core.Spatial.GridPoint>
                cells = DalsaRen.Core.Spatial.SpatialGeometry.OccupiedCells(e.Spatial);
            string error = DalsaRen.Core.Spatial.MovementValidator.CheckCells(
                board, blocked, cells);
            if (error != null) throw new ArgumentException(e.Id + ": " + error);
            blocked.UnionWith(cells);
        }
    }
}

public static class SceneValidation
{
    public static void Number(double value, double min, double max, string label)
    {
        // NaN needs its own test because every comparison with it is false; both bounds are
        // inclusive.
        if (double.IsNaN(value) || double.IsInfinity(value) || value < min || value > max)
            throw new ArgumentException(label + " must be between " + min + " and " + max + ".");
    }
}

public static class PlayspaceCodec
{
    /// <summary>
    /// 128 MiB, enforced on both decoding and writing.
    /// </summary>
    public const int MaximumFileBytes = 134217728;

    public static byte[] Encode(PlayspaceDocument document)
    {
        // Validating before serializing means an invalid document is never written.
        document.Validate();
        using MemoryStream ms = new();
        Serializer().WriteObject(ms, document);
        return ms.ToArray();
    }

    public static PlayspaceDocument Decode(byte[] bytes)
    {
        // A null array is rejected here too, with the size message.
        if (bytes == null || bytes.Length > MaximumFileBytes)
            throw new ArgumentException("Scene file exceeds 128 MiB.");
        using MemoryStream ms = new(bytes, false);
        // A JSON payload of null deserializes to null, which is turned into an error.
        var document = (PlayspaceDocument)Serializer().ReadObject(ms) ?? throw new ArgumentException("Scene document is empty.");
        document.Validate();
        // The upgrade comes after validation so schema-1 rules are checked against the version
        // read from the file.
        document.SchemaVersion = 2;
        return document;
    }

    /// <summary>
    /// Deep copy by an XML DataContract round trip; only data members survive, and asset bytes
    /// survive through EncodedBytes.
    /// </summary>
    public static T Copy<T>(T value)
    {
        using MemoryStream ms = new();
        var serializer = new DataContractSerializer(typeof(T));
        serializer.WriteObject(ms, value);
        ms.Position = 0;
        return (T)serializer.ReadObject(ms);
    }

    static DataContractJsonSerializer Serializer() => new(typeof(PlayspaceDocument), new DataContractJsonSerializerSettings { MaxItemsInObjectGraph = 100000000 });
}

public sealed class SceneLibrary
{
    readonly string _directory;
    public SceneLibrary(string directory) { _directory = Path.GetFullPath(directory); Directory.CreateDirectory(_directory); }
    public string DirectoryPath => _directory;
    /// <summary>
    /// Ordinal sorting gives the same order regardless of culture.
    /// </summary>
    public IEnumerable<string> Files() => Directory.EnumerateFiles(_directory, "*.rileyscene").OrderBy(p => p, StringComparer.Ordinal);
    public PlayspaceDocument Read(string path)
    {
        // Reject oversized files by metadata before reading them into memory.
        if (new FileInfo(path).Length > PlayspaceCodec.MaximumFileBytes)
            throw new ArgumentException("Scene file exceeds 128 MiB.");
        return PlayspaceCodec.Decode(File.ReadAllBytes(path));
    }
    /// <summary>
    /// The file name is the document Id, so saving again with the same Id overwrites that scene.
    /// </summary>
    public void Save(PlayspaceDocument document) => Export(document, Path.Combine(_directory, document.Id + ".rileyscene"));
    public void Export(PlayspaceDocument document, string path)
    {
        byte[] bytes = PlayspaceCodec.Encode(document);
        if (bytes.Length > PlayspaceCodec.MaximumFileBytes) throw new ArgumentException("Scene file exceeds 128 MiB.");
        // The temporary file sits beside the target, so the complete bytes exist before Replace or
        // Move touches the target; finally deletes the temporary file if writing or replacing
        // fails.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // File.Replace needs an existing destination, hence Move for a new file; null means no
        // backup is kept.
        try { File.WriteAllBytes(temp, bytes); if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// A fresh Id makes the import a new file rather than replacing a saved scene with the same Id.
    /// </summary>
    public PlayspaceDocument Import(string path) { var doc = Read(path); doc.Id = Guid.NewGuid().ToString("N"); Save(doc); return doc; }
    public PlayspaceDocument Duplicate(PlayspaceDocument source)
    {
        var doc = PlayspaceCodec.Copy(source);
        // Truncating to 90 keeps the name within Validate's 100-character limit: a 100-character
        // name becomes 90 + " Copy" = 95.
        doc.Id = Guid.NewGuid().ToString("N"); doc.Name = source.Name.Length > 90 ? source.Name.Substring(0, 90) + " Copy" : source.Name + " Copy";
        Save(doc); return doc;
    }
}
