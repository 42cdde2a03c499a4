/*
 * Runs the character screens: the library of saved characters and drafts, the selected character's
 * sheet overview, the GM summary and the builder preview. Initialize wires buttons to the
 * CharacterApp and stores it; Show and every other member read _app, so Initialize must run first.
 * LoadLibrary reads library files into _entries, and RenderCards rebuilds the card columns from
 * that list and the search text. The library selection is kept as a key string in _libraryId,
 * which Open, RequestDelete, ImportFile and export all resolve through SelectedDocument.
 * PreviewDraft is fed builder state from outside and only writes text and button states.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DalsaRen.Application;
using DalsaRen.Application.Characters;
using DalsaRen.Application.State;
using DalsaRen.Core.Characters;
using DalsaRen.Tabletop.Authoring;
using UnityEngine;
using UnityEngine.UI;

namespace DalsaRen.UI.Characters
{
    public sealed class CharacterWorkspace : MonoBehaviour
    {
        public CharacterChoiceCard LibraryCard;
        public Transform LibraryCards;
        public Transform[] LibraryColumns;
        public Text LibrarySelection;
        public Text LibrarySummary;
        public Text LibraryEmpty;
        public Text SheetIdentity;
        public Text SheetSummary;
        public Text BuilderIdentity;
        public Text BuilderStats;
        public Text BuilderConsequences;
        public Text GmSummary;
        public Text BuilderBlocker;
        public Text BuilderReady;
        public InputField Search;
        public Button DeleteSelection;
        public Button OpenSelection;
        public Button Import;
        public Button ExportSelection;
        public Button ExportSheet;
        public Button Advance;
        public Button ManageResources;
        public Button ReturnOverview;
        public GameObject GmPanel;
        public GameObject SheetSidebar;
        public GameObject BuilderPreview;
        public GameObject BuilderInspector;
        public GameObject Overview;
        public GameObject SheetContext;
        /// <summary>
        /// RefreshIdentity writes indexes 0 through 8, so at least nine texts are needed.
        /// </summary>
        public Text[] OverviewValues;
        /// <summary>
        /// Each link's index is looked up in the nine-element table in Initialize, so more than
        /// nine links would throw IndexOutOfRangeException.
        /// </summary>
        public Button[] OverviewLinks;
        /// <summary>
        /// Button i jumps to builder stage i. Show toggles the parent of Stages[0] as the whole
        /// stage bar, so this array must not be empty.
        /// </summary>
        public Button[] Stages;

        private CharacterApp _app;
        /// <summary>
        /// Remembered so Refresh can re-apply the same page.
        /// </summary>
        private string _page = "library";
        /// <summary>
        /// Holds a Key value, not a bare entity id, so a draft and a saved character sharing an id
        /// are selected separately.
        /// </summary>
        private string _libraryId;
        private readonly List<CharacterDocument> _entries = new List<CharacterDocument>();

        public void Initialize(CharacterApp app)
        {
            _app = app;
            OpenSelection.onClick.AddListener(() => app.Guard(Open));
            Search.onValueChanged.AddListener(_ => RenderCards());
            DeleteSelection.onClick.AddListener(RequestDelete);
            Import.onClick.AddListener(() => app.Guard(ImportFile));
            ExportSelection.onClick.AddListener(() => app.Guard(() => ExportDocument(SelectedDocument())));
            ExportSheet.onClick.AddListener(() => app.Guard(() => ExportDocument(new CharacterDocument { Entity = app.Selected })));
            Advance.onClick.AddListener(() => app.Sheet.OpenTab(5));
            ManageResources.onClick.AddListener(() => app.Sheet.OpenManagement());
            ReturnOverview.onClick.AddListener(() => app.Sheet.OpenTab(0));
            // Maps each overview link to a sheet tab; 0 means open resource management instead of
            // tab 0. For example, link 3 opens tab 4 and link 8 opens tab 3.
            int[] linked = { 0, 0, 0, 4, 4, 5, 5, 0, 3 };
            for (var i = 0; i < OverviewLinks.Length; i++)
            {
                // Copied into a local so each lambda captures its own value; capturing the loop
                // variable i would give every handler the final value.
                var tab = linked[i];
                OverviewLinks[i].onClick.AddListener(() => { if (tab == 0) app.Sheet.OpenManagement(); else app.Sheet.OpenTab(tab); });
            }
            for (var i = 0; i < Stages.Length; i++)
            {
                // Same per-iteration copy as above, so each button keeps its own stage number.
                var stage = i;
                Stages[i].onClick.AddListener(() => app.Builder.GoToStage(stage));
            }
        }

        public void Show(string page)
        {
            _page = page;
            GmPanel.SetActive(page == "gm");
            SheetSidebar.SetActive(page == "sheet");
            BuilderPreview.SetActive(page == "builder");
            BuilderInspector.SetActive(page == "builder");
            Stages[0].transform.parent.gameObject.SetActive(page == "builder");
            SheetContext.SetActive(page == "sheet");
            _app.NewCharacter.gameObject.SetActive(page == "library");
            // The new-character button doubles as a resume button while the builder holds a draft.
            _app.NewCharacter.GetComponentInChildren<Text>(true).text = _app.Builder.HasDraft ? "Resume draft" : "Create character";
            _app.SaveButton.gameObject.SetActive(page == "sheet" && _app.Selected != null);
            _app.SheetButton.gameObject.SetActive(page == "board");
            _app.QuickButton.gameObject.SetActive(page == "board");
            _app.Usability.Guidance.gameObject.SetActive(false);
            _app.Usability.SaveState.gameObject.SetActive(page == "sheet");
            _app.QuickSheet.gameObject.SetActive(page == "board" && _app.Selected != null);
            _app.Heading.text = "DALSAREN";
            // The GM summary text is only rebuilt when that page is shown, so it can go stale on
            // other pages.
            if (page == "gm") GmSummary.text = "Local session\n" + _app.Session.Snapshot.State.Entities.Count + " characters and objects\n" + _app.Session.HistoryIndex + " recorded changes\n\nSelect a character in Characters to inspect resources, pending rulings and narrative proposals. Rewind restores the previous recorded state.\n\nSession networking is not available in this prototype.";
            // Runs for every page, not only the sheet, so sheet texts are current whenever the
            // sheet is shown.
            RefreshIdentity();
        }

        public void Refresh() { Show(_page); }

        public void LoadLibrary()
        {
            _entries.Clear();
            // Each file is read inside its own Guard call rather than one around the whole loop.
            foreach (var path in _app.Library.Files()) _app.Guard(() =>
            {
                var entry = _app.Library.Read(path, _app.Rules);
                // Drafts are always kept. A saved character is skipped if a saved character with the
                // same entity id was read earlier, so the first file wins.
                if (entry.IsDraft || !_entries.Any(d => !d.IsDraft && d.Entity.Id == entry.Entity.Id)) _entries.Add(entry);
            });
            // If the previous selection is no longer in the library, fall back to the first entry,
            // or to null when the library is empty.
            if (!_entries.Any(d => Key(d) == _libraryId)) _libraryId = _entries.Count > 0 ? Key(_entries[0]) : null;
            RenderCards();
        }

        /// <summary>
        /// For an entity id "abc", a draft gives "abc:draft" and a saved character gives
        /// "abc:character".
        /// </summary>
        private static string Key(CharacterDocument d) => d.Entity.Id + (d.IsDraft ? ":draft" : ":character");

        private CharacterDocument SelectedDocument() => _entries.FirstOrDefault(d => Key(d) == _libraryId);

        private void RenderCards()
        {
            // Cards are deactivated before Destroy because Destroy only takes effect at the end of
            // the frame. Without this, the old cards would still show beside the new ones during
            // this frame.
            foreach (var column in LibraryColumns) foreach (Transform child in column) { child.gameObject.SetActive(false); Destroy(child.gameObject); }
            // A blank or whitespace-only search shows every entry. Otherwise the search is a
            // case-insensitive substring match on the name.
            var visible = _entries.Where(d => string.IsNullOrWhiteSpace(Search.text) || d.Entity.Character.Name.IndexOf(Search.text, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            // A selection hidden by the search is replaced by the first visible entry. Clearing
            // the search afterwards does not restore the earlier choice.
            if (!visible.Any(d => Key(d) == _libraryId)) _libraryId = visible.Count > 0 ? Key(visible[0]) : null;
            LibraryEmpty.gameObject.SetActive(visible.Count == 0);
            // The empty-library message is distinct from the no-match message, because _entries
            // can hold items while visible is empty.
            LibraryEmpty.text = _entries.Count == 0
                ? "Your character library is empty.\nCreate a character or import a .rileycharacter file to begin."
                : "No characters match your search.";
            var cardColumn = 0;
            foreach (var doc in visible)
            {
                var c = doc.Entity.Character; var key = Key(doc);
                // Cards are dealt round-robin: with three columns, cards 0, 1, 2 and 3 land in
                // columns 0, 1, 2 and 0. An empty LibraryColumns array makes the modulo divide by
                // zero.
                var card = Instantiate(LibraryCard, LibraryColumns[cardColumn++ % LibraryColumns.Length]);
                // Clicking a card stores its key and rebuilds every card, so the highlight moves
                // to it.
                card.Bind(c.Name, c.Catalog.Get(c.AncestryId).Name + " · " + c.Catalog.Get(c.ClassId).Name + "\nLevel " + c.Level, doc.IsDraft ? "Draft" : "Character", key == _libraryId, () => { _libraryId = key; RenderCards(); });
            }
            var selected = SelectedDocument();
            OpenSelection.interactable = selected != null;
            ExportSelection.interactable = selected != null;
            DeleteSelection.interactable = selected != null;
            if (selected == null) { LibrarySelection.text = "Choose a character"; LibrarySummary.text = "Select an entry to inspect it and see available actions."; }
            else
            {
                var c = selected.Entity.Character;
                LibrarySelection.text = c.Name;
                LibrarySummary.text = c.Catalog.Get(c.AncestryId).Name + "\n" + c.Catalog.Get(c.BackgroundId).Name + "\n" + c.Catalog.Get(c.ClassId).Name + "\n\nLevel " + c.Level + " · XP " + c.Xp + "\n" + (selected.IsDraft ? "Unfinished draft" : "Ready to open") + "\n\n" + (selected.IsDraft ? "Continue your choices before creating the character." : "Open the sheet to inspect, equip or advance this character.");
                // The open button's label is only changed when something is selected; with no
                // selection the button is disabled and keeps its last label.
                OpenSelection.GetComponentInChildren<Text>().text = selected.IsDraft ? "Continue draft" : "Open sheet";
            }
        }

        /// <summary>
        /// Drafts resume in the builder. A saved character already in the session is just selected.
        /// Otherwise the character is imported into the session first.
        /// </summary>
        private void Open()
        {
            var selected = SelectedDocument(); if (selected == null) return;
            if (selected.IsDraft)
            {
                // The builder holds one draft at a time, so a different draft is refused.
                // Reopening the same draft id passes through to Begin.
                if (_app.Builder.HasDraft && _app.Builder.Draft.Id != selected.Entity.Id) { _app.Notify("Resume or discard your current draft before opening another."); return; }
                _app.Builder.Begin(selected.Entity);
                _app.Show("builder");
            }
            else if (_app.Session.Snapshot.State.Entities.ContainsKey(selected.Entity.Id)) _app.Select(selected.Entity.Id);
            else if (_app.Execute(new ImportCharacterCommand(selected.Entity))) { _app.Select(selected.Entity.Id); _app.Usability.MarkSaved(); }
        }

        /// <summary>
        /// The warning text is built now, from the state at request time, but nothing is deleted
        /// until the confirmation callback runs.
        /// </summary>
        private void RequestDelete()
        {
            var selected = SelectedDocument(); if (selected == null) return;
            var id = selected.Entity.Id; var name = selected.Entity.Character.Name;
            var active = _app.Session.Snapshot.State.Entities.ContainsKey(id);
            var message = "Permanently delete the saved " + (selected.IsDraft ? "draft" : "character") + " from this Library? This cannot be undone. Exported copies are not removed.";
            if (_app.Builder.HasDraft && _app.Builder.Draft.Id == id) message += "\n\nThe open draft and its unsaved edits will also be discarded.";
            if (active) message += "\n\nThe current session character and tabletop token will remain. Saving that character again recreates its Library entry.";
            _app.Usability.Confirm("Delete \"" + name + "\"?", message, () => _app.Guard(() =>
            {
                _app.Library.Delete(id);
                // Clears the builder's draft if it has this id, so the builder stops offering a
                // draft whose file is gone.
                _app.Builder.ForgetDeletedDraft(id);
                // Any session copy loses its saved mark, because no library file backs it any
                // more.
                _app.Usability.MarkUnsaved(id);
                // Clearing the selection lets the next library load fall back to its first entry.
                _libraryId = null;
                _app.Show("library");
                _app.Notify("Deleted \"" + name + "\" from the Library." + (active ? " The session copy remains." : ""));
            }));
        }

        /// <summary>
        /// Reads the picked file, saves it into the library, then reloads. Cancelling the picker
        /// returns null and does nothing.
        /// </summary>
        private void ImportFile()
        {
            var selected = new WindowsSceneFilePicker().Select(UnityEngine.Application.persistentDataPath, false, ".rileycharacter");
            if (selected == null) return;
            var document = _app.Library.Read(selected, _app.Rules);
            _app.Library.Save(document, _app.Rules);
            // The key is set before LoadLibrary so the fallback there keeps the imported entry
            // selected instead of the first one.
            _libraryId = Key(document);
            LoadLibrary(); _app.Notify("Character imported. Select Open sheet or Continue draft.");
        }

        private void ExportDocument(CharacterDocument doc)
        {
            // The sheet export wraps app.Selected, which can be null, so both the document and its
            // entity are checked.
            if (doc == null || doc.Entity == null) throw new ArgumentException("Choose a character first.");
            var selected = new WindowsSceneFilePicker().Select(UnityEngine.Application.persistentDataPath, true, ".rileycharacter");
            if (selected == null) return;
            // The library copy is saved first, so the file copied out holds the current state.
            _app.Library.Save(doc, _app.Rules);
            // The library file is found by matching its name without extension to the entity id.
            // Single throws if no file matches or if several do.
            var source = _app.Library.Files().Single(p => Path.GetFileNameWithoutExtension(p) == doc.Entity.Id);
            // When the chosen path is the library file itself, the copy is skipped, since
            // File.Copy cannot copy a file onto itself. Paths are compared as full paths, ignoring
            // case.
            if (!string.Equals(Path.GetFullPath(selected), Path.GetFullPath(source), StringComparison.OrdinalIgnoreCase)) File.Copy(source, selected, true);
            _app.Notify("Character exported.");
        }

        private void RefreshIdentity()
        {
            var selected = _app.Selected;
            // Only the identity text is reset here; the summary and overview texts keep whatever
            // the last selected character wrote.
            if (selected == null) { SheetIdentity.text = "No character selected"; return; }
            var c = selected.Character;
            SheetIdentity.text = c.Name;
            SheetSummary.text = c.Catalog.Get(c.AncestryId).Name + "\n" + c.Catalog.Get(c.ClassId).Name + "\nLevel " + c.Level + " · XP " + c.Xp;
            var derived = CharacterRules.Derive(c, selected.Attributes, _app.Rules);
            // The base die is shown only when it differs: effective 6 with base 8 renders as "d6
            // (base d8)".
            OverviewValues[0].text = string.Join("\n", derived.Attributes.Select(a => a.Id + "  d" + a.EffectiveSides + (a.BaseSides != a.EffectiveSides ? " (base d" + a.BaseSides + ")" : "")));
            // A null defense renders as "GM ruling" rather than a number.
            OverviewValues[1].text = string.Join("\n", derived.Attributes.Select(a => a.Id + "  " + (a.Defense?.ToString() ?? "GM ruling")));
            OverviewValues[2].text = "HP  " + c.Hp + " / " + derived.MaximumHp + "\nWillpower  " + c.Willpower + " / " + c.Catalog.Value("wp_cap") + "\nRecoveries  " + c.Recoveries;
            OverviewValues[3].text = string.Join("\n", c.Tethers.Select(t => t.Rank + ": " + t.Direction + " " + t.Subject));
            OverviewValues[4].text = c.Passions.Count == 0 ? "No active Passions" : string.Join("\n", c.Passions.Select(p => p.Rank + ": " + p.Urge));
            OverviewValues[5].text = "Level " + c.Level + "\nXP " + c.Xp + " / " + c.Catalog.Value("xp_per_level") + " for next level\n" + (c.Level >= c.Catalog.Value("level_cap") ? "Maximum level" : "Preview choices before advancing.");
            OverviewValues[6].text = string.Join("\n", c.Choices.Select(id => c.Catalog.Get(id).Name));
            // Lists each attribute whose effective die differs from its base as strained, after
            // the conditions and the pending ruling count.
            OverviewValues[7].text = (c.Conditions.Count == 0 ? "No conditions" : string.Join("\n", c.Conditions)) + "\nPending rulings: " + c.PendingAdjudications.Count + "\n" + string.Join("\n", derived.Attributes.Where(a => a.BaseSides != a.EffectiveSides).Select(a => a.Id + " strained: d" + a.EffectiveSides));
            OverviewValues[8].text = "Speed  " + derived.SpeedFeet + " ft\nSTEP  " + derived.StepFeet + " ft\nReach  " + derived.ReachFloorFeet + "–" + derived.ReachCeilingFeet + " ft\nSize  " + derived.Size;
        }

        /// <summary>
        /// Stage 6 is treated as the final review stage for the ready text and the consequences
        /// text.
        /// </summary>
        public void PreviewDraft(EntityState draft, int stage, string validation, string focus, bool valid)
        {
            var c = draft.Character; var derived = CharacterRules.Derive(c, draft.Attributes, _app.Rules);
            BuilderIdentity.text = c.Name + "\n" + c.Catalog.Get(c.AncestryId).Name + "\n" + c.Catalog.Get(c.BackgroundId).Name + "\n" + c.Catalog.Get(c.ClassId).Name;
            // Shows base dice only, unlike the sheet overview, which shows effective dice.
            BuilderStats.text = "Level 1 · Draft\n\nProjected HP  " + derived.MaximumHp + "\nWillpower  " + derived.BaseWillpower + "\nSpeed  " + derived.SpeedFeet + " ft\nReach  " + derived.ReachFloorFeet + "–" + derived.ReachCeilingFeet + " ft\n\n" + string.Join("\n", derived.Attributes.Select(a => a.Id + "  d" + a.BaseSides));
            // Exactly one of the blocker and ready panels is visible. Both texts are still
            // rewritten every call.
            BuilderBlocker.gameObject.SetActive(!valid); BuilderReady.gameObject.SetActive(valid);
            BuilderBlocker.text = "CANNOT CREATE YET\n\n" + validation + "\n\nResolve this requirement, then review again.";
            BuilderReady.text = "REQUIREMENTS MET\n\n" + (stage == 6 ? "Ready to create and save." : "Continue to Review when you are ready.");
            BuilderConsequences.text = stage == 6 ? "Final review\nCheck your character's choices before creating it. You can revisit any stage above." : focus;
            // The button for the current stage is disabled and every other stage stays clickable.
            for (var i = 0; i < Stages.Length; i++) Stages[i].interactable = i != stage;
        }
    }

    /// <summary>
    /// Holds the scene references for one quick-sheet section; this class defines no behaviour of
    /// its own.
    /// </summary>
    public sealed class QuickSheetSection : MonoBehaviour
    {
        public Text Title;
        public Text Body;
        public Button Up;
        public Button Down;
        public Button Collapse;
    }
}
