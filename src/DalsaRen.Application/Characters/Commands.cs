/*
 * Defines the commands that change a character entity in the command context's state. They resolve
 * a check's Bane slot as item wear or strain, handle rests, award XP directly or from a session
 * quiz, level a character up, replace soul tethers and passions, and settle queued GM rulings.
 * Apply usually checks role and input, changes the character, calls
 * CharacterOperations.ValidateAndProject, then emits an event. Several commands add to
 * PendingAdjudications, which AdjudicateCharacterCommand later clears one entry at a time into the
 * journal. CharacterLibrary stores CharacterDocument as JSON files in one folder,
 * QuickSheetPreferences keeps per-user section layout, and CharacterDemo builds a sample hero.
 */
using System.Collections.Generic;
using DalsaRen.Application.Commands;
using DalsaRen.Application.State;
using DalsaRen.Core.Characters;
using DalsaRen.Core.Configuration;
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text.RegularExpressions;
using DalsaRen.Application.Authoring;
using DalsaRen.Core;

namespace DalsaRen.Application.Characters
{
    /// <summary>
    /// Resolves one Bane slot of a check, either as one point of Wear on an equipped item or as one
    /// point of strain on an attribute. Strain on any attribute other than the check's own needs
    /// the GM role.
    /// </summary>
    public sealed class PersonalBaneCommand:IGameCommand
    {
        readonly string _check;readonly string _target;readonly int _slot;readonly bool _wear;
        public PersonalBaneCommand(string check,int slot,string target,bool wear=false){_check=check;_slot=slot;_target=target;_wear=wear;}
        public void Apply(CommandContext context)
        {
            CommandContext.Require(context.State.Checks.ContainsKey(_check),"check_missing","Unknown check.");
            var check=context.State.Checks[_check];var entity=CharacterOperations.Require(context,check.EntityId);
            // A slot counts as open only while its entry is null, so each slot can be resolved
            // once; with BaneDecisions [null, "strain:might"], slot 1 is rejected and slot 2 is
            // out of range.
            CommandContext.Require(_slot>=0&&_slot<check.BaneDecisions.Count&&check.BaneDecisions[_slot]==null,"bane_resolved","Choose an unresolved Bane.");
            // SingleOrDefault throws if two equipped items share the id, and returns null for an
            // unequipped or unknown one, which the Require then rejects.
            if(_wear){var item=entity.Character.Items.SingleOrDefault(i=>i.Id==_target&&i.Equipped);CommandContext.Require(item!=null,"invalid_item","Choose an equipped item.");
                // Only the Wear counter changes here; its effect on quality or repair is left as a
                // queued GM ruling.
                item.Wear++;entity.Character.PendingAdjudications.Add("Wear on "+item.Id+": quality penalty/repair requires GM ruling.");
            } else {if(_target!=check.AttributeId)context.RequireGameMaster();CharacterStrainCommand.ApplyStrain(entity,_target,1,context.Rules);}
            // The decision is written as "wear:<item>" or "strain:<attribute>" only after
            // ValidateAndProject returns.
            CharacterOperations.ValidateAndProject(context,entity);check.BaneDecisions[_slot]=(_wear?"wear:":"strain:")+_target;
            // The check completes once no slot is null; with two slots where slot 0 was already
            // set, resolving slot 1 here moves the phase to Complete.
            if(check.BaneDecisions.All(d=>d!=null))check.Phase=CheckPhase.Complete;
            context.Emit("bane_resolved",_check+"; slot="+_slot+"; "+check.BaneDecisions[_slot]);
        }
    }
    public sealed class CharacterRestCommand:IGameCommand
    {
        readonly string _id;readonly string _attribute;readonly bool _long;
        public CharacterRestCommand(string id,bool longRest,string attribute=null){_id=id;_long=longRest;_attribute=attribute;}
        public void Apply(CommandContext context)
        {
            // A long rest clears every strain entry and resets Willpower to the base value derived
            // from the current attributes. A short rest removes one strain point from the named
            // attribute.
            context.RequireGameMaster();var e=CharacterOperations.Require(context,_id);
            if(_long){e.Character.Strain.Clear();e.Character.Willpower=CharacterRules.Derive(e.Character,e.Attributes,context.Rules).BaseWillpower;}
            else CharacterStrainCommand.ApplyStrain(e,_attribute,-1,context.Rules);
            CharacterOperations.ValidateAndProject(context,e);
            context.Emit("rest_resolved",_id+"; "+(_long?"long":"short / "+_attribute)+"; injury/trauma consequences are not erased");
        }
    }
    public sealed class AwardCharacterXpCommand:IGameCommand
    {
        readonly string _id;readonly string _award;readonly string _reason;readonly int _amount;
        public AwardCharacterXpCommand(string id,string award,int amount,string reason){_id=id;_award=award;_amount=amount;_reason=reason;}
        public void Apply(CommandContext context)
        {
            context.RequireGameMaster();CharacterOperations.Reason(_reason);CommandContext.RequireId(_award);var e=CharacterOperations.Require(context,_id);
            // An award id can be claimed once per character, and amounts run from 0 to 1000, so
            // replaying the same award is refused rather than paid twice.
            CommandContext.Require(_amount>=0&&_amount<=1000&&!e.Character.AwardIds.Contains(_award),"invalid_award","XP award must be nonnegative and not previously claimed.");
            // Checked arithmetic raises OverflowException instead of wrapping, and the award id is
            // recorded only after the sum succeeds.
            e.Character.Xp=checked(e.Character.Xp+_amount);e.Character.AwardIds.Add(_award);e.Character.Journal.Add(_award+": +"+_amount+" XP / "+_reason);
            context.Emit("xp_awarded",_id+"; "+_award+"; amount="+_amount+"; "+_reason);
        }
    }
    public sealed class SessionQuizCommand:IGameCommand
    {
        readonly string _id;readonly string _session;readonly string _note;readonly int[] _answers;
        /// <summary>
        /// The answers are cloned so later edits to the caller's array don't change this command; a
        /// null array fails here.
        /// </summary>
        public SessionQuizCommand(string id,string session,int[] answers,string note){_id=id;_session=session;_answers=(int[])answers.Clone();_note=note;}
        public void Apply(CommandContext context)
        {
            // Index 2 accepts 0 to 2 and the other nine accept 0 or 1, so a quiz pays at most 11
            // XP; for example [1,0,2,1,0,0,1,0,0,1] gives 6.
            if(_answers.Length!=10||_answers.Where((v,i)=>v<0||v>(i==2?2:1)).Any())throw new ArgumentException("Ten quiz answers are required; Combat allows 0..2 and the others 0..1.");
            // The award id "quiz.<session>" makes each session's quiz pay once per character
            // through the duplicate check in AwardCharacterXpCommand.
            new AwardCharacterXpCommand(_id,"quiz."+_session,_answers.Sum(),_note+"; answers="+string.Join("/",_answers)).Apply(context);
        }
    }
    public sealed class AdvanceCharacterCommand:IGameCommand
    {
        readonly string _id;readonly string _attribute;readonly string _skill;readonly string _feat;readonly string _other;
        public AdvanceCharacterCommand(string id,string attribute,string skill,string feat,string other){_id=id;_attribute=attribute;_skill=skill;_feat=feat;_other=other;}
        public void Apply(CommandContext context)
        {
            // A level is available only below the catalog's level_cap and with at least
            // xp_per_level XP banked.
            var e=CharacterOperations.Require(context,_id);var d=e.Character;var catalog=d.Catalog;CommandContext.Require(d.Level<catalog.Value("level_cap")&&d.Xp>=catalog.Value("xp_per_level"),"level_unavailable","No level-up is available.");
            var ladder=CharacterRules.Ladder(context.Rules);e.Attributes[_attribute]=Increase(e.Attributes,_attribute,ladder);e.Skills[_skill]=Increase(e.Skills,_skill,ladder);
            // The XP cost is deducted rather than reset, so surplus carries over. _feat is looked
            // up as a class_feat, and _other as a skill_talent when the new level is even or an
            // ancestry_perk when it is odd; going from level 3 to 4 asks for a skill_talent.
            d.Level++;d.Xp-=catalog.Value("xp_per_level");catalog.Get(_feat,"class_feat");catalog.Get(_other,d.Level%2==0?"skill_talent":"ancestry_perk");d.Choices.Add(_feat);d.Choices.Add(_other);
            // Current HP, WP and Recovery balances are not recalculated here; the change is queued
            // for the GM.
            d.PendingAdjudications.Add("Level "+d.Level+": current HP/WP/Recovery changes await GM adjudication; balances preserved.");CharacterOperations.ValidateAndProject(context,e);
            context.Emit("character_advanced",_id+"; level="+d.Level+"; attribute="+_attribute+"; skill="+_skill+"; choices="+_feat+","+_other);
        }
        /// <summary>
        /// Returns the id one rung above the current rank on the ladder; with a ladder of
        /// apprentice, journeyman and expert, journeyman becomes expert and expert throws.
        /// </summary>
        static string Increase(IDictionary<string,string> ranks,string id,DiceRank[] ladder)
        {
            if(!ranks.ContainsKey(id))throw new ArgumentException("Choose a valid increase.");var i=Array.FindIndex(ladder,d=>d.Id==ranks[id]);
            if(i+1>=ladder.Length)throw new ArgumentException("Die is already at its maximum.");return ladder[i+1].Id;
        }
    }
    public sealed class UpdateCharacterSoulCommand:IGameCommand
    {
        readonly string _id;readonly string _reason;readonly List<Tether> _tethers;readonly List<Passion> _passions;readonly bool _calibration;
        /// <summary>
        /// Both lists are copied on the way in and again when applied, so neither the caller nor
        /// the character shares list objects with this command.
        /// </summary>
        public UpdateCharacterSoulCommand(string id,List<Tether> tethers,List<Passion> passions,string reason,bool calibration=false){_id=id;_tethers=PlayspaceCodec.Copy(tethers);_passions=PlayspaceCodec.Copy(passions);_reason=reason;_calibration=calibration;}
        public void Apply(CommandContext context)
        {
            context.RequireGameMaster();CharacterOperations.Reason(_reason);var entity=CharacterOperations.Require(context,_id);var d=entity.Character;CharacterRules.ValidateTethers(_tethers,d.Catalog);
            // Tethers are compared as ordered joined strings, so a reordered list counts as
            // changed even with identical entries.
            bool descriptorsChanged=string.Join("|",d.Tethers.Select(t=>t.Id+":"+t.Kind+":"+t.Subject+":"+t.Direction+":"+t.Rank))!=string.Join("|",_tethers.Select(t=>t.Id+":"+t.Kind+":"+t.Subject+":"+t.Direction+":"+t.Rank));
            // Only Defining-ranked tethers are compared here, and only by Id, Subject and Direction.
            bool definingChanged=string.Join("|",d.Tethers.Where(t=>t.Rank==SoulRank.Defining).Select(t=>t.Id+":"+t.Subject+":"+t.Direction))!=string.Join("|",_tethers.Where(t=>t.Rank==SoulRank.Defining).Select(t=>t.Id+":"+t.Subject+":"+t.Direction));
            // The character's tethers and passions are replaced whole, not merged.
            d.Tethers=PlayspaceCodec.Copy(_tethers);d.Passions=PlayspaceCodec.Copy(_passions);d.Journal.Add((_calibration?"Calibration: ":"GM soul adjudication: ")+_reason);
            // A calibration never queues a ruling. Otherwise a ruling is queued only when some
            // descriptor changed, and it also asks for the XP review when a Defining tether changed.
            if(!_calibration&&descriptorsChanged)d.PendingAdjudications.Add("Soul transition: confirm applicable WP cost"+(definingChanged?" and Character-Defining Moment XP":"")+" / "+_reason);
            CharacterOperations.ValidateAndProject(context,entity);context.Emit("soul_adjudicated",_id+"; calibration="+_calibration+"; "+_reason);
        }
    }
    public sealed class AdjudicateCharacterCommand:IGameCommand
    {
        /// <summary>
        /// _index points into PendingAdjudications as it stands when Apply runs; removing an entry
        /// shifts every later index down by one.
        /// </summary>
        readonly string _id;readonly string _reason;readonly int _index;
        public AdjudicateCharacterCommand(string id,int index,string reason){_id=id;_index=index;_reason=reason;}
        public void Apply(CommandContext context)
        {
            context.RequireGameMaster();CharacterOperations.Reason(_reason);var d=CharacterOperations.Require(context,_id).Character;
            if(_index<0||_index>=d.PendingAdjudications.Count)throw new ArgumentException("Choose a pending ruling.");
            // The ruling leaves the queue and is kept in the journal as "<pending> => <reason>".
            var pending=d.PendingAdjudications[_index];d.PendingAdjudications.RemoveAt(_index);d.Journal.Add(pending+" => "+_reason);context.Emit("character_ruling",_id+"; "+pending+" => "+_reason);
        }
    }

