/*
 * Exercises scene documents from end to end. A small fixed scene is built and then broken one
 * field at a time to check the messages Validate gives. It is also saved to and read back from a
 * SceneLibrary on disk, and applied to a live session through ApplyPlayspaceCommand. Each case
 * starts from a fresh Scene(), so no edit carries over to the next case. The library test works in
 * a unique temporary folder and deletes it in finally, even when an assertion fails.
 */
using System;
using System.IO;
using System.Linq;
using DalsaRen.Application.Authoring;
using DalsaRen.Application.Commands;
using DalsaRen.Application.State;
using DalsaRen.Core.Spatial;
using Xunit;

namespace DalsaRen.Tests
{
    public class AuthoringTests
    {
        /// <summary>
        /// Builds a valid scene: one 4 x 3 image whose Id is computed from its bytes, a blocking
        /// crate, a non-blocking rug, and a hero token at (6,4) with matching artwork settings.
        /// </summary>
        static PlayspaceDocument Scene()
        {
            var bytes = new byte[] { 1, 2, 3 };
            var d = new PlayspaceDocument { Name = "Cellar" };
            d.Assets.Add(new SceneAsset { Id = SceneAsset.Identity(bytes), Name = "floor.png", WidthPixels = 4, HeightPixels = 3, Bytes = bytes });
            d.Layout.Background.AssetId = d.Assets[0].Id;
            d.Layout.Objects.Add(new SceneObject { Id = "crate", Name = "Crate", X = 2, Y = 4, Blocking = true });
            d.Layout.Objects.Add(new SceneObject { Id = "rug", Name = "Rug", X = 10, Y = 10 });
            var hero = Table.Entity("hero"); hero.Spatial = new SpatialBody { Position = new GridPoint(6, 4), Profile = Table.Profile() };
            d.Entities.Add(hero); d.Layout.TokenArtwork["hero"] = new ArtworkTransform();
            return d;
        }

        [Fact]
        public void SceneValidationRefusesBrokenDocuments()
        {
            // Each pair makes one edit and names a fragment of the ArgumentException message that
            // Validate must raise. For example, the hero moved to (3,3) reaches cell (3,4), which
            // the crate blocks. A copied hero gives two entities with one Id. The image Id was
            // computed from the old bytes, so swapping in new bytes is expected to fail.
            var breaks = new (Action<PlayspaceDocument> edit, string message)[] {
                (d => d.SchemaVersion = 3, "Unsupported scene schema"),
                (d => d.Id = "scene-1", "portable GUID"),
                (d => d.Layout.Grid = null, "missing required sections"),
                (d => d.Assets[0].Bytes = new byte[] { 9 }, "Invalid, oversized or duplicate scene image"),
                (d => d.Layout.Background.AssetId = "missing", "Missing image asset"),
                (d => d.Layout.Objects[1].X = 38, "Object Rug leaves the board"),
                (d => d.Layout.TokenArtwork.Clear(), "Missing artwork settings for hero"),
                (d => d.Layout.TokenArtwork["ghost"] = new ArtworkTransform(), "Artwork references a missing token"),
                (d => d.Entities[0].Spatial.Position = new GridPoint(3, 3), "hero: Cell (3,4,0) is blocked."),
                (d => d.Entities.Add(PlayspaceCodec.Copy(d.Entities[0])), "unique IDs and spatial profiles") };
            foreach (var b in breaks)
            {
                var scene = Scene(); b.edit(scene);
                Assert.Contains(b.message, Assert.Throws<ArgumentException>(() => scene.Validate()).Message);
            }
            // Without geometry an overlapping token passes.
            var loose = Scene(); loose.Entities[0].Spatial.Position = new GridPoint(3, 3); loose.Validate(false);
        }

        [Fact]
        public void SceneEncodesIntoTheLibrary()
        {
            // A new GUID folder per run keeps the library's listing free of files from other runs.
            var dir = Path.Combine(Path.GetTempPath(), "dalsaren-" + Guid.NewGuid().ToString("N"));
            try
            {
                var library = new SceneLibrary(dir); var scene = Scene();
                // Only the blocking 3 x 3 crate becomes obstacles.
                Assert.Equal(9, scene.Board().Obstacles.Count);
                library.Save(scene);
                // Single also proves that Save wrote exactly one file.
                var back = library.Read(library.Files().Single());
                Assert.Equal((scene.Id, "Cellar", new GridPoint(6, 4)), (back.Id, back.Name, back.Entities[0].Spatial.Position));
                Assert.Equal(new byte[] { 1, 2, 3 }, back.Assets[0].Bytes);
                var outside = Path.Combine(dir, "export.json");
                library.Export(scene, outside);
                // The exported file is read back as a new scene with a new Id, and Duplicate adds
                // a third scene named with a Copy suffix.
                var imported = library.Import(outside);
                var copy = library.Duplicate(scene);
                Assert.NotEqual(scene.Id, imported.Id);
                Assert.Equal("Cellar Copy", copy.Name);
                // Files lists only saved scenes, named by Id and sorted ordinally, so export.json
                // is not among them even though it sits in the same folder.
                Assert.Equal(new[] { scene.Id, imported.Id, copy.Id }.OrderBy(i => i, StringComparer.Ordinal), library.Files().Select(Path.GetFileNameWithoutExtension));
                // An empty JSON object has none of a scene's sections, so Import must refuse it
                // instead of adding a scene.
                File.WriteAllText(outside, "{}");
                Assert.Throws<ArgumentException>(() => library.Import(outside));
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void ApplyPlayspaceReplacesBoardAndLayout()
        {
            // The session must already hold a hero, because a scene is applied only when its
            // entities match the session's. The scene that swaps in orc fails for that reason.
            var s = Table.Session();
            Table.Ok(s.Run("gm", new CreateEntityCommand(Table.Entity("hero"))));
            var scene = Scene();
            Assert.Equal("permission_denied", s.Run("p1", new ApplyPlayspaceCommand(scene)).ErrorCode);
            var extra = Scene(); extra.Entities[0].Id = "orc"; extra.Layout.TokenArtwork = new() { ["orc"] = new ArtworkTransform() };
            Assert.Equal("entity_set_mismatch", s.Run("gm", new ApplyPlayspaceCommand(extra)).ErrorCode);
            // An empty name makes the scene invalid; the error comes back as the invalid_input
            // code, not as an exception.
            var broken = Scene(); broken.Name = "";
            Assert.Equal("invalid_input", s.Run("gm", new ApplyPlayspaceCommand(broken)).ErrorCode);
            Table.Ok(s.Run("gm", new ApplyPlayspaceCommand(scene)));
            // A second scene keeps the placed token's profile and takes the new position and size.
            var moved = Scene(); moved.Entities[0].Spatial.Position = new GridPoint(20, 20); moved.Entities[0].Spatial.Profile = Table.Profile("3", step: 3);
            Table.Ok(s.Run("gm", new ApplyPlayspaceCommand(moved)));
            var state = s.Snapshot.State; var hero = state.Entities["hero"].Spatial;
            // Position and size come from the new scene, but StepFeet stays 5.0 even though the
            // new profile asks for a step of 3.
            Assert.Equal((new GridPoint(20, 20), "3", 5.0), (hero.Position, hero.Profile.Size, hero.Profile.StepFeet));
            // The second scene replaces the first one's board and layout rather than adding to
            // them: after two applies there are still 9 obstacle cells and 2 objects.
            Assert.Equal((9, 2), (state.Board.Obstacles.Count, state.Playspace.Objects.Count));
        }
    }
}
