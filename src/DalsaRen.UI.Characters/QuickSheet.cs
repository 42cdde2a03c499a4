/*
 * Renders the selected character as stacked sections, one for each id in the current identity's
 * saved order. Render rebuilds every section on each Changed event. It reloads preferences from a
 * per-identity JSON file whenever the local identity differs from the one last read. Each
 * section's buttons edit those preferences through Change, which saves them and then renders
 * again.
 */
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using DalsaRen.Application.Characters;
using DalsaRen.Core.Characters;
using UnityEngine;
using UnityEngine.UI;

namespace DalsaRen.UI.Characters
{
    /// <summary>
    /// The board page's compact view of the selected character: one section per preference id, in
    /// the order and collapsed state the local identity chose, kept per identity across starts.
    /// </summary>
    public sealed class QuickSheet : MonoBehaviour
    {
        /// <summary>
        /// Parent of the section instances; Render destroys all of its children on every pass.
        /// </summary>
        public Transform Sections;
        public QuickSheetSection SectionPrefab;
        private CharacterApp _app;
        private QuickSheetPreferences _preferences;
        /// <summary>
        /// The identity whose preferences are loaded; it is null until the first Render, which
        /// forces a load.
        /// </summary>
        private string _user;

        public void Initialize(CharacterApp app) { _app = app; app.Changed += Render; }

        private static string Folder => UnityEngine.Application.persistentDataPath;

        /// <summary>A user who never saved starts from the default order with nothing collapsed.</summary>
        private static QuickSheetPreferences Load(string user)
        {
            // The file name is the identity plus a fixed suffix, e.g. gm.quick-sheet.json, so each
            // identity has its own file.
            var path = Path.Combine(Folder, user + ".quick-sheet.json");
            if (!File.Exists(path)) return new QuickSheetPreferences();
            using (var stream = File.OpenRead(path)) return (QuickSheetPreferences)new DataContractJsonSerializer(typeof(QuickSheetPreferences)).ReadObject(stream);
        }

        /// <summary>
        /// Guard turns a failed change or save into a notice, and the render runs only after a
        /// successful save.
        /// </summary>
        private void Change(System.Action<QuickSheetPreferences> change) { _app.Guard(() => { change(_preferences); _preferences.Save(Folder, _user); Render(); }); }

        public void Render()
        {
            // Preferences belong to the local identity, so switching identity reads the other set.
            if (_user != _app.Actor) { _user = _app.Actor; _preferences = Load(_user); }
            // Deactivating first hides the old sections at once, because Destroy takes effect only
            // at the end of the frame.
            foreach (Transform child in Sections) { child.gameObject.SetActive(false); Destroy(child.gameObject); }
            var entity = _app.Selected;
            if (entity == null) return;
            var c = entity.Character; var view = CharacterRules.Derive(c, entity.Attributes, _app.Rules);
            for (var index = 0; index < _preferences.Order.Count; index++)
            {
                var id = _preferences.Order[index]; var section = Instantiate(SectionPrefab, Sections); var collapsed = _preferences.Collapsed.Contains(id);
                section.Title.text = id.ToUpperInvariant();
                section.Body.gameObject.SetActive(!collapsed);
                // Any id not matched earlier falls to the last branch: class features up to the
                // character's level plus its chosen catalog entries.
                section.Body.text =
                    id == "health" ? "HP " + c.Hp + " / " + view.MaximumHp + "\nWillpower " + c.Willpower + " / base " + view.BaseWillpower + "\nRecoveries " + c.Recoveries :
                    id == "attributes" ? string.Join("\n", view.Attributes.Select(a => a.Id + "  d" + a.EffectiveSides + " / Defense " + (a.Defense?.ToString() ?? "GM ruling"))) :
                    id == "conditions" ? (c.Conditions.Count == 0 ? "No conditions" : string.Join("\n", c.Conditions)) + "\nPending rulings: " + c.PendingAdjudications.Count :
                    id == "actions" || id == "reactions" ? string.Join("\n", c.Catalog.Definitions.Where(d => d.Kind + "s" == id).Select(d => d.Name)) :
                    id == "skills" ? string.Join("\n", entity.Skills.Select(s => s.Key + "  d" + _app.Rules.GetDie(s.Value).Sides)) :
                    id == "passions" ? (c.Passions.Count == 0 ? "No active Passions" : string.Join("\n", c.Passions.Select(p => p.Rank + ": " + p.Urge))) :
                    string.Join("\n", c.Catalog.Definitions.Where(d => d.Kind == "class_feature" && d.MinimumLevel <= c.Level).Select(d => d.Name).Concat(c.Choices.Select(choice => c.Catalog.Get(choice).Name)));
                // The first section cannot move up and the last cannot move down; in an order of
                // health then skills, only health's Down button works.
                section.Up.interactable = index > 0; section.Down.interactable = index < _preferences.Order.Count - 1;
                // Each iteration declares its own id, so each button acts on the section it was
                // built for.
                section.Up.onClick.AddListener(() => Change(p => p.Move(id, -1)));
                section.Down.onClick.AddListener(() => Change(p => p.Move(id, 1)));
                section.Collapse.GetComponentInChildren<Text>(true).text = collapsed ? "Expand" : "Collapse";
                section.Collapse.onClick.AddListener(() => Change(p => p.Toggle(id)));
            }
        }
    }
}
