/*
 * Drives the built tabletop scene through HostConsole with text commands (board, drag, hover,
 * click, type, show) and asserts on the printed text. Scene.Start destroys any earlier root,
 * deletes its library folder, points the scene-test environment variable and persistentDataPath at
 * a new folder, builds the scene and runs one frame before handing the console back. The tests
 * expect to start as the player, with the hero anchored at (6,6) and the ogre at (20,20), and they
 * change identity with the Switch Player / GM button.
 */
using System;
using System.IO;
using System.Linq;
using DalsaRen.Host;
using UnityEngine;
using Xunit;

namespace DalsaRen.Tests
{
    /// <summary>The stand-in keeps global state (input devices, live objects), so scene tests never run in parallel.</summary>
    [CollectionDefinition("Unity scenes", DisableParallelization = true)] public sealed class UnityScenes { }

    /// <summary>Starts a scene as the host does, fresh for each test, and types into it.</summary>
    internal static class Scene
    {
        /// <summary>
        /// Only one scene root exists at a time; Start destroys the previous one first.
        /// </summary>
        private static GameObject _root;
        /// <summary>
        /// Folder of the current scene, null before the first Start.
        /// </summary>
        public static string Library { get; private set; }

        public static HostConsole Start(string scene)
        {
            // On the first call Library is null, and Exists("") is false, so nothing is deleted.
            if (_root != null) UnityEngine.Object.DestroyImmediate(_root); if (Directory.Exists(Library ?? "")) Directory.Delete(Library, true);
            Library = Path.Combine(Path.GetTempPath(), "dalsaren-" + Guid.NewGuid().ToString("N"));
            // Both are set before SceneBuilder.Build runs.
            Environment.SetEnvironmentVariable("DALRATO_SCENE_TEST_ROOT", Library); UnityEngine.Application.persistentDataPath = Library;
            _root = SceneBuilder.Build(scene); var console = new HostConsole(_root); console.Run("frame 1"); return console;
        }
        /// <summary>
        /// Searches under the current root, so Start must have run.
        /// </summary>
        public static T Find<T>() where T : Component { return _root.GetComponentInChildren<T>(); }
        /// <summary>Types each line and returns all that was printed.</summary>
        public static string Type(this HostConsole console, params string[] lines) { return string.Concat(lines.Select(console.Run)); }
    }

    [Collection("Unity scenes")]
    public sealed class TabletopTests
    {
        [Fact]
        public void SelectingATokenShowsFootprintStrideStepAndReach()
        {
            // The 2 ft hero covers 4 cells. Stride 6 ft, STEP 2 ft and reach 0–4 ft differ from
            // Table.Profile.
            Assert.Contains("HERO / 2\nController: player\nAnchor: (6,6,0) ft\nFacing: 0°\nOccupied: 4 cells\nStride: 6 ft / STEP: 2 ft\nReach: 0–4 ft", Scene.Start("tabletop").Type("board 7 7", "show"));
        }

        /// <summary>
        /// The word after a drag picks the movement kind: none for Ordinary, shift for Shift, ctrl
        /// for Crawl, ctrl+alt for Slithering and alt for JumpFlight. A drag end one cell past the
        /// hero's anchor gives that anchor, so 10 7 gives (9,6). A 3 ft shift exceeds the 2 ft
        /// STEP, and the long ordinary drag is blocked at step 7 while the jump lands.
        /// </summary>
        [Theory]
        [InlineData("drag 7 7 10 7", "Ordinary: 3 ft", "Anchor: (9,6,0) ft")]
        [InlineData("drag 7 7 9 7 shift", "Shift: 2 ft", "Anchor: (8,6,0) ft")]
        [InlineData("drag 7 7 10 7 shift", "Shift: 3 ft", "invalid_movement: Shift is limited to STEP (2 ft).")]
        [InlineData("drag 7 7 7 9 ctrl", "Crawl: 2 ft", "Anchor: (6,8,0) ft")]
        [InlineData("drag 7 7 7 10 ctrl+alt", "Slithering: 3 ft", "Anchor: (6,9,0) ft")]
        [InlineData("drag 7 7 17 11", "Ordinary:", "Step 7: Cell (14,10,0) is blocked.")]
        [InlineData("drag 7 7 17 11 alt", "JumpFlight:", "Anchor: (16,10,0) ft")]
        public void DraggingPreviewsThenCommitsOrRefusesByKind(string drag, string preview, string result)
        {
            // Each row gets a fresh scene; the preview is read from the drag output and the
            // outcome from show.
            var console = Scene.Start("tabletop"); console.Run("board 7 7");
            Assert.Contains("Preview: " + preview, console.Run(drag));
            Assert.Contains(result, console.Run("show"));
        }

