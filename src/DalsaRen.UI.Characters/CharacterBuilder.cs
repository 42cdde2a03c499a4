/*
 * Runs a seven-stage character creation wizard over a private draft that Begin takes in through
 * PlayspaceCodec.Copy. Initialize must run first, because it wires the buttons and finds the
 * ScrollRect that ResetScroll uses. Every navigation or structural edit calls Render, which
 * destroys all rows under Rows, rebuilds the controls for the current stage and then calls
 * Validate. Validate recomputes starting HP and willpower, runs the rules check, enables Commit
 * only when that check passes, and pushes the status and the shared _focus text to the workspace
 * preview. Commit saves a non-draft document and clears the draft only after
 * CommitCharacterCommand executes successfully.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalsaRen.Core.Characters;
using DalsaRen.Core.Configuration;
using DalsaRen.Application.State;
using DalsaRen.Application.Characters;
using DalsaRen.Application.Authoring;
using UnityEngine;
using UnityEngine.UI;
using Text = UnityEngine.UI.Text;
using Button = UnityEngine.UI.Button;
namespace DalsaRen.UI.Characters {
public sealed class CharacterBuilder : MonoBehaviour {
 public Transform Rows; public CharacterRow RowPrefab; public CharacterChoiceCard ChoicePrefab; public CharacterFieldGroup GroupPrefab,ColumnsPrefab; public Text Title,Validation; public Button Back,Next,SaveDraft,Commit,Cancel;
 /// <summary>
 /// _stage indexes Stages and every setter clamps it to 0..6, where 6 is Review.
 /// </summary>
 private CharacterApp _app; private EntityState _draft; private int _stage; private static readonly string[] Stages={"Identity","Class","Attributes","Skills","Soul","Equipment","Review"}; private ScrollRect _scroll;
 /// <summary>
 /// When set, AddRow parents new rows under this group's content instead of Rows; Render and the
 /// soul stage reset it to null.
 /// </summary>
 private Transform _group;
 /// <summary>
 /// Out-of-range requests are clamped, so 9 becomes 6 and -1 becomes 0; nothing happens when there
 /// is no draft.
 /// </summary>
 public void GoToStage(int stage){if(_draft==null) return;_stage=Math.Max(0,Math.Min(6,stage));Render();ResetScroll();}
 /// <summary>
 /// Forces a layout pass so the rebuilt content is sized before the view snaps to the top (1 is
 /// top).
 /// </summary>
 private void ResetScroll(){Canvas.ForceUpdateCanvases();_scroll.StopMovement();_scroll.verticalNormalizedPosition=1f;}
 public bool HasDraft=>_draft!=null;
 public void ForgetDeletedDraft(string id){if(_draft!=null && _draft.Id==id)_draft=null;}
 /// <summary>
 /// The outgoing draft goes through the same PlayspaceCodec.Copy call that Begin applies on the way
 /// in.
 /// </summary>
 public EntityState Draft=>PlayspaceCodec.Copy(_draft);
 public void Initialize(CharacterApp app){_app=app;_scroll=Rows.GetComponentInParent<ScrollRect>();Back.onClick.AddListener(()=>{_stage=Math.Max(0,_stage-1);Render();ResetScroll();});
  Next.onClick.AddListener(()=>{_stage=Math.Min(6,_stage+1);Render();ResetScroll();});
  // With a Usability service the draft is discarded only after confirmation; without one it is
  // discarded at once.
  Cancel.onClick.AddListener(()=>{if(_app.Usability!=null)_app.Usability.Confirm("Discard this draft?","Unsaved edits will be lost. A previously saved draft remains in Characters.",()=>{_draft=null;_app.Show("library");});
   else{_draft=null;_app.Show("library");}});
  SaveDraft.onClick.AddListener(()=>_app.Guard(()=>{_app.Library.Save(new CharacterDocument{Entity=_draft,IsDraft=true},_app.Rules);_app.Notify("Draft saved. It has not changed the campaign.");}));
  // Resources are refreshed so the command sees current derived values; the save, the selection
  // and the clearing of the draft happen only when Execute returns true.
  Commit.onClick.AddListener(()=>_app.Guard(()=>{UpdateStartingResources();if(_app.Execute(new CommitCharacterCommand(_draft))){_app.Library.Save(new CharacterDocument{Entity=_draft},_app.Rules);_app.Select(_draft.Id);_draft=null;if(_app.Usability!=null)_app.Usability.MarkSaved();}}));
 }
 public void Begin(EntityState draft){_draft=PlayspaceCodec.Copy(draft);_stage=0;Render();ResetScroll();}
 private CharacterRow Row(string text)=>AddRow(text);
 private CharacterRow AddRow(string text){var o=Instantiate(RowPrefab,_group??Rows);o.Bind(text);return o;}
 /// <summary>
 /// Definitions with MinimumLevel above 1 are excluded; the heading turns "class_feat" into "CLASS
 /// FEAT". Cards go straight under Rows, ignoring _group. A click stores the id, writes a detail
 /// text to _focus (HP lines only when nonzero) and re-renders.
 /// </summary>
 private void Definition(string kind,string current,Action<string> set){var choices=_draft.Character.Catalog.Definitions.Where(d=>d.Kind==kind && !(d.MinimumLevel>1)).ToArray();Row(kind.Replace("_"," ").ToUpperInvariant());
  foreach(var choice in choices) Instantiate(ChoicePrefab,Rows).Bind(choice.Name,choice.Description,current==choice.Id?"Selected":"Choose",current==choice.Id,()=> {set(choice.Id);_focus=$"{choice.Name}\n{choice.Description}{(choice.StartingHp!=0?$"\nStarting HP contribution: {choice.StartingHp}":"")}{(choice.HpPerLevel!=0?$"\nHP growth per level: {choice.HpPerLevel}":"")}";Render();});}
 private void Ranks(Dictionary<string,string> ranks,string budget){
  // Keeps dice of at least four sides and no larger than Cap(1); if Cap(1) returned 8, a d10 entry
  // would be dropped.
  var ladder=CharacterRules.Ladder(_app.Rules).Where(d=> d.Sides>=4 && !(d.Sides>_draft.Character.Catalog.Cap(1))).ToArray();
  var grid=Instantiate(ColumnsPrefab,Rows);
  grid.Title.text=budget=="demo_attribute_steps"?"Allocate attribute dice" : "Skills by governing attribute";
  int column=0;
  // Attribute groups fill the columns round-robin, so with three columns the fourth attribute
  // lands back in the first.
  foreach(var attribute in ResolutionRules.AttributeIds){
   var group=Instantiate(GroupPrefab,grid.Columns[column++%grid.Columns.Length]);group.Title.text=attribute;
   // In attribute mode a pair matches by its own key; in skill mode it matches through the skill's
   // governing attribute in Rules.Skills.
   var pairs=ranks.Where(p=>budget=="demo_attribute_steps"? p.Key==attribute:_app.Rules.Skills[p.Key].AttributeId==attribute).ToArray();
   for(int pairIndex=0;pairIndex<pairs.Length;pairIndex++) {
     var pair=pairs[pairIndex];
     var id=pair.Key;
     // The preselected option is the current value's position in the capped ladder; a pick writes
     // that ladder id back and revalidates without re-rendering.
     Instantiate(RowPrefab,group.Content).Bind(budget=="demo_attribute_steps"?"Starting die":id,null,null,ladder.Select(d=>"d"+d.Sides).ToArray(),Array.FindIndex(ladder,d=>d.Id==pair.Value),i=>{
       ranks[id]=ladder[i].Id;
       Validate();
     });
   }
  }
 }
 public void Render(){ if(_draft==null)return;
  // Rows are deactivated first because Destroy only takes effect at the end of the frame, and the
  // old rows would otherwise still be shown and laid out.
  foreach(Transform child in Rows){child.gameObject.SetActive(false);Destroy(child.gameObject);}
  // On Review the Next button is hidden and Commit is shown in its place.
  Title.text="Character Builder / "+Stages[_stage];Back.interactable=_stage>0;Next.interactable=_stage<6; Next.gameObject.SetActive(_stage<6);Next.GetComponentInChildren<Text>(true).text=_stage<6?"Next: "+Stages[_stage+1]:"Review";Commit.gameObject.SetActive(_stage==6);_group=null;
  var character=_draft.Character;
  if(_stage==0){Row("Name").Bind("Name",character.Name,v=>{character.Name=v;Validate();});
   Definition("ancestry",character.AncestryId,v=>character.AncestryId=v);Definition("background",character.BackgroundId,v=>character.BackgroundId=v);}
  // Each of class_feat and ancestry_perk is kept as a single entry in Choices. First throws if
  // none exists, and a pick removes every entry of that kind before adding the new id.
  if(_stage==1){Definition("class",character.ClassId,v=>character.ClassId=v);Definition("class_feat",character.Choices.First(id=>character.Catalog.Get(id).Kind=="class_feat"),v=>{character.Choices.RemoveAll(id=>character.Catalog.Get(id).Kind=="class_feat");character.Choices.Add(v);});
   Definition("ancestry_perk",character.Choices.First(id=>character.Catalog.Get(id).Kind=="ancestry_perk"),v=>{character.Choices.RemoveAll(id=>character.Catalog.Get(id).Kind=="ancestry_perk");character.Choices.Add(v);});}
  // The budget key selects the mode: attributes on stage 2, skills on stage 3.
  if(_stage==2)Ranks(_draft.Attributes,"demo_attribute_steps");if(_stage==3)Ranks(_draft.Skills,"demo_skill_steps");
  if(_stage==4){
   Row("Tethers: at least three, including one Defining. Choose wording that preserves player agency.");
   // Loops over a snapshot because the Remove handlers change the live list and then re-render.
   var tethers=character.Tethers.ToArray();
   for(int index=0;index<tethers.Length;index++){
    var tether=tethers[index];
    var group=Instantiate(GroupPrefab,Rows);
    group.Title.text=$"{tether.Kind} / {tether.Rank}";
    _group=group.Content;
    AddRow("Subject").Bind($"{tether.Rank} {tether.Kind} / {tether.Direction}",tether.Subject,v=>{tether.Subject=v;Validate();},null,0,null,"Remove",()=>{character.Tethers.Remove(tether);Render();});
    // The option index is the rank minus one, so Minor, Major and Defining correspond to SoulRank
    // values 1, 2 and 3.
    AddRow("Rank").Bind("Rank",null,null,new[]{"Minor","Major","Defining"},(int)tether.Rank-1,i=>{tether.Rank=(SoulRank)(i+1);Validate();});
    string[] kinds={"Attachment","Conviction"},directions=tether.Kind=="Attachment"?CharacterRules.AttachmentDirections:CharacterRules.ConvictionDirections;
    // Changing the kind resets the direction to that kind's default and re-renders, because the
    // direction options depend on the kind.
    AddRow("Kind").Bind("Kind",null,null,kinds,Array.IndexOf(kinds,tether.Kind),i=>{tether.Kind=kinds[i];tether.Direction=i==0?"Protect":"Preserve";Render();});
    AddRow("Direction").Bind("Direction",null,null,directions,Array.IndexOf(directions,tether.Direction),i=>{tether.Direction=directions[i];Validate();});
   }
   // New ids get a 32-hex-digit GUID suffix ("N" format has no hyphens), so repeated adds never
   // collide.
   _group=null;AddRow("Add Tether").Bind("Add an attachment or conviction",null,null,null,0,null,"Add Tether",()=>{character.Tethers.Add(new Tether{Id="tether-"+Guid.NewGuid().ToString("N"),Kind="Attachment",Subject="New attachment",Direction="Protect",Rank=SoulRank.Minor});Render();});
   var passions=character.Passions.ToArray();
   for(int index=0;index<passions.Length;index++){
    var passion=passions[index];
    var group=Instantiate(GroupPrefab,Rows);
    group.Title.text="Passion";
    _group=group.Content;
    AddRow("Passion").Bind("Passion / urge",passion.Urge,v=>{passion.Urge=v;Validate();},new[]{"Minor","Major","Defining"},(int)passion.Rank-1,i=>{passion.Rank=(SoulRank)(i+1);Validate();},"Remove",()=>{character.Passions.Remove(passion);Render();});
   }
   _group=null;AddRow("Add Passion").Bind("Passions are optional; the GM approves relevance per check.",null,null,null,0,null,"Add Passion",()=>{character.Passions.Add(new Passion{Id="passion-"+Guid.NewGuid().ToString("N"),Urge="New urge",Rank=SoulRank.Minor});Render();});}
  // Each click toggles Equipped, shows the item's text in _focus and rebuilds the list.
  if(_stage==5)foreach(var item in character.Items){var definition=character.Catalog.Get(item.DefinitionId);Instantiate(ChoicePrefab,Rows).Bind(definition.Name,definition.Description,item.Equipped?"Equipped - click to remove":"Click to equip",item.Equipped,()=>{item.Equipped=!item.Equipped;_focus=$"{definition.Name}\n{definition.Description}";Render();});}
  // Resources are refreshed first so the summary reflects the current attributes and choices.
  if(_stage==6){UpdateStartingResources();
   Row($"{character.Name} / {character.Catalog.Get(character.ClassId).Name}");
   var derived=CharacterRules.Derive(character,_draft.Attributes,_app.Rules);
   Row($"HP {derived.MaximumHp} / WP base {derived.BaseWillpower} / Recoveries {character.Recoveries}");
   foreach(var attribute in derived.Attributes)Row($"{attribute.Id} d{attribute.BaseSides} / Defense {attribute.Defense}");
   Row($"Movement {derived.SpeedFeet} ft / STEP {derived.StepFeet} ft / {derived.Size} / reach {derived.ReachFloorFeet}–{derived.ReachCeilingFeet} ft");
   Row("Demo content. Create character saves your reviewed choices to the library. You can return to earlier steps before committing.");}
  Validate();}
 /// <summary>
 /// Copies the derived maximum HP and base willpower into the character; Validate, Review and
 /// Commit all call it.
 /// </summary>
 private void UpdateStartingResources(){var derived=CharacterRules.Derive(_draft.Character,_draft.Attributes,_app.Rules);_draft.Character.Hp=derived.MaximumHp;_draft.Character.Willpower=derived.BaseWillpower;}
 private void Validate(){
  // An ArgumentException from derivation or validation becomes the status text and disables
  // Commit; other exception types propagate.
  try{UpdateStartingResources();CharacterRules.Validate(_draft.Character,_draft.Attributes,_draft.Skills,_app.Rules,true);
   Validation.text=_stage==6?"Ready to create and save.":"Choices valid. Continue when ready.";Commit.interactable=true;
  }catch(ArgumentException ex){Validation.text=ex.Message;Commit.interactable=false;}
  if(_stage==2||_stage==3){
   // Cost is the summed ladder index, starting from d4 without the cap. If the ladder runs d4, d6,
   // d8, values of d4, d4 and d8 cost 0 + 0 + 2 = 2 steps.
   var ladder=CharacterRules.Ladder(_app.Rules).Where(d=>d.Sides>=4).ToArray();int used=(_stage==2?_draft.Attributes:_draft.Skills).Sum(p=>Array.FindIndex(ladder,d=>d.Id==p.Value)),budget=_draft.Character.Catalog.Value(_stage==2?"demo_attribute_steps":"demo_skill_steps");
   _focus=$"Allocation\n{used} of {budget} steps used\n{budget-used} remaining\n\nEach step above d4 costs one. Starting dice cannot exceed d{_draft.Character.Catalog.Cap(1)}.";
  }
  // The preview is optional and receives the status text, the focus text and whether Commit is
  // enabled.
  if(_app.Workspace!=null)_app.Workspace.PreviewDraft(_draft,_stage,Validation.text,_focus,Commit.interactable);
 }
 /// <summary>
 /// Detail text for the side panel, overwritten by card clicks and by the allocation summary.
 /// </summary>
 private string _focus="Choose an option to see its consequences.";
}
}