    /// <summary>
    /// Read accepts only Schema 1. DataContractJsonSerializer does not run field initializers when
    /// reading, so a file without a Schema value reads as 0 and is rejected.
    /// </summary>
    [DataContract]public sealed class CharacterDocument{[DataMember]public EntityState Entity;[DataMember]public bool IsDraft;[DataMember]public int Schema=1;}
    public sealed class CharacterLibrary
    {
        readonly string _root;
        /// <summary>
        /// The root is made absolute, stripped of a trailing separator and created if absent, which
        /// Delete relies on when comparing directories.
        /// </summary>
        public CharacterLibrary(string root){_root=Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));Directory.CreateDirectory(_root);}
        public IEnumerable<string> Files()=>Directory.EnumerateFiles(_root,"*.rileycharacter").OrderBy(p=>p);
        public void Save(CharacterDocument document,ResolutionRules rules)
        {
            if(document?.Entity?.Character==null)throw new ArgumentException("Character document required.");CommandContext.RequireId(document.Entity.Id);
            // Drafts are saved without rule validation, so incomplete characters can be stored.
            if(!document.IsDraft)CharacterRules.Validate(document.Entity.Character,document.Entity.Attributes,document.Entity.Skills,rules,false);
            var path=Path.Combine(_root,document.Entity.Id+".rileycharacter");var temp=path+".tmp";
            // The JSON is written to a .tmp file first and then swapped in with Replace or Move,
            // so a failed write leaves any existing file whole; the finally block removes a
            // leftover temp file.
            try{using(var stream=File.Create(temp))new DataContractJsonSerializer(typeof(CharacterDocument)).WriteObject(stream,document);if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}finally{if(File.Exists(temp))File.Delete(temp);}
        }
        public bool Delete(string characterId)
        {
            // Ids are 1 to 128 characters drawn from letters, digits, underscore, dot and hyphen.
            if(string.IsNullOrWhiteSpace(characterId)||characterId.Length>128||!Regex.IsMatch(characterId,"^[a-zA-Z0-9_.-]+\\z"))throw new ArgumentException("Invalid character ID.");
            string path=Path.GetFullPath(Path.Combine(_root,characterId+".rileycharacter"));
            // The resolved path must sit directly in the library root. _root is already a full
            // path with no trailing separator, so the two compare like for like.
            if(!string.Equals(Path.GetDirectoryName(path),_root,StringComparison.OrdinalIgnoreCase))throw new ArgumentException("Character must belong to this library.");
            if(!File.Exists(path))return false;File.Delete(path);return true;
        }
        public CharacterDocument Read(string path,ResolutionRules rules)
        {
            // The size limit is checked from file metadata before any parsing.
            if(new FileInfo(path).Length>4*1024*1024)throw new ArgumentException("Character file exceeds 4 MiB.");
            // Validation on read matches Save: a character and a valid id are required, and
            // non-draft documents must pass the rules.
            using(var stream=File.OpenRead(path)){var d=(CharacterDocument)new DataContractJsonSerializer(typeof(CharacterDocument)).ReadObject(stream);if(d?.Entity?.Character==null||d.Schema!=1)throw new ArgumentException("Unsupported character document.");CommandContext.RequireId(d.Entity.Id);if(!d.IsDraft)CharacterRules.Validate(d.Entity.Character,d.Entity.Attributes,d.Entity.Skills,rules,false);return d;}
        }
    }
    [DataContract]public sealed class QuickSheetPreferences
    {
        [DataMember]public List<string> Order=new List<string>{"health","attributes","conditions","actions","reactions","skills","passions","features"};
        [DataMember]public List<string> Collapsed=new List<string>();
        /// <summary>
        /// Moves a section one place by direction; with "skills" at index 5, direction -1 puts it
        /// at 4. Unknown ids and moves past either end do nothing.
        /// </summary>
        public void Move(string id,int direction){int from=Order.IndexOf(id),to=from+direction;if(from<0||to<0||to>=Order.Count)return;Order.RemoveAt(from);Order.Insert(to,id);}
        /// <summary>
        /// Only sections present in Order can be collapsed, while any collapsed id can be expanded
        /// again.
        /// </summary>
        public void Toggle(string id){if(Collapsed.Contains(id))Collapsed.Remove(id);else if(Order.Contains(id))Collapsed.Add(id);}
        /// <summary>
        /// Writes "&lt;user&gt;.quick-sheet.json" in the directory, overwriting an earlier file for
        /// that user.
        /// </summary>
        public void Save(string directory,string user){CommandContext.RequireId(user);Directory.CreateDirectory(directory);using(var stream=File.Create(Path.Combine(directory,user+".quick-sheet.json")))new DataContractJsonSerializer(typeof(QuickSheetPreferences)).WriteObject(stream,this);}
    }
    public static class CharacterDemo
    {
        public static EntityState Create(CharacterCatalog catalog,ResolutionRules rules)
        {
            // Each call gets a fresh GUID-based id, and the catalog is copied so the entity owns
            // its own copy.
            var entity=new EntityState{Id="hero-"+Guid.NewGuid().ToString("N"),ControllerId="player",Character=new CharacterData{Catalog=PlayspaceCodec.Copy(catalog),Name="Demo hero",AncestryId="demo.human",ClassId="demo.guardian",BackgroundId="demo.traveler",Recoveries=catalog.Value("demo_recoveries")}};
            foreach(var id in ResolutionRules.AttributeIds)entity.Attributes[id]="journeyman";
            foreach(var id in rules.Skills.Keys)entity.Skills[id]="apprentice";foreach(var id in new[] {"melee","athletics","insight"})entity.Skills[id]="expert";
            entity.Character.Tethers.Add(new Tether{Id="home",Kind="Attachment",Subject="My home",Direction="Protect",Rank=SoulRank.Defining});
            entity.Character.Tethers.Add(new Tether{Id="truth",Kind="Conviction",Subject="Truth",Direction="Preserve",Rank=SoulRank.Major});
            entity.Character.Tethers.Add(new Tether{Id="craft",Kind="Conviction",Subject="Master my craft",Direction="Achieve",Rank=SoulRank.Minor});
            // Every demo item is equipped except the spear.
            foreach(var id in new[]{"demo.sword","demo.spear","demo.leather","demo.shield"})entity.Character.Items.Add(new CharacterItem{Id=id,DefinitionId=id,Equipped=id!="demo.spear"});
            entity.Character.Choices.AddRange(new[]{"demo.feat.1","demo.perk.1"});var view=CharacterRules.Derive(entity.Character,entity.Attributes,rules);
            // HP and Willpower start at the derived maximum HP and base WP, which requires the
            // attributes and skills set above to be in place first.
            entity.Character.Hp=view.MaximumHp;entity.Character.Willpower=view.BaseWillpower;return entity;
        }
    }
    public sealed class PassionUse{public string Id;public string Option;public string Attribute;public bool Resonance;}
}