        [Fact]
        public void GmPlacementNeedsTheGm()
        {
            var console = Scene.Start("tabletop");
            // As the player, the g drag leaves the hero at (6,6). As GM the same drag is legal,
            // and the end (31,3) gives the anchor (30,2).
            Assert.Contains("Anchor: (6,6,0) ft", console.Type("board 7 7", "drag 7 7 31 3 g", "show"));
            Assert.Contains("Legal GM placement", console.Type("click Switch Player / GM", "board 7 7", "drag 7 7 31 3 g"));
            Assert.Contains("Anchor: (30,2,0) ft", console.Run("show"));
        }

        [Fact]
        public void ApplyFacingRotatesInPlace()
        {
            var console = Scene.Start("tabletop"); console.Run("board 7 7");
            // A NaN facing is refused with a prompt.
            Assert.Contains("Enter a finite facing in degrees.", console.Type("type facing degrees NaN", "click apply facing", "show"));
            var shown = console.Type("type facing degrees 90", "click apply facing", "show");
            // The rotation turns the hero but keeps its anchor at (6,6).
            Assert.Contains("Facing: 90°", shown); Assert.Contains("Anchor: (6,6,0) ft", shown);
        }

        [Fact]
        public void GmChangesElevation()
        {
            var console = Scene.Start("tabletop"); console.Run("board 7 7");
            // The player has no elevation button. As GM, 1.5 is refused as not a whole foot and 5
            // raises z to 5.
            Assert.Contains("No button 'apply elevation'", console.Run("click apply elevation"));
            Assert.Contains("Enter a whole-foot elevation.", console.Type("click switch player / gm", "type elevation feet 1.5", "click apply elevation", "show"));
            Assert.Contains("Anchor: (6,6,5) ft", console.Type("type elevation feet 5", "click apply elevation", "show"));
        }

        [Fact]
        public void TransferGivesAGmTokenToThePlayerAndBack()
        {
            var console = Scene.Start("tabletop");
            // Selecting 22 22 picks the ogre, and the GM's transfer hands it to the player.
            var shown = console.Type("click switch player / gm", "board 22 22", "click transfer control", "show");
            Assert.Contains("Controller: player", shown); Assert.Contains("ogre: control assigned to player.", shown);
            // The player can now drag the ogre, and the GM later selects it at 24 22 and transfers
            // it back.
            Assert.Contains("Preview: Ordinary", console.Type("click switch player / gm", "drag 22 22 24 22"));
            Assert.Contains("Controller: GM only", console.Type("click switch player / gm", "board 24 22", "click transfer control", "show"));
        }

        [Fact]
        public void APlayerCannotDragAGmToken()
        {
            var console = Scene.Start("tabletop");
            Assert.Contains("Local test identity: PLAYER", console.Run("show"));
            var shown = console.Type("board 22 22", "drag 22 22 25 22", "show");
            // The player's drag on the ogre is refused, and the ogre stays at (20,20).
            Assert.Contains("Inspect only: this token is controlled by another actor.", shown); Assert.Contains("Anchor: (20,20,0) ft", shown);
            Assert.Contains("Local test identity: GM", console.Type("click switch player / gm", "show"));
        }

        [Fact]
        public void RewindRestoresTheLastActionForTheGmOnly()
        {
            var console = Scene.Start("tabletop");
            // The player has no rewind button. After switching to GM, one rewind undoes the drag
            // to 9 7 and returns the hero to (6,6).
            Assert.Contains("No button 'rewind'", console.Type("board 7 7", "drag 7 7 9 7", "click rewind"));
            var shown = console.Type("click switch player / gm", "click rewind", "board 7 7", "show");
            Assert.Contains("Rewound one action; tabletop state restored.", shown); Assert.Contains("Anchor: (6,6,0) ft", shown);
        }

        [Fact]
        public void HoveringAnotherTokenShowsEdgeDistanceReachAndArc()
        {
            var console = Scene.Start("tabletop");
            var shown = console.Type("board 7 7", "hover 22 22", "show");
            // The hero spans 6 to 8 on each axis and the ogre starts at 20, a gap of 12 on both
            // axes, so sqrt(12² + 12²) ≈ 16.97.
            Assert.Contains("TARGET: ogre\nEdge distance: 16.97 ft\nOut of reach (0–4 ft).\nTarget sees you in: Rear", shown);
            // Hovering 30 25 shows the hint instead of a target.
            Assert.Contains("Hover another token to inspect reach and facing.", console.Type("hover 30 25", "show"));
        }
    }
}
