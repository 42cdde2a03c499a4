/*
 * Builds the character scene: the shared board first, then a canvas of character screens whose
 * component fields are filled with objects created for them. Each Controls call makes one object
 * per spec under a parent and stores it in the matching field of the component passed in. Later
 * lines read some of those fields back as parents, such as usability.Dialog, app.LibraryPage or
 * workspace.SheetSidebar, so the calls must stay in this order. Row, card, group, columns and
 * section templates are handed to the sheet, builder, soul editor, quick sheet and workspace.
 */
using System;
using System.IO;
using System.Linq;
using DalsaRen.UI.Characters;
using UnityEngine;
using UnityEngine.UI;

namespace DalsaRen.Host
{
    public static partial class SceneBuilder
    {
        /// <summary>
        /// The character screens over the tabletop board: the app with its top bar, dialog and six
        /// pages, each panel on its page, and the row, card, group and section prefabs.
        /// </summary>
        public static GameObject Characters()
        {
            // Root returns an inactive object holding an EventSystem. The board is built first
            // because its fixture, presenter, input and canvas are handed to the app and the
            // bridge below.
            var root = Root("Characters"); var board = BuildBoard(root.transform); var ui = Add<Canvas>(root.transform, "Characters UI").transform;
            var app = Add<CharacterApp>(root.transform, "Character App");
            // The demo catalog is read from demo-catalog.json in the host's base directory and
            // wrapped in a TextAsset for the app's DemoCatalog field.
            app.Fixture = board.Fixture; app.DemoCatalog = new TextAsset(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "demo-catalog.json")));
            var top = Node(ui, "Top Bar"); var bridge = Add<CharacterTabletopBridge>(ui, "Tabletop Bridge"); var usability = Add<CharacterUsability>(ui, "Usability");
            // Each spec name must match a field of the target, plain or with a leading "_", case
            // ignored, or Member throws MissingMemberException. The field's type picks the
            // control, so "SaveButton:Save character" becomes a Button captioned "Save character".
            // Passing null for the field list works because no spec here starts with "=".
            Controls(app, top, null, "Heading", "Notice", "NewCharacter:Create character", "SheetButton:Open character", "SaveButton:Save character", "QuickButton:Quick sheet", "RewindButton:Rewind");
            Controls(bridge, top, null, "OpenTabletop:Open tabletop");
            // The scene's way back to the library: a button whose click calls Show("library").
            Caption(Add<Button>(top, "Library"), "Characters").onClick.AddListener(() => app.Show("library"));
            // Dialog matches no control type, so it becomes a bare GameObject. The next line reads
            // usability.Dialog, so this call must come first.
            Controls(usability, usability.transform, null, "Guidance", "SaveState", "More:GM tools", "Utilities", "Dialog");
            // Reason is built by hand rather than as a labelled row. Its "Placeholder" Text is its
            // first child Text, so the console's LabelOf names it "Reason".
            Controls(usability, usability.Dialog.transform, null, "DialogTitle", "DialogDescription"); app.Reason = Add<InputField>(Node(usability.Dialog.transform, "Reason Row"), "Reason"); Add<Text>(app.Reason.transform, "Placeholder").text = "Reason"; Controls(usability, usability.Dialog.transform, null, "Approve", "Dismiss:Cancel");
            // The six pages become bare GameObjects on the app, and the calls below use them as
            // parents.
            Controls(app, Node(ui, "Pages"), null, "LibraryPage", "BuilderPage", "SheetPage", "BoardPage", "GmPage", "SoulTransitionPage");
            app.Usability = usability; app.Tabletop = bridge;

            // Prefabs: a row (label, input, choice, two buttons), a card whose button carries its title, a group, a three-column group, a quick sheet section.
            var row = Add<CharacterRow>(board.Prefabs, "Row"); Controls(row, row.transform, null, "Label"); row.Input = Add<InputField>(row.transform, "Input"); row.Choice = Add<Dropdown>(row.transform, "Choice"); Controls(row, row.transform, null, "Primary", "Secondary");
            // The templates go under board.Prefabs, which BuildBoard deactivated, so they stay
            // hidden and fail the console's Visible check. Title is a child of Select, so the
            // console names that button by the card's title.
            var card = Add<CharacterChoiceCard>(board.Prefabs, "Card"); card.Select = Add<Button>(card.transform, "Select"); card.Title = Add<Text>(card.Select.transform, "Title");
            Controls(card, card.transform, null, "Description", "State", "SelectedMarker");
            var group = Add<CharacterFieldGroup>(board.Prefabs, "Group"); Controls(group, group.transform, null, "Title"); group.Content = Node(group.transform, "Content");
            var columns = Add<CharacterFieldGroup>(board.Prefabs, "Columns"); Controls(columns, columns.transform, null, "Title"); columns.Columns = new[] { 1, 2, 3 }.Select(i => Node(columns.transform, "Column " + i)).ToArray();
            var section = Add<QuickSheetSection>(board.Prefabs, "Section"); Controls(section, section.transform, null, "Title", "Body", "Up", "Down", "Collapse");

