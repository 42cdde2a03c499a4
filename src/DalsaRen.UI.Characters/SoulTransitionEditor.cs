/*
 * Drafts a change to the selected character's soul Tethers for one of three operations:
 * "apotheosis", "integrate" (a Passion becomes a Tether) or any other value, which is sent as a
 * metamorphosis. Begin builds a draft list of Tethers in _proposal, Render draws editable rows for
 * it, and Validate checks the whole resulting loadout after every edit. Confirm turns the draft
 * into a command, and a successful command returns to the sheet. Initialize must run before Begin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalsaRen.Application.Authoring;
using DalsaRen.Application.Characters;
using DalsaRen.Core.Characters;
using UnityEngine;
using UnityEngine.UI;
namespace DalsaRen.UI.Characters
{
public sealed class SoulTransitionEditor:MonoBehaviour
{
public Transform Rows; public CharacterRow RowPrefab; public Text Title,Validation; public Button Confirm,Cancel;
/// <summary>
/// _proposal holds working copies, so edits stay off the live character until a command runs; _xp
/// stays raw text until Confirm.
/// </summary>
CharacterApp _app;string _entity,_source,_operation,_xp;List<Tether> _proposal;CharacterCatalog _catalog;
/// <summary>
/// Integrate and metamorphosis drafts must hold exactly one Tether for Single() to succeed. The XP
/// text is parsed only here, so an empty or non-numeric ruling fails at parse time rather than in
/// Validate.
/// </summary>
public void Initialize(CharacterApp app){_app=app;Cancel.onClick.AddListener(()=>_app.Show("sheet"));Confirm.onClick.AddListener(()=>_app.WithContext("Approve narrative change",()=>_app.Guard(()=>{bool ok;if(_operation=="apotheosis")ok=_app.Execute(new ApotheosisCommand(_entity,_source,_proposal,int.Parse(_xp),_app.Reason.text));else if(_operation=="integrate")ok=_app.Execute(new IntegratePassionCommand(_entity,_source,_proposal.Single(),_app.Reason.text));else ok=_app.Execute(new TransformTetherCommand(_entity,_source,"metamorphosis",_app.Reason.text,_proposal.Single()));if(ok)_app.Show("sheet");}),true));}
/// <summary>
/// Integrate drafts a Conviction one rank below the Passion, for example Rank 3 giving Rank 2.
/// Apotheosis copies every other Tether, keeping their Ids, and adds a successor that takes the
/// concluded Tether's kind, direction and rank. Metamorphosis copies the source itself.
/// </summary>
public void Begin(string operation,string source){var s=_app.Selected;_entity=s.Id;var c=s.Character;_catalog=c.Catalog;_source=source;_operation=operation;_xp="";if(operation=="integrate"){var p=c.Passions.Single(px=>px.Id==source);_proposal=new(){new Tether{Id="tether-"+Guid.NewGuid().ToString("N"),Kind="Conviction",Subject=p.Urge,Direction="Achieve",Rank=p.Rank-1}};}else{var t=c.Tethers.Single(x=>x.Id==source);_proposal=operation=="apotheosis"?PlayspaceCodec.Copy(c.Tethers.Where(x=>x.Id!=source).ToList()):new(){PlayspaceCodec.Copy(t)};if(operation=="apotheosis")_proposal.Add(new Tether{Id="tether-"+Guid.NewGuid().ToString("N"),Kind=t.Kind,Subject="New commitment",Direction=t.Direction,Rank=t.Rank});}_app.Show("soulTransition");Render();}
CharacterRow Row(string text){var r=Instantiate(RowPrefab,Rows);r.Bind(text,null,null,null,0,null,null,null,null,null);return r;}
/// <summary>
/// Children are deactivated because Destroy only takes effect at the end of the frame. In
/// apotheosis, any draft Tether whose Id already exists is a kept Tether and stays read-only, apart
/// from promoting Major to Defining. A kind change resets the direction and re-renders, because the
/// list of valid directions changes with the kind. The rank picker index is the rank minus one.
/// </summary>
void Render(){foreach(Transform child in Rows){child.gameObject.SetActive(false);Destroy(child.gameObject);}Title.text="SOUL / "+_operation.ToUpperInvariant()+" / DRAFT";var existing=_app.Selected.Character.Tethers;foreach(var tether in _proposal.ToArray()){var locked=_operation=="apotheosis"&&existing.Any(t=>t.Id==tether.Id);if(locked){Row(tether.Rank+" / "+tether.Direction+" "+tether.Subject).Bind(tether.Rank+" / "+tether.Subject,null,null,null,0,null,tether.Rank==SoulRank.Major?"Promote for renewal":null,()=>{tether.Rank=SoulRank.Defining;Render();},null,null);continue;}Row("Subject").Bind("Target / subject",tether.Subject,v=>{tether.Subject=v;Validate();},null,0,null,_operation=="apotheosis"?"Remove successor":null,()=>{_proposal.Remove(tether);Render();},null,null);var kinds=new[]{"Attachment","Conviction"};var directions=tether.Kind=="Attachment"?CharacterRules.AttachmentDirections:CharacterRules.ConvictionDirections;Row("Kind").Bind("Tether kind",null,null,kinds,Array.IndexOf(kinds,tether.Kind),i=>{tether.Kind=kinds[i];tether.Direction=i==0?"Protect":"Preserve";Render();},null,null,null,null);Row("Direction").Bind("Direction",null,null,directions,Array.IndexOf(directions,tether.Direction),i=>{tether.Direction=directions[i];Validate();},null,null,null,null);if(_operation=="apotheosis")Row("Rank").Bind("Successor rank / within one rank of concluded Tether",null,null,new[]{"Minor","Major","Defining"},(int)tether.Rank-1,i=>{tether.Rank=(SoulRank)(i+1);Validate();},null,null,null,null);else Row("Rank: "+tether.Rank+" / "+(_operation=="integrate"?"one rank below Passion; cost "+_catalog.Value("tether_transition_wp_cost")+" WP":"rank preserved; cost 0 WP"));}if(_operation=="apotheosis"){Row("Renewal").Bind("Add Minor Tethers only if needed to restore the minimum.",null,null,null,0,null,"Add Minor",()=>{_proposal.Add(new Tether{Id="tether-"+Guid.NewGuid().ToString("N"),Kind="Conviction",Subject="New commitment",Direction="Achieve",Rank=SoulRank.Minor});Render();},null,null);Row("XP ruling").Bind("GM-approved XP for this compound event (0–10); no WP cost",_xp,v=>_xp=v,null,0,null,null,null,null,null);}Validate();}
/// <summary>
/// The full resulting set is checked: the draft alone for apotheosis, the current Tethers plus the
/// draft for integrate, and the current Tethers with the source replaced for metamorphosis. Rule
/// breaks arrive as ArgumentException and disable Confirm.
/// </summary>
void Validate(){try{var check=_operation=="apotheosis"?_proposal:_operation=="integrate"?_app.Selected.Character.Tethers.Concat(_proposal).ToList():_app.Selected.Character.Tethers.Select(t=>t.Id==_source?_proposal.Single():t).ToList();CharacterRules.ValidateTethers(check,_catalog);Validation.text="Valid loadout proposal. Confirm validates the transition and records GM context.";Confirm.interactable=true;}catch(ArgumentException ex){Validation.text=ex.Message;Confirm.interactable=false;}}
}
}
