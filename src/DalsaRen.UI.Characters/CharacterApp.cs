using System;
using System.IO;
using System.Runtime.Serialization.Json;
using DalsaRen.Application;
using DalsaRen.Application.Characters;
using DalsaRen.Application.Commands;
using DalsaRen.Application.State;
using DalsaRen.Core.Characters;
using DalsaRen.Core.Configuration;
using DalsaRen.Tabletop;
using UnityEngine;
using UnityEngine.UI;

namespace DalsaRen.UI.Characters
{
    /// <summary>The sheet's tab indexes.</summary>
    public enum HeroTab { Summary = 0, Check = 1, Equipment = 3, Advancement = 5 }

    /// <summary>
    /// The hub every character panel calls: it owns the local session, the library and the
    /// selection, and shows one page at a time.
    /// </summary>
    public sealed class CharacterApp : MonoBehaviour
    {
        public TabletopFixture Fixture;
        /// <summary>data/demo-catalog.json, the catalog a new character starts from.</summary>
        public TextAsset DemoCatalog;
        public GameObject LibraryPage, BuilderPage, SheetPage, BoardPage, GmPage, SoulTransitionPage;
        public CharacterWorkspace Workspace;
        public CharacterBuilder Builder;
        public CharacterSheet Sheet;
        public CharacterUsability Usability;
        public SoulTransitionEditor SoulEditor;
        public CharacterTabletopBridge Tabletop;
        public QuickSheet QuickSheet;
        public CharacterSummaryPanel Summary;
        public CharacterPanelExtension[] Extensions = new CharacterPanelExtension[0];
        public InputField Reason;
        public Text Heading, Notice;
        public Button NewCharacter, SheetButton, SaveButton, QuickButton, RewindButton, SwitchIdentity;

        public GameSession Session { get; private set; }
        public ResolutionRules Rules { get; private set; }
        public CharacterLibrary Library { get; private set; }
        public string Actor { get; private set; } = "gm";
        public string SelectedId { get; private set; }
        /// <summary>A copy from the session snapshot, or null when nothing is selected or it left the session.</summary>
        public EntityState Selected => SelectedId != null && Session.Snapshot.State.Entities.TryGetValue(SelectedId, out var entity) ? entity : null;
        public event Action Changed;

        /// <summary>
        /// Start rather than Awake, so the tabletop presenter has made its own session before the
        /// bridge hands it this one.
        /// </summary>
        private void Start()
        {
            Rules = TabletopFixture.Rules; Session = Fixture.CreateEmptySession();
            Library = new CharacterLibrary(Path.Combine(UnityEngine.Application.persistentDataPath, "Characters"));
            if (Workspace != null) Workspace.Initialize(this);
            Builder.Initialize(this); Sheet.Initialize(this); Usability.Initialize(this); QuickSheet.Initialize(this);
            if (SoulEditor != null) SoulEditor.Initialize(this);
            if (Tabletop != null) Tabletop.Initialize(this);
            // A draft in progress is resumed where it stands; otherwise a new demo hero begins.
            NewCharacter.onClick.AddListener(() => Guard(() => { if (Builder.HasDraft) Builder.Render(); else Builder.Begin(CharacterDemo.Create(ReadCatalog(), Rules)); Show("builder"); }));
            SheetButton.onClick.AddListener(() => Sheet.OpenTab((int)HeroTab.Summary));
            SaveButton.onClick.AddListener(() => Guard(() => { Library.Save(new CharacterDocument { Entity = Selected }, Rules); Usability.MarkSaved(); Notify("Character saved to Characters."); }));
            // The quick sheet's own visibility follows the page, so the button folds its sections.
            QuickButton.onClick.AddListener(() => QuickSheet.Sections.gameObject.SetActive(!QuickSheet.Sections.gameObject.activeSelf));
            RewindButton.onClick.AddListener(Rewind);
            SwitchIdentity.onClick.AddListener(() => { Actor = Actor == "gm" ? "player" : "gm"; Notify("Local test identity: " + Actor.ToUpperInvariant()); Refresh(); });
            Summary.Inspect.onClick.AddListener(() => Sheet.OpenTab((int)HeroTab.Summary));
            Show("library");
        }

        private CharacterCatalog ReadCatalog() { using (var stream = new MemoryStream(DemoCatalog.bytes)) return (CharacterCatalog)new DataContractJsonSerializer(typeof(CharacterCatalog)).ReadObject(stream); }

        public void Show(string page)
        {
            LibraryPage.SetActive(page == "library"); BuilderPage.SetActive(page == "builder"); SheetPage.SetActive(page == "sheet");
            BoardPage.SetActive(page == "board"); GmPage.SetActive(page == "gm"); SoulTransitionPage.SetActive(page == "soulTransition");
            // The workspace goes first, so Usability's rules for the shared buttons win.
            if (Workspace != null) { Workspace.Show(page); if (page == "library") Workspace.LoadLibrary(); }
            Usability.Show(page);
            if (Tabletop != null) Tabletop.SetPage(page);
            Refresh();
        }

        /// <summary>Opens the sheet on the chosen character.</summary>
        public void Select(string id) { SelectedId = id; Sheet.OpenTab((int)HeroTab.Summary); }

        /// <summary>Follows a token picked on the board without leaving it.</summary>
        public void SelectForTabletop(string id) { SelectedId = id; Refresh(); }

        /// <summary>Runs the command as the local identity; a refusal is shown as a notice.</summary>
        public bool Execute(IGameCommand command)
        {
            var outcome = Session.Execute(Actor, Session.Revision, command);
            if (!outcome.Accepted) Notify(outcome.Message); else Refresh();
            return outcome.Accepted;
        }

        public void Guard(Action action) { try { action(); } catch (Exception ex) { Notify(ex.Message); } }

        public void Notify(string text) { Notice.text = text; }

        public void WithContext(string title, Action action, bool gmOnly = true) { Usability.RequestContext(title, action, gmOnly); }

        public void Refresh()
        {
            var selected = Selected;
            if (Workspace != null) Workspace.Refresh();
            foreach (var extension in Extensions) extension.Bind(selected);
            Summary.Title.text = selected == null ? "No character selected" : selected.Character.Name;
            Summary.Body.text = selected == null ? "Select a character in Characters or a token on the board." : "Level " + selected.Character.Level + " · HP " + selected.Character.Hp + " · Willpower " + selected.Character.Willpower + (selected.Spatial == null ? "\nNot on the tabletop" : "\nAnchor " + selected.Spatial.Position + " ft");
            Summary.Inspect.interactable = selected != null;
            Changed?.Invoke();
            Usability.Refresh();
        }

        /// <summary>Steps back one recorded change; the tabletop bridge picks up the new revision.</summary>
        private void Rewind()
        {
            var outcome = Session.Rewind(Actor, Session.Revision, Session.HistoryIndex - 1, "GM rewind from the character screens");
            Notify(outcome.Accepted ? "Rewound one recorded change." : outcome.Message); Refresh();
        }
    }
}
