/*
 * Sets the guidance text, save-state label and button visibility for the character screens. It
 * also runs one confirmation dialog that holds a single pending action. Callers open the dialog
 * through Confirm or RequestContext. Approve clears the stored action and then runs it through the
 * app's Guard, while Dismiss discards it. Save state is tracked per character id as the session
 * revision recorded at MarkSaved, and Refresh compares that with the current revision. Show
 * records the page, and Refresh uses it to choose which controls and guidance to show.
 */
using System;
using System.Collections.Generic;
using DalsaRen.Application.Characters;
using DalsaRen.Core.Characters;
using UnityEngine;
using UnityEngine.UI;

namespace DalsaRen.UI.Characters
{
    /// <summary>Unity adapter: explains the next character decision without exposing application contracts in markup.</summary>
    public sealed class CharacterUsability : MonoBehaviour
    {
        public Text Guidance, SaveState, DialogTitle, DialogDescription;
        public GameObject Dialog, Utilities;
        public Button More, Approve, Dismiss;
        public Button[] QuickLinks;
        private CharacterApp _app;
        /// <summary>
        /// A character reads as saved only while the session revision still equals the one stored
        /// here, so any later revision shows it as unsaved even without MarkUnsaved.
        /// </summary>
        private readonly Dictionary<string,long> _saved = new Dictionary<string,long>();
        private Action _pending;
        private bool _needsReason;
        private string _page = "library";
        public void Initialize(CharacterApp app)
        {
            _app = app; Dialog.SetActive(false); Utilities.SetActive(false);
            // When a workspace exists, More goes to the "gm" page; otherwise it toggles the
            // utilities panel.
            More.onClick.AddListener(() => { if (app.Workspace != null) app.Show("gm"); else Utilities.SetActive(!Utilities.activeSelf); });
            Dismiss.onClick.AddListener(() => { _pending = null; Dialog.SetActive(false); app.Refresh(); });
            // If a reason is required but blank, the dialog stays open with a prompt in place of
            // the description, and the pending action is kept.
            Approve.onClick.AddListener(() => { if (_needsReason && string.IsNullOrWhiteSpace(app.Reason.text)) { DialogDescription.text = "Enter a reason so everyone can understand this decision in the history."; return; }
                // _pending is cleared before the action runs, so an action that opens a new dialog
                // keeps its new pending action; a null pending action does nothing.
                var action = _pending; _pending = null; Dialog.SetActive(false); app.Guard(() => action?.Invoke()); });
            HeroTab[] links = { HeroTab.Summary, HeroTab.Equipment, HeroTab.Check, HeroTab.Advancement };
            // Copying the tab into a loop-local gives each listener its own value. links has four
            // entries, so the nth button opens the nth tab and QuickLinks must have no more than
            // four buttons.
            for (int n = 0; n < QuickLinks.Length; n++) { int tab = (int)links[n]; QuickLinks[n].onClick.AddListener(() => app.Sheet.OpenTab(tab)); }
        }
        public void RequestContext(string title, System.Action action, bool gmOnly = true)
        {
            // For a non-GM actor on a GM-only action, only a notice is shown and the action is not
            // stored. Otherwise the reason field is cleared without firing change events.
            if (gmOnly && _app.Actor != "gm") _app.Notify("This action needs GM approval. Ask your GM; the local test profile is under GM Tools.");
            else { _app.Reason.SetTextWithoutNotify(""); Open(title, "Review your selection, then describe the context or ruling. Cancel leaves the character unchanged.", action, true); }
        }
        public void Confirm(string title, string description, System.Action action) => Open(title, description, action, false);
        /// <summary>
        /// Opening the dialog replaces any pending action. Focus goes to the reason field when a
        /// reason is needed, else to Dismiss.
        /// </summary>
        private void Open(string title,string description,System.Action action,bool needsReason)
        { _pending=action; _needsReason=needsReason; DialogTitle.text=title; DialogDescription.text=description; _app.Reason.gameObject.SetActive(needsReason); Dialog.SetActive(true); if(needsReason) _app.Reason.Select(); else Dismiss.Select(); }
        /// <summary>
        /// Removing the id makes the label show the session-copy text until the next MarkSaved.
        /// </summary>
        public void MarkUnsaved(string id) { _saved.Remove(id); Refresh(); }
        /// <summary>
        /// With no selected character, nothing is recorded and only Refresh runs.
        /// </summary>
        public void MarkSaved() { if (_app.SelectedId != null) _saved[_app.SelectedId] = _app.Session.Revision; Refresh(); }
        /// <summary>
        /// Utilities close only when there is no workspace, and the quick sheet is visible only on
        /// the board page.
        /// </summary>
        public void Show(string page) { _page=page; if(_app.Workspace==null) Utilities.SetActive(false); _app.QuickSheet.gameObject.SetActive(page=="board"); Refresh(); }
        public void Refresh()
        {
            var selected = _app.Selected != null;
            // Create stays visible on the library and builder pages, and on any page while a draft
            // exists.
            _app.NewCharacter.gameObject.SetActive(_page=="library" || _page=="builder" || _app.Builder.HasDraft);
            _app.SheetButton.interactable = selected; _app.SaveButton.gameObject.SetActive(selected && _page != "builder"); _app.QuickButton.gameObject.SetActive(_page == "board");
            if (_app.Tabletop != null) _app.Tabletop.OpenTabletop.interactable = selected;
            _app.NewCharacter.GetComponentInChildren<Text>(true).text = _app.Builder.HasDraft ? "Resume draft" : "Create character";
            _app.RewindButton.gameObject.SetActive(_app.Actor == "gm"); _app.RewindButton.interactable = _app.Session.HistoryIndex > 0;
            // Example: saved at revision 5 with the session now at 6 gives "Session copy …"; the
            // label is empty with no selection.
            long savedRevision; SaveState.text = selected ? _saved.TryGetValue(_app.SelectedId, out savedRevision) && savedRevision == _app.Session.Revision ? "Saved to Characters" : "Session copy · Save character to keep current changes" : "";
            switch (_page)
            {
                case "library": Guidance.text = "Characters · Create a hero, resume a draft, or open a saved character. Demo content is provisional."; break;
                case "builder": Guidance.text = "Create your character · Preview choices, then review and save. Leaving this screen keeps your draft available via Resume draft."; break;
                case "board": Guidance.text = "Tabletop · Place the selected character, then drag its token to move. Open Character for details or actions."; break;
                case "soulTransition": Guidance.text = "Narrative proposal · Review changes, then request GM approval. Cancel returns to your character."; break;
                // Every page not named above, such as the sheet, falls here.
                default: Guidance.text = selected ? "Character · Inspect values, choose equipment, make checks or plan advancement. Changes affect this session; save to keep them." : "Choose a character in Characters first."; break;
            }
        }
    }
}
