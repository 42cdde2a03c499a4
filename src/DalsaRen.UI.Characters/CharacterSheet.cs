/*
 * Shows the selected character as a scrolling list of rows, one of six tabs at a time, and
 * rebuilds the whole list on every Render. Initialize must run first: it stores the app, finds the
 * ScrollRect around Rows, subscribes Render to the app's Changed event and wires the tab buttons.
 * Each row is created through Row, which puts it under _group when a group is open and otherwise
 * under Rows. Player actions build game commands lazily and send them through Act, which runs them
 * inside Guard and usually behind a review prompt. Picks such as the check pairing, DC, Passion
 * uses, toggles and quiz answers live in fields, so they survive each rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using DalsaRen.Application.State;
using DalsaRen.Application.Authoring;
using DalsaRen.Application.Commands;
using DalsaRen.Application.Characters;
using DalsaRen.Core.Characters;
using DalsaRen.Core.Configuration;

namespace DalsaRen.UI.Characters
{
    public sealed class CharacterSheet : MonoBehaviour
    {
        /// <summary>
        /// Root container for all rows; every Render destroys its children first.
        /// </summary>
        public Transform Rows;
        public CharacterRow RowPrefab;
        /// <summary>
        /// GroupPrefab gives titled boxes for skills and soul entries; ColumnsPrefab gives the
        /// multi-column skill layout.
        /// </summary>
        public CharacterFieldGroup GroupPrefab, ColumnsPrefab;
        /// <summary>
        /// When set, Row puts new rows inside this group's content instead of Rows. It is cleared
        /// at the start of Render and after each grouped section, so later rows go back to the
        /// root.
        /// </summary>
        Transform _group;
        public Button[] Tabs;
        public Text Title;
        CharacterApp _app;
        /// <summary>
        /// Set only by OpenManagement. On tab 0 it forces the row list instead of the workspace
        /// overview and shows the return button.
        /// </summary>
        bool _management;
        int _tab;
        ScrollRect _scroll;
        /// <summary>
        /// Current check pairing, kept between renders. OpenCheck, the skill picker and the Tether
        /// friction picker all write to _attribute.
        /// </summary>
        string _attribute = "might", _skill = "melee";
        /// <summary>
        /// Difficulty sent with the next check; only changed by valid integer input.
        /// </summary>
        int _dc = 10;
        /// <summary>
        /// Passion choices for the next check, keyed by Passion id. Entries for Passions that no
        /// longer exist are left here but filtered out when the check is sent.
        /// </summary>
        readonly Dictionary<string, PassionUse> _passionUses = new Dictionary<string, PassionUse>();
        /// <summary>
        /// True when the GM rules that Passion resource effects apply before the roll rather than
        /// after.
        /// </summary>
        bool _passionBefore;
        bool _actionDetails = false;
        bool _checkHistory = false;
        /// <summary>
        /// One answer per QuizPrompts entry, stored as points. Question 3 allows 0–2 and the others
        /// 0–1, so the sum ranges from 0 to 11.
        /// </summary>
        readonly int[] _quiz = new int[10];
        /// <summary>
        /// _quizSession is sent with the quiz as its session id; the other flags toggle optional
        /// sections and are flipped by their row buttons.
        /// </summary>
        string _quizSession = ""; bool _details = false; bool _sessionReview = false; bool _levelUp;
        /// <summary>
        /// Level-up picks. _feat and _other start null and are filled from the first available
        /// definition when the plan is shown.
        /// </summary>
        string _levelAttribute = "might", _levelSkill = "medicine", _feat, _other;
        bool _adjusting = false;
        /// <summary>
        /// Default XP award amount; only replaced by valid integer input.
        /// </summary>
        int _award = 25;
        static readonly string[] QuizPrompts = new[] { "Participation — actively participated in this session?", "Exploration — entered an unfamiliar or hidden location?", "Combat — survived meaningful opposition (1), or a lethal clash (2)?", "Diplomacy — achieved an objective through peaceful parley?", "Identity — took Strain opposing a Tether or used aligned Effort?", "Social — manipulated a Passion, or had one manipulated?", "Heroism — risked something precious to protect another?", "Legend — encountered a mythic element for the first time? (setting-neutral wording)", "Growth — learned an important truth? Explain in GM context.", "Impact — caused a lasting change to a place, faction or social situation?" };
        /// <summary>
        /// Tab titles, indexed by _tab.
        /// </summary>
        static readonly string[] Names = new[] { "Overview", "Actions", "Skills", "Equipment", "Soul", "Advancement" };
        public void OpenManagement() { _management = true; _tab = 0; _app.Show("sheet"); Render(); ResetScroll(); }
        /// <summary>
        /// ForceUpdateCanvases rebuilds the layout for the new rows before the position is set; 1
        /// is the top of the list.
        /// </summary>
        void ResetScroll() { Canvas.ForceUpdateCanvases(); _scroll.StopMovement(); _scroll.verticalNormalizedPosition = 1f; }
        public void OpenTab(int tab) { _management = false; _tab = tab; _app.Show("sheet"); Render(); ResetScroll(); }
        /// <summary>
        /// Preselects the skill and attribute, then opens the check tab (1) with that pairing.
        /// </summary>
        public void OpenCheck(string skill, string attribute) { _skill = skill; _attribute = attribute; OpenTab(1); }
        public void Initialize(CharacterApp app)
        {
            // GetComponentInParent also searches Rows itself. Subscribing to Changed means any app
            // change rebuilds the current tab.
            _app = app; _scroll = Rows.GetComponentInParent<ScrollRect>(); app.Changed += Render;
            // The copy into index gives each listener its own tab number; capturing i would give
            // every button the loop's final value.
            for (var i = 0; i < Tabs.Length; i++) { var index = i; Tabs[i].onClick.AddListener(() => { _management = false; _tab = index; Render(); ResetScroll(); }); }
        }
        /// <summary>
        /// Creates a plain text row with no inputs or buttons; callers rebind it with their own
        /// text and controls.
        /// </summary>
        CharacterRow Row(string text) { var row = Instantiate(RowPrefab, _group ?? Rows); row.Bind(text, null, null, null, 0, null, null, null, null, null); return row; }
        /// <summary>
        /// The command factory runs only when the action executes, so it reads _dc, _award and the
        /// reason text as they are at that moment, not at render time. With revealResult, the list
        /// scrolls to the top only when Execute reports success.
        /// </summary>
        void Act(Func<IGameCommand> command, bool requiresContext = true, bool revealResult = false)
        { Action run = () => _app.Guard(() => { if (_app.Execute(command()) && revealResult) ResetScroll(); }); if (requiresContext) _app.WithContext("Review and approve this action", run, true); else run(); }
        public void Render()
        {
            // Destroy takes effect at the end of the frame, so rows are also deactivated at once
            // to keep them out of this frame's layout.
            foreach (Transform child in Rows) { child.gameObject.SetActive(false); Destroy(child.gameObject); }
            _group = null;
            Title.text = "Character / " + Names[_tab];
            // The open tab's button is disabled; all others stay clickable.
            for (var i = 0; i < Tabs.Length; i++) Tabs[i].interactable = i != _tab;
            var entity = _app.Selected;
            // With no selection, only this prompt is drawn, in the scroll list in place of the
            // workspace overview. The tab buttons and title are still updated.
            if (entity == null) { if (_app.Workspace != null) { _app.Workspace.Overview.SetActive(false); _scroll.gameObject.SetActive(true); } Row("Select a character from the Library or create one."); return; }
            if (_app.Workspace != null)
            {
                // The workspace overview replaces the row list only on tab 0 outside management
                // mode.
                var useWorkspace = _tab == 0 && !_management;
                _app.Workspace.Overview.SetActive(useWorkspace);
                _scroll.gameObject.SetActive(!useWorkspace);
                _app.Workspace.ReturnOverview.gameObject.SetActive(_tab == 0 && _management);
                if (useWorkspace) { _app.Workspace.Refresh(); return; }
            }
            var character = entity.Character;
            // The derived view (maxima, effective dice, defenses, movement) is recomputed on every
            // render from the current character.
            var view = CharacterRules.Derive(character, entity.Attributes, _app.Rules);
            if (_tab == 0)
            {
                Row(character.Name + " / " + character.Catalog.Get(character.AncestryId).Name + " / " + character.Catalog.Get(character.ClassId).Name);
                // Toggling adjust mode re-renders so the resource and Strain rows gain or lose
                // their buttons.
                Row("Resource management").Bind("Current resources and effective attributes. Adjustments require GM approval.", null, null, null, 0, null, _adjusting ? "Done adjusting" : "Adjust resources", () => { _adjusting = !_adjusting; Render(); }, null, null);
                foreach (var id in new[] { "hp", "wp", "recovery" })
                {
                    // Picks the current value for hp or wp; any other id reads Recoveries.
                    var value = id == "hp" ? character.Hp : id == "wp" ? character.Willpower : character.Recoveries;
                    // The adjust labels are passed only while _adjusting is on.
                    Row(id).Bind(id.ToUpperInvariant() + " " + value + (id == "hp" ? " / " + view.MaximumHp : id == "wp" ? " / base " + view.BaseWillpower + " / cap " + character.Catalog.Value("wp_cap") : " / GM-adjudicated capacity"), null, null, null, 0, null, _adjusting ? "−1 (GM)" : null, () => Act(() => new AdjustCharacterResourceCommand(entity.Id, id, -1, _app.Reason.text)), _adjusting ? "+1 (GM)" : null, () => Act(() => new AdjustCharacterResourceCommand(entity.Id, id, 1, _app.Reason.text)));
                }
                foreach (var attr in view.Attributes)
                {
                    // A null Defense is shown as "GM ruling".
                    Row(attr.Id).Bind(attr.Id + " / base d" + attr.BaseSides + " → effective d" + attr.EffectiveSides + " / Defense " + (attr.Defense?.ToString() ?? "GM ruling"), null, null, null, 0, null, _adjusting ? "Strain +1" : null, () => Act(() => new CharacterStrainCommand(entity.Id, attr.Id, 1, _app.Reason.text)), _adjusting ? "Recover 1" : null, () => Act(() => new CharacterStrainCommand(entity.Id, attr.Id, -1, _app.Reason.text)));
                }
                Row("Rest").Bind("Long rest resets WP to base and clears Strain. Injury/Trauma rulings remain.", null, null, null, 0, null, "Long rest (GM)", () => Act(() => new CharacterRestCommand(entity.Id, true)), null, null);
                Row("Movement " + view.SpeedFeet + " ft / STEP " + view.StepFeet + " ft / " + view.Size + " / reach " + view.ReachFloorFeet + "–" + view.ReachCeilingFeet + " ft");
                // The text is split on semicolons, trimmed and stripped of empty parts, so "prone;
                // ; dazed " becomes ["prone", "dazed"]; empty input sends an empty list.
                Row("Conditions").Bind("Conditions / GM labels, separated by semicolons", string.Join("; ", character.Conditions), v => Act(() => new SetCharacterConditionsCommand(entity.Id, v.Split(';').Select(s => s.Trim()).Where(s => s.Length > 0), _app.Reason.text)));
                // The ruling command names the pending entry by its position, so index is copied
                // for each row.
                for (var i = 0; i < character.PendingAdjudications.Count; i++) { var index = i; Row("Pending").Bind("PENDING GM: " + character.PendingAdjudications[i], null, null, null, 0, null, "Record ruling", () => Act(() => new AdjudicateCharacterCommand(entity.Id, index, _app.Reason.text)), null, null); }
                Row("How are these values calculated?").Bind("Rules details and content source", null, null, null, 0, null, _details ? "Hide details" : "Show details", () => { _details = !_details; Render(); }, null, null);
                if (_details) { foreach (var attr in view.Attributes) Row(attr.Id + ": " + attr.Explanation); Row("Content source: " + view.Provenance); }
            }
            if (_tab == 1)
            {
            // Only this character's checks, reversed; the first one after reversal is the one
            // shown when history is hidden.
            var checks = _app.Session.Snapshot.State.Checks.Values.Where(c => c.EntityId == entity.Id).Reverse().ToArray();
            // The history toggle appears only when there is more than one check.
            if (checks.Length > 1) Row("Earlier results").Bind("Previous checks remain available for inspection.", null, null, null, 0, null, _checkHistory ? "Hide earlier results" : "Show earlier results", () => { _checkHistory = !_checkHistory; Render(); }, null, null);
            // With history hidden, the first check is still shown along with any check that has an
            // unsettled Bane. For example, with three checks where the third has a null decision,
            // the first and third are shown.
            foreach (var check in checks.Where((c, i) => _checkHistory || i == 0 || c.BaneDecisions.Any(d => d == null)))
            {
                Row(check.Result.Tier + " · total " + check.Result.Total + " vs difficulty " + check.Result.Difficulty + " / " + check.AttributeId + " + " + check.SkillId + " / " + check.Result.AttributeRoll + " + " + check.Result.SkillRoll + " = " + check.Result.Total + " / Boons " + check.Result.Boons + " / Banes " + check.Result.Banes);
                // Each null decision slot gets its own controls; settled slots are skipped.
                for (var i = 0; i < check.BaneDecisions.Count; i++) {
                    var slot = i;
                    if (check.BaneDecisions[slot] != null) continue;
                    // Bane settlements pass false for requiresContext, so they run without the
                    // review prompt.
                    Row("Bane " + (slot + 1)).Bind("Bane " + (slot + 1) + " / choose separately", null, null, null, 0, null, "Strain", () => Act(() => new PersonalBaneCommand(check.Id, slot, check.AttributeId, false), false), "Malice", () => Act(() => new GrantMaliceForBaneCommand(check.Id, slot), false));
                    // One Wear row per equipped item. It sends the item id with the flag set
                    // instead of the check's attribute.
                    foreach (var item in character.Items.Where(item => item.Equipped)) Row("Wear").Bind("Absorb Bane " + (slot + 1) + " on " + character.Catalog.Get(item.DefinitionId).Name, null, null, null, 0, null, "Wear +1", () => Act(() => new PersonalBaneCommand(check.Id, slot, item.Id, true), false), null, null);
                }
            }
            Row("Action reference").Bind("Combat abilities are descriptive in this prototype. Checks below are available now.", null, null, null, 0, null, _actionDetails ? "Hide abilities" : "Inspect abilities", () => { _actionDetails = !_actionDetails; Render(); }, null, null);
                if (_actionDetails) { foreach (var ability in character.Catalog.Definitions.Where(d => d.Kind == "action" || d.Kind == "reaction")) Row(ability.Name + " / " + ability.Description + " / combat execution comes with M4 — Tactical Combat Vertical Slice"); }
                Row("Checks require GM approval of the difficulty, pairing and narrative context. Choose the skill and attribute, then Review check. Each Bane is settled separately after the result.");
                // Array.IndexOf gives -1 when _attribute is not in the list.
                Row("Check").Bind("GM-approved attribute", null, null, ResolutionRules.AttributeIds.ToArray(), Array.IndexOf(ResolutionRules.AttributeIds.ToArray(), _attribute), i => _attribute = ResolutionRules.AttributeIds[i]);
                var skills = _app.Rules.Skills.Keys.ToArray();
                // Picking a skill also switches the attribute to that skill's governing attribute,
                // then re-renders so the attribute picker shows it.
                Row("Skill").Bind("Skill", null, null, skills, Array.IndexOf(skills, _skill), i => { _skill = skills[i]; _attribute = _app.Rules.Skills[_skill].AttributeId; Render(); });
                // If the DC text is not a number, int.Parse throws inside Guard before the
                // assignment, so _dc keeps its old value. Each review press builds a new check id
                // from a GUID. Only Passion uses whose Passion still exists on the character are
                // sent.
                Row("DC").Bind("Difficulty (GM)", _dc.ToString(), v => _app.Guard(() => _dc = int.Parse(v)), null, 0, null, "Review check", () => Act(() => new ResolveCharacterCheckCommand(entity.Id, "check-" + Guid.NewGuid().ToString("N"), _attribute, _skill, _dc, _app.Reason.text, _passionUses.Values.Where(p => character.Passions.Any(q => q.Id == p.Id)), _passionBefore), true, true), null, null);
                foreach (var passion in character.Passions)
                {
                    var id = passion.Id; _passionUses.TryGetValue(id, out var use);
                    // Maps the stored use to the picker: no entry 0, Resonance 1, Dissonance 2.
                    var values = new[] { "Does not apply", "Resonance", "Dissonance" }; var value = use == null ? 0 : use.Resonance ? 1 : 2;
                    // Choosing a use replaces any earlier one with defaults ("wp" for Resonance,
                    // "banes" for Dissonance) and takes the current _attribute. "Does not apply"
                    // removes the entry.
                    Row("Passion").Bind(passion.Rank + " / " + passion.Urge + " / GM approves relevance", null, null, values, value, i => { if (i == 0) _passionUses.Remove(id); else _passionUses[id] = new PassionUse { Id = id, Resonance = i == 1, Option = i == 1 ? "wp" : "banes", Attribute = _attribute }; Render(); });
                    // Minor Passions offer no resource choice, only the use itself.
                    if (use != null && passion.Rank != SoulRank.Minor)
                    {
                        var options = use.Resonance ? new[] { "Gain WP", "Recover Strain" } : new[] { "Automatic Banes", "Bane + Strain (Defining only)" };
                        // Index 1 maps to "recover" or "strain" depending on the use. The stored
                        // use object is changed in place, without a re-render.
                        Row("Choice").Bind("Player's Passion choice", null, null, options, use.Option == "recover" || use.Option == "strain" ? 1 : 0, i => use.Option = use.Resonance ? (i == 0 ? "wp" : "recover") : (i == 0 ? "banes" : "strain"));
                        Row("Affected attribute").Bind("Strain/recovery attribute (GM approval)", null, null, ResolutionRules.AttributeIds.ToArray(), Array.IndexOf(ResolutionRules.AttributeIds.ToArray(), use.Attribute), i => use.Attribute = ResolutionRules.AttributeIds[i]);
                    }
                }
                // Sets only the flag; the flag is sent with the next check.
                Row("Timing ruling").Bind("GM timing ruling for this check's Passion resource effects", null, null, new[] { "After this roll", "Before this roll" }, _passionBefore ? 1 : 0, i => _passionBefore = i == 1);
                // Bypasses Act: the request runs through WithContext with false as its third
                // argument and executes directly inside Guard.
                Row("Effort").Bind("Effort timing and face settlement await GM adjudication; request a ruling with context below.", null, null, null, 0, null, "Request ruling", () => _app.WithContext("Request an Effort ruling", () => _app.Guard(() => _app.Execute(new RequestCharacterRulingCommand(entity.Id, CharacterRulingKind.Effort, _app.Reason.text))), false));
            }
            if (_tab == 2)
            {
                // Skills are grouped by governing attribute and dealt round-robin into the
                // columns. With three columns, the fourth attribute goes back into the first.
                var skillColumns = Instantiate(ColumnsPrefab, Rows); skillColumns.Title.text = "Skills by governing attribute";
                var column = 0;
                foreach (var attribute in ResolutionRules.AttributeIds)
                {
                    var group = Instantiate(GroupPrefab, skillColumns.Columns[column++ % skillColumns.Columns.Length]); group.Title.text = attribute; _group = group.Content;
                    // Make check asks for context first and then opens the check tab with this
                    // skill and attribute preselected.
                    foreach (var skill in _app.Rules.Skills.Where(s => s.Value.AttributeId == attribute))
                        Row(skill.Key).Bind(skill.Key + " · d" + _app.Rules.GetDie(entity.Skills[skill.Key]).Sides, null, null, null, 0, null, "Make check", () => _app.WithContext("Review check context for " + skill.Key, () => OpenCheck(skill.Key, skill.Value.AttributeId)));
                }
                // Closes the last group so later rows return to the root.
                _group = null;
            }
            if (_tab == 3)
            {
                foreach (var item in character.Items)
                {
                    var definition = character.Catalog.Get(item.DefinitionId);
                    // Equip toggles go straight to Execute inside Guard, with no review prompt.
                    Row(definition.Name).Bind(definition.Name + " / Wear " + item.Wear + " / " + definition.Description, null, null, null, 0, null, item.Equipped ? "Unequip" : "Equip", () => _app.Guard(() => _app.Execute(new EquipCharacterItemCommand(entity.Id, item.Id, !item.Equipped))));
                }
            }
            if (_tab == 4)
            {
                Row("The GM approves narrative context; no Tether or Passion forces player behaviour.");
                foreach (var tether in character.Tethers)
                {
                    // Each Tether gets its own titled group, and its rows go inside it.
                    var row = Instantiate(GroupPrefab, Rows); row.Title.text = tether.Kind + " / " + tether.Rank; _group = row.Content;
                    Row("Tether").Bind(tether.Rank + " " + tether.Kind + " / " + tether.Direction + " " + tether.Subject, null, null, null, 0, null, "Growth", () => Act(() => new TransformTetherCommand(entity.Id, tether.Id, "grow", _app.Reason.text)), "Atrophy", () => Act(() => new TransformTetherCommand(entity.Id, tether.Id, "atrophy", _app.Reason.text)));
                    // Uses the shared _attribute field, so a pick here also changes the check
                    // tab's attribute.
                    Row("Voluntary conflict").Bind("Against this Tether: choose an Attribute to take Strain and gain WP; GM confirms player consent.", null, null, ResolutionRules.AttributeIds.ToArray(), Array.IndexOf(ResolutionRules.AttributeIds.ToArray(), _attribute), i => _attribute = ResolutionRules.AttributeIds[i], "Approve friction", () => Act(() => new TetherFrictionCommand(entity.Id, tether.Id, _attribute, _app.Reason.text)));
                    // Transitions are offered only when a SoulEditor exists; Begin receives the
                    // transition kind and Tether id.
                    if (_app.SoulEditor != null) Row("Transition").Bind("Propose a narrative transition; confirm or cancel before changing state.", null, null, null, 0, null, "Metamorphosis", () => _app.SoulEditor.Begin("metamorphosis", tether.Id), "Apotheosis", () => _app.SoulEditor.Begin("apotheosis", tether.Id));
                    // The factory copies the Tether, sets the new subject on the copy and sends it
                    // as the replacement with "calibrate".
                    Row("Wording").Bind("Calibrate wording (no XP)", tether.Subject, v => Act(() => { var calibrated = PlayspaceCodec.Copy(tether); calibrated.Subject = v; return new TransformTetherCommand(entity.Id, tether.Id, "calibrate", _app.Reason.text, calibrated); }));
                }
                foreach (var passion in character.Passions)
                {
                    var row = Instantiate(GroupPrefab, Rows); row.Title.text = "Passion / " + passion.Rank; _group = row.Content;
                    Row(passion.Urge);
                    // Integration is offered only for Passions above Minor rank, and only when a
                    // SoulEditor exists.
                    if (_app.SoulEditor != null && passion.Rank != SoulRank.Minor)
                        Row("Integration").Bind("Create a lasting Tether one rank below this Passion; cost " + character.Catalog.Value("tether_transition_wp_cost") + " WP.", null, null, null, 0, null, "Integrate", () => _app.SoulEditor.Begin("integrate", passion.Id));
                    // Every soul edit sends the full Tethers and Passions lists, changed on a copy
                    // only once the action is approved, so a declined edit changes nothing.
                    Row("Passion wording").Bind("Update urge (GM narrative approval)", passion.Urge, v => Act(() => new UpdateCharacterSoulCommand(entity.Id, character.Tethers, character.Passions.Select(p => p == passion ? new Passion { Id = p.Id, Urge = v, Rank = p.Rank } : p).ToList(), _app.Reason.text)), null, 0, null, "Resolve / remove", () => Act(() => new UpdateCharacterSoulCommand(entity.Id, character.Tethers, character.Passions.Where(p => p != passion).ToList(), _app.Reason.text)));
                    // Ranks map to picker indices with an offset of one. Choosing index 2
                    // ("Defining") sends (SoulRank)3, and the list is rebuilt with only this
                    // Passion's rank changed.
                    Row("Passion rank").Bind("Rank (GM narrative approval)", null, null, new[] { "Minor", "Major", "Defining" }, (int)passion.Rank - 1, i => Act(() => new UpdateCharacterSoulCommand(entity.Id, character.Tethers, character.Passions.Select(p => p == passion ? new Passion { Id = p.Id, Urge = p.Urge, Rank = (SoulRank)(i + 1) } : p).ToList(), _app.Reason.text)));
                }
                // Clears the group so the new-Passion row sits outside the last Passion box. Blank
                // or whitespace input is ignored; a new Passion starts at Minor rank with a
                // GUID-based id.
                _group = null; Row("New Passion").Bind("Describe a new urge; approval reason is required below.", "", v => { if (!string.IsNullOrWhiteSpace(v)) Act(() => new UpdateCharacterSoulCommand(entity.Id, character.Tethers, character.Passions.Append(new Passion { Id = "passion-" + Guid.NewGuid().ToString("N"), Urge = v, Rank = SoulRank.Minor }).ToList(), _app.Reason.text)); });
                foreach (var entry in character.Journal) Row(entry);
            }
            if (_tab == 5)
            {
                // The die cap shown comes from the catalog for the current level.
                Row("Level " + character.Level + " / XP " + character.Xp + " / " + character.Catalog.Value("xp_per_level") + " per level / die cap d" + character.Catalog.Cap(character.Level));
                // Lists class features at or below the current level as automatic.
                foreach (var feature in character.Catalog.Definitions.Where(d => d.Kind == "class_feature" && d.MinimumLevel <= character.Level)) Row(feature.Name + " / automatic core feature / " + feature.Description);
                foreach (var choice in character.Choices) Row(character.Catalog.Get(choice).Name + " / " + character.Catalog.Get(choice).Description);
                // Same parsing rule as the DC: invalid text leaves _award unchanged. Each award
                // gets a fresh GUID-based id.
                Row("XP award").Bind("Award XP (GM approval)", _award.ToString(), v => _app.Guard(() => _award = int.Parse(v)), null, 0, null, "Review XP award", () => Act(() => new AwardCharacterXpCommand(entity.Id, "award-" + Guid.NewGuid().ToString("N"), _award, _app.Reason.text)));
                Row("End-of-session review").Bind("Answer the session questions together, then ask the GM to approve XP.", null, null, null, 0, null, _sessionReview ? "Close review" : "Review session", () => { _sessionReview = !_sessionReview; Render(); });
                if (_sessionReview)
                {
                    // Text entered here is sent as the quiz's session id.
                    Row("Session review").Bind("Session ID / used to prevent duplicate XP awards", _quizSession, v => _quizSession = v);
                    for (var i = 0; i < _quiz.Length; i++) {
                        var index = i;
                        // The picked index is stored directly as the answer's points.
                        Row("Question").Bind((i+1) + ". " + QuizPrompts[i], null, null, i == 2 ? new[] { "0", "1", "2" } : new[] { "No / 0", "Yes / 1" }, _quiz[index], a => _quiz[index] = a);
                    }
                    // The total shown is computed at render time. The command receives the _quiz
                    // array itself when the action executes.
                    Row("Record quiz").Bind("Award " + _quiz.Sum() + " XP from the ten approved answers.", null, null, null, 0, null, "Record quiz", () => Act(() => new SessionQuizCommand(entity.Id, _quizSession, _quiz, _app.Reason.text)));
                }
                // Shows the XP still needed when below the threshold. For example, with 100 per
                // level and 70 XP it reads "Earn 30 more XP".
                Row("Level up").Bind(character.Xp >= character.Catalog.Value("xp_per_level") ? "You have enough XP. Review the required choices before committing." : "Earn " + (character.Catalog.Value("xp_per_level") - character.Xp) + " more XP to advance.", null, null, null, 0, null, _levelUp ? "Cancel level-up" : "Plan next level", () => { _levelUp = !_levelUp; Render(); });
                // The planning rows appear only while the character is below the catalog's level
                // cap.
                if (_levelUp && character.Level < character.Catalog.Value("level_cap"))
                {
                    var skills = _app.Rules.Skills.Keys.ToArray(); var next = character.Level + 1;
                    Row("Attribute step").Bind("Next level / attribute +1 step", null, null, ResolutionRules.AttributeIds.ToArray(), Array.IndexOf(ResolutionRules.AttributeIds.ToArray(), _levelAttribute), i => { _levelAttribute = ResolutionRules.AttributeIds[i]; Render(); });
                    Row("Skill step").Bind("Next level / skill +1 step", null, null, skills, Array.IndexOf(skills, _levelSkill), i => { _levelSkill = skills[i]; Render(); });
                    var feats = character.Catalog.Definitions.Where(d => d.Kind == "class_feat" && d.MinimumLevel <= next && !character.Choices.Contains(d.Id)).ToArray();
                    // The second grant alternates with the next level: even levels offer skill
                    // talents and odd levels offer ancestry perks. For example, level 3 going to 4
                    // gives skill_talent. Definitions already chosen are excluded.
                    var others = character.Catalog.Definitions.Where(d => d.Kind == (next % 2 == 0 ? "skill_talent" : "ancestry_perk") && d.MinimumLevel <= next && !character.Choices.Contains(d.Id)).ToArray();
                    // If either list is empty, no picks, preview or commit button are shown.
                    if (feats.Length > 0 && others.Length > 0)
                    {
                        // A stored pick missing from the current list, including the first null,
                        // is replaced by the first available definition.
                        if (!feats.Any(d => d.Id == _feat)) _feat = feats[0].Id; if (!others.Any(d => d.Id == _other)) _other = others[0].Id;
                        Row("Class Feat").Bind("Class Feat", null, null, feats.Select(d => d.Name).ToArray(), Array.FindIndex(feats, d => d.Id == _feat), i => { _feat = feats[i].Id; Render(); });
                        Row("Other grant").Bind(next % 2 == 0 ? "Skill Talent" : "Ancestry Perk", null, null, others.Select(d => d.Name).ToArray(), Array.FindIndex(others, d => d.Id == _other), i => { _other = others[i].Id; Render(); });
                        // The preview is evaluated from the current picks and shown as a proposed
                        // character, without committing anything.
                        var preview = AdvancementPreview.Evaluate(entity, _app.Rules, _levelAttribute, _levelSkill, _feat, _other);
                        if (preview.Accepted)
                        {
                            var proposedView = CharacterRules.Derive(preview.Proposed.Character, preview.Proposed.Attributes, _app.Rules);
                            Row("PREVIEW / Level " + preview.Proposed.Character.Level + " / maximum HP " + proposedView.MaximumHp + " / WP base " + proposedView.BaseWillpower + " / XP remaining " + preview.Proposed.Character.Xp);
                            Row("Current HP, WP and Recoveries remain unchanged until the GM rules. Changing these choices does not alter the campaign.");
                        }
                        else Row("Level-up unavailable: " + preview.Message);
                        // When the preview is rejected, the button's action is null.
                        Row("Advance").Bind("Commit one level. Current resources are preserved pending GM ruling.", null, null, null, 0, null, "Commit level", preview.Accepted ? new Action(() => _app.Guard(() => _app.Execute(new AdvanceCharacterCommand(entity.Id, _levelAttribute, _levelSkill, _feat, _other)))) : null, null, null);
                    }
                }
            }
        }
    }
}
