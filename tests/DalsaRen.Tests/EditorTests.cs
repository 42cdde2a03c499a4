/*
 * Drives the scene editor through a text console that types, clicks and shows screens, then checks
 * the shown text, the files saved in the scene library and the editor's document. Scene.Start
 * opens the editor on a starting scene called Stone Courtyard. Picture writes test images into the
 * same library folder that holds the .rileyscene files counted by SavedScenes. The tests cover
 * saving, opening, export and import, background sizing and calibration, grid drawing, objects,
 * view control, test play and undo.
 */
using System;
using System.IO;
using System.Linq;
using DalsaRen.Tabletop.Authoring;
using StbImageWriteSharp;
using UnityEngine;
using Xunit;

namespace DalsaRen.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one at a time, so Unity scenes and the shared library
    /// folder are never used by two tests at once.
    /// </summary>
    [Collection("Unity scenes")]
    public sealed class EditorTests
    {
        /// <summary>An 800 x 600 px picture in the test library folder; a "bad" one is not an image.</summary>
        private static string Picture(string name)
        {
            // Names starting with "bad" become plain text whatever their extension, so bad.png is
            // an unreadable image.
            var path = Path.Combine(Scene.Library, name);
            if (name.StartsWith("bad")) File.WriteAllText(path, "not an image");
            else if (name.EndsWith(".png")) File.WriteAllBytes(path, new Texture2D(800, 600).EncodeToPNG());
            else using (var file = File.Create(path)) new ImageWriter().WriteJpg(new byte[800 * 600 * 3], 800, 600, ColorComponents.RedGreenBlue, file, 90);
            return path;
        }
        /// <summary>
        /// Counts only scene files directly in the library, so image files written by Picture are
        /// not included.
        /// </summary>
        private static int SavedScenes() { return Directory.GetFiles(Scene.Library, "*.rileyscene").Length; }

        [Fact]
        public void NewAsksBeforeDroppingUnsavedEditsAndDiscardGoesOn()
        {
            var console = Scene.Start("editor");
            // Changing the board width leaves unsaved edits, so New asks first and the courtyard
            // stays open until Discard is chosen.
            var shown = console.Type("type board width 50", "click new", "show");
            Assert.Contains("Unsaved edits. Save and retry, or select Discard to continue without them.", shown); Assert.Contains("SCENE EDITOR / Stone Courtyard", shown);
            shown = console.Type("click discard", "show");
            // Discard opens an untitled scene whose board falls back to 40 ft wide rather than the
            // 50 just typed.
            Assert.Contains("SCENE EDITOR / Untitled Scene", shown); Assert.Contains("Board width: 40", shown);
        }

        [Fact]
        public void SaveListsTheSceneAndOpenReadsItBack()
        {
            var console = Scene.Start("editor");
            // With no saved scene in the library, Open only reports that one must be saved or
            // imported first.
            Assert.Contains("Save or import a scene first.", console.Type("click open", "show"));
            var shown = console.Type("type scene name Courtyard One", "click save", "show");
            // Save writes exactly one scene file and lists its name.
            Assert.Contains("Scene saved, including imported images.", shown); Assert.Contains("Scenes: Courtyard One", shown); Assert.Equal(1, SavedScenes());
            Assert.Contains("SCENE EDITOR / Courtyard One", console.Type("click new", "click open", "click discard", "show"));
        }

        [Fact]
        public void DuplicateSavesACopy()
        {
            var console = Scene.Start("editor");
            var shown = console.Type("click duplicate", "show");
            Assert.Contains("SCENE EDITOR / Stone Courtyard Copy", shown); Assert.Contains("Scenes: Stone Courtyard Copy", shown); Assert.Equal(1, SavedScenes());
        }

        [Fact]
        public void ExportAndImportGoThroughTheFileBrowser()
        {
            var console = Scene.Start("editor"); var absolute = Path.Combine(Scene.Library, "elsewhere.rileyscene");
            Assert.Contains("Save to " + Scene.Library, console.Type("click export scene", "show"));
            // A bare file name is saved inside the library with the .rileyscene extension added;
            // an absolute path is used as given.
            console.Type("type file name exported", "click confirm", "click export scene", "type file name " + absolute, "click confirm");
            Assert.True(File.Exists(Path.Combine(Scene.Library, "exported.rileyscene"))); Assert.True(File.Exists(absolute));
            var shown = console.Type("click import scene", "type file name missing.rileyscene", "click confirm", "show");
            // A missing file shows an error naming it, and the browser stays open ("Open from")
            // until Cancel.
            Assert.Contains("missing.rileyscene", shown.Split('\n').Last(l => l.Contains("Could not find"))); Assert.Contains("Open from", shown);
            Assert.DoesNotContain("Open from", console.Type("click cancel", "show"));
            shown = console.Type("click import scene", "choose files exported.rileyscene", "click confirm", "show");
            // Three files result: the two exports plus the copy that import places in the library.
            Assert.DoesNotContain("Open from", shown); Assert.Contains("Scenes: Stone Courtyard", shown); Assert.Equal(3, SavedScenes());
        }

        [Theory]
        [InlineData("map.png", "Background replaced.", "Pixels per foot: 20", "Image height: 30")]
        [InlineData("map.jpg", "Background replaced.", "Pixels per foot: 20", "Image height: 30")]
        [InlineData("bad.png", "Unreadable image: bad.png")]
        public void BackgroundImportTakesThePicturesPixelSize(string name, params string[] expected)
        {
            var console = Scene.Start("editor");
            // An 800 x 600 px image at 20 px per foot comes out 40 x 30 ft, hence "Image height:
            // 30"; a bad file is only reported.
            var shown = console.Type("click map", "click import background", "type file name " + Picture(name), "click confirm", "show");
            foreach (var text in expected) Assert.Contains(text, shown);
        }

        [Fact]
        public void BackgroundSizeOffsetsPixelsPerFootAndLockAspect()
        {
            var console = Scene.Start("editor"); console.Run("click map");
            // With lock aspect on, setting the width to 60 rescales the height to 45, keeping 4:3;
            // after unlocking, the height can be set to 30 on its own.
            Assert.Contains("Image width: 60\nImage height: 45\n", console.Type("type image width 60", "click apply", "show"));
            var shown = console.Type("toggle lock aspect", "type image height 30", "type offset x 2", "type offset y 1", "click apply", "show");
            Assert.Contains("Image width: 60\nImage height: 30\nOffset x: 2\nOffset y: 1\n", shown); Assert.Contains("Lock aspect: off", shown);
            Assert.Contains("Image width: 20\nImage height: 20\n", console.Type("type pixels per foot 0.2", "click apply", "show"));
            // Zero pixels per foot is outside the 0.01..100000 range and is refused.
            Assert.Contains("Pixels per foot must be between 0.01 and 100000.", console.Type("type pixels per foot 0", "click apply", "show"));
        }

        [Fact]
        public void ExpandBoardToMapGrowsTheBoard()
        {
            var console = Scene.Start("editor");
            // Expanding covers offset plus size: width 2 + 60 = 62 and height 0 + 45 = 45.
            Assert.Contains("Board expanded to cover the map.", console.Type("click map", "type image width 60", "type offset x 2", "click expand board to map", "show"));
            Assert.Contains("Board width: 62\nBoard height: 45\n", console.Type("click scene", "show"));
            Assert.Contains("Move the background offsets to zero or above", console.Type("click map", "type offset x -1", "click expand board to map", "show"));
        }

        [Fact]
        public void CalibrationScalesTheMapFromTwoBoardClicks()
        {
            var console = Scene.Start("editor");
            Assert.Contains("Calibration canceled.", console.Type("click map", "click calibrate", "key escape", "show"));
            // The two clicks are 5 ft apart on the board but are declared to be 10 ft, so the map
            // scales by 10 / 5 = 2, from 40 x 30 to the asserted 80 x 60 ft.
            Assert.Contains("Applied to draft.", console.Type("type known distance feet 10", "click calibrate", "board 0 0", "board 5 0", "show"));
            var map = Scene.Find<SceneEditorController>().Document.Layout.Background; Assert.Equal(80, map.WidthFeet, 3); Assert.Equal(60, map.HeightFeet, 3);
        }

        [Fact]
        public void GridVisibilityOpacityColourAndMajorLines()
        {
            var console = Scene.Start("editor"); Func<int> lines = () => Scene.Find<PlayspaceRenderer>().GetComponentsInChildren<LineRenderer>().Length;
            // The visible grid starts with 72 line renderers; hiding it leaves none.
            Assert.Equal(72, lines());
            var shown = console.Type("click map", "toggle grid visible", "type grid opacity 0.8", "type grid colour #ff0000", "type major lines every feet 10", "click apply", "show");
            Assert.Contains("Grid visible: off\nGrid opacity: 0.8\nGrid colour: ff0000\nMajor lines every feet: 10\n", shown); Assert.Equal(0, lines());
            // Colour names are refused; the grid accepts only six hex digits.
            Assert.Contains("Grid needs a six-digit RGB color", console.Type("type grid colour red", "click apply", "show"));
        }

        [Fact]
        public void TokensAndObjectsAreAddedAndRemoved()
        {
            var console = Scene.Start("editor"); var editor = Scene.Find<SceneEditorController>();
            Assert.Contains("Selected object: Token / giant-", console.Type("click objects", "choose token template ogre", "click add token", "show"));
            // Adding an ogre token takes the document from 3 to 4 entities; removing it and adding
            // a decoration object gives 3.
            Assert.Equal(4, editor.Document.Entities.Count);
            console.Type("click remove selected", "click add object");
            Assert.Equal(3, editor.Document.Entities.Count); Assert.Contains("Selected object: Decoration / Decoration", console.Run("show"));
            console.Run("click remove selected"); Assert.Equal(2, editor.Document.Layout.Objects.Count);
        }

        [Fact]
        public void TheSelectedObjectsFieldsAndArtworkAreEdited()
        {
            var console = Scene.Start("editor"); var editor = Scene.Find<SceneEditorController>(); var art = Picture("art.png");
            var shown = console.Type("click objects", "click add object", "type name Statue", "type x 30", "type width 2", "type art scale x 1.5", "click apply", "show");
            Assert.Contains("Name: Statue\nX: 30\n", shown); Assert.Contains("Art scale X: 1.5", shown);
            console.Type("click import artwork", "type file name " + art, "click confirm");
            var statue = editor.Document.Layout.Objects.Single(o => o.Name == "Statue");
            // Importing 800 px artwork records the asset's pixel width and leaves the object's 2
            // ft width unchanged.
            Assert.Equal(2, statue.WidthFeet); Assert.Equal(800, editor.Document.Assets.Single(a => a.Id == statue.Artwork.AssetId).WidthPixels);
            // After the hero is moved to x 8, a board click at 9, 7 shows its anchor as (8,6,0)
            // ft.
            Assert.Contains("Anchor: (8,6,0) ft", console.Type("choose selected object hero", "type x 8", "click apply", "board 9 7", "show"));
        }

        [Fact]
        public void ViewIsFittedCapturedAndRestored()
        {
            var console = Scene.Start("editor");
            // Hover sets the zoom centre before the scroll; the captured height is 27.2 ft, so
            // fitting gives 31.5 ft and Restore brings back 27.2.
            Assert.Contains("Board view: centre 20, 15 ft; 31.5 ft tall", console.Type("hover 20 15", "scroll 1", "click capture view", "click fit view", "show"));
            Assert.Contains("Board view: centre 20, 15 ft; 27.2 ft tall", console.Type("click restore view", "show"));
            // Scrolling -1 from 27.2 ft gives 34 ft, a factor of 1.25.
            Assert.Contains("Board view: centre 20, 15 ft; 34 ft tall", console.Type("scroll -1", "show"));
        }

        [Fact]
        public void TestPlayLeavesTheDraftUntouched()
        {
            var console = Scene.Start("editor");
            // In test play the drag moves the hero's anchor by 3 ft, from (6,6,0) to (9,6,0), but
            // Save is refused with a prompt to return to Edit.
            var shown = console.Type("click test play", "board 7 7", "drag 7 7 10 7", "click save", "show");
            Assert.Contains("TEST PLAY / changes here do not overwrite the draft", shown); Assert.Contains("Anchor: (9,6,0) ft", shown); Assert.Contains("Return to Edit to save the draft.", shown);
            shown = console.Type("click return to edit", "board 7 7", "show");
            // Returning to Edit drops the test-play move, so the anchor is back at (6,6,0).
            Assert.Contains("Returned to unchanged draft.", shown); Assert.Contains("Anchor: (6,6,0) ft", shown);
        }

        [Fact]
        public void UndoRewindsTheLastEdit()
        {
            var console = Scene.Start("editor");
            Assert.Contains("Anchor: (9,6,0) ft", console.Type("board 7 7", "drag 7 7 10 7", "show"));
            // Undo reverses the drag, moving the anchor from (9,6,0) back to (6,6,0).
            var shown = console.Type("click undo", "board 7 7", "show");
            Assert.Contains("Anchor: (6,6,0) ft", shown); Assert.Contains("Rewound one action", shown);
        }
    }
}