            var workspace = Add<CharacterWorkspace>(ui, "Workspace"); app.Workspace = workspace; workspace.LibraryCard = card;
            // LibraryCards is a plain node, and both LibraryColumns are created inside it.
            Controls(workspace, app.LibraryPage.transform, null, "Search", "LibraryEmpty"); workspace.LibraryCards = Node(app.LibraryPage.transform, "Cards");
            Controls(workspace, app.LibraryPage.transform, null, "LibrarySelection", "LibrarySummary", "OpenSelection:Open sheet", "DeleteSelection:Delete", "ExportSelection:Export", "Import");
            workspace.LibraryColumns = new[] { Node(workspace.LibraryCards, "Column 1"), Node(workspace.LibraryCards, "Column 2") };
            var sheet = Add<CharacterSheet>(app.SheetPage.transform, "Sheet"); app.Sheet = sheet; Controls(sheet, sheet.transform, null, "Title");
            sheet.Tabs = new[] { "Overview", "Actions", "Skills", "Equipment", "Soul", "Advancement" }.Select(s => Caption(Add<Button>(sheet.transform, "Tab " + s), s)).ToArray();
            // Rows sits inside a ScrollRect. The same row, group and columns templates are shared
            // with the builder, and the soul editor gets the same row template.
            sheet.Rows = Node(Add<ScrollRect>(sheet.transform, "Scroll").transform, "Rows"); sheet.RowPrefab = row; sheet.GroupPrefab = group; sheet.ColumnsPrefab = columns;
            // SheetSidebar and Overview have to be set here, because the next lines create objects
            // inside them.
            Controls(workspace, app.SheetPage.transform, null, "SheetSidebar", "SheetContext", "Overview");
            Controls(workspace, workspace.SheetSidebar.transform, null, "SheetIdentity", "SheetSummary", "ExportSheet:Export character", "Advance", "ManageResources:Manage resources", "ReturnOverview:Return to overview");
            // Each overview card: a heading button (its link) over its values.
            var cards = new[] { "Attributes", "Defenses", "Resources", "Tethers", "Passions", "Level", "Choices", "Conditions", "Movement" }.Select(s => Node(workspace.Overview.transform, s)).ToArray();
            // Each link is captioned with its card node's name, for example "Attributes". The link
            // and value arrays follow the same card order, so index i in both belongs to one card.
            workspace.OverviewLinks = cards.Select(c => Caption(Add<Button>(c, "Link"), c.name)).ToArray(); workspace.OverviewValues = cards.Select(c => Add<Text>(c, "Values")).ToArray();
            // Switch identity is a field of the app, yet its button is placed inside the GM panel.
            Controls(workspace, app.GmPage.transform, null, "GmPanel"); Controls(workspace, workspace.GmPanel.transform, null, "GmSummary"); Controls(app, workspace.GmPanel.transform, null, "SwitchIdentity:Switch identity");
            // Quick links to the sheet's tabs sit with the sheet's context controls.
            usability.QuickLinks = new[] { "Summary", "Equipment", "Check", "Advancement" }.Select(s => Caption(Add<Button>(workspace.SheetContext.transform, "Quick " + s), s)).ToArray();

            // Each stage button carries its stage name as its caption, in the order Identity
            // through Review.
            var stages = Node(app.BuilderPage.transform, "Stages"); workspace.Stages = new[] { "Identity", "Class", "Attributes", "Skills", "Soul", "Equipment", "Review" }.Select(s => Caption(Add<Button>(stages, "Stage " + s), s)).ToArray();
            var builder = Add<CharacterBuilder>(app.BuilderPage.transform, "Builder"); app.Builder = builder;
            Controls(builder, builder.transform, null, "Title", "Validation", "Back", "Next", "SaveDraft:Save draft", "Commit:Create character", "Cancel:Discard draft");
            builder.Rows = Node(Add<ScrollRect>(builder.transform, "Scroll").transform, "Rows"); builder.RowPrefab = row; builder.ChoicePrefab = card; builder.GroupPrefab = group; builder.ColumnsPrefab = columns;
            Controls(workspace, app.BuilderPage.transform, null, "BuilderPreview", "BuilderInspector");
            Controls(workspace, workspace.BuilderPreview.transform, null, "BuilderIdentity", "BuilderStats", "BuilderReady", "BuilderBlocker"); Controls(workspace, workspace.BuilderInspector.transform, null, "BuilderConsequences");
            var soul = Add<SoulTransitionEditor>(app.SoulTransitionPage.transform, "Soul Editor"); app.SoulEditor = soul;
            Controls(soul, soul.transform, null, "Title", "Validation"); soul.Rows = Node(soul.transform, "Rows"); soul.RowPrefab = row; Controls(soul, soul.transform, null, "Confirm", "Cancel");

            // The bridge receives the board's presenter, input, fixture and HUD canvas, linking
            // the board page to the tabletop built at the start.
            bridge.Presenter = board.Presenter; bridge.Input = board.Input; bridge.Fixture = board.Fixture; bridge.TabletopHud = board.Canvas;
            Controls(bridge, app.BoardPage.transform, null, "PlacementControls"); Controls(bridge, bridge.PlacementControls.transform, null, "AnchorX:Anchor X", "AnchorY:Anchor Y", "PlaceCharacter:Place character");
            var summary = Add<CharacterSummaryPanel>(app.BoardPage.transform, "Summary"); app.Summary = summary; Controls(summary, summary.transform, null, "Title", "Body", "Inspect");
            var quick = Add<QuickSheet>(app.BoardPage.transform, "Quick Sheet"); app.QuickSheet = quick; quick.Sections = Node(quick.transform, "Sections"); quick.SectionPrefab = section;
            // The root is activated only after every field above is set, and the caller receives
            // it.
            root.SetActive(true); return root;
        }

    }
}
