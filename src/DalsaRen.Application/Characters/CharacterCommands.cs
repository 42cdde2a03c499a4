/*
 * GM-facing character commands, each implementing IGameCommand.Apply against a CommandContext.
 * Most of them require GM authority, check the reason text, look up the entity through
 * CharacterOperations.Require, change its character sheet, re-validate and project it through
 * CharacterOperations.ValidateAndProject, and emit a domain event. The check command adds Passion
 * modifiers, Boons, Banes and queued Willpower or Strain effects around ResolveCheckCommand. The
 * Tether commands grow, shrink, reword, integrate or replace Tethers, charging Willpower or
 * granting XP from the character's catalog values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalsaRen.Core;
using DalsaRen.Core.Characters;
using DalsaRen.Core.Resolution;
using DalsaRen.Application.Authoring;
using DalsaRen.Application.Commands;
using DalsaRen.Application.State;

namespace DalsaRen.Application.Characters {
    /// <summary>
    /// Resonance adds the Passion's numeric rank as an attribute modifier and Dissonance subtracts
    /// it; a rank-3 Passion in Resonance gives +3, in Dissonance −3.
    /// </summary>
    public sealed class ResolveCharacterCheckCommand : IGameCommand {
        readonly string _id, _check, _attribute, _skill, _reason;
        readonly int _dc;
        readonly List<PassionUse> _passions;
        readonly bool _costsBeforeRoll;

        public ResolveCharacterCheckCommand(
            string id, string check, string attribute, string skill,
            int dc, string reason, IEnumerable<PassionUse> passions = null,
            bool costsBeforeRoll = false) {
            _id = id; _check = check; _attribute = attribute; _skill = skill;
            _dc = dc; _reason = reason; _costsBeforeRoll = costsBeforeRoll;
            // Each PassionUse is rebuilt into a new object, so later edits to the caller's items
            // do not reach the command; a null sequence becomes an empty list.
            _passions = (passions ?? Array.Empty<PassionUse>()).Select(p => new PassionUse {
                Id = p.Id, Option = p.Option, Attribute = p.Attribute,
                Resonance = p.Resonance
            }).ToList();
        }

        public void Apply(CommandContext context) {
            context.RequireGameMaster();
            CharacterOperations.Reason(_reason);
            var entity = CharacterOperations.Require(context, _id);
            var modifiers = new List<RollModifier>();
            int boons = 0, banes = 0;
            var afterSuccess = new List<Action>();
            // Rejects a Passion listed twice, so its modifier and effects cannot be stacked on one
            // check.
            if (_passions.Select(p => p.Id).Distinct().Count() != _passions.Count)
                throw new ArgumentException("Each Passion may qualify only once on this check.");
            foreach (var use in _passions) {
                var passion = entity.Character.Passions
                    .SingleOrDefault(p => p.Id == use.Id)
                    ?? throw new ArgumentException("Unknown Passion.");
                int rank = (int)passion.Rank;
                modifiers.Add(new RollModifier(ModifierType.Attribute,
                    use.Resonance ? rank : -rank, "Passion " + passion.Id));
                // Resonance at rank 2 or higher must pick an option: "wp" queues a Willpower gain,
                // "recover" queues a negative Strain step on the chosen attribute, and at rank 3
                // one automatic Boon is also added.
                if (use.Resonance && rank >= 2) {
                    if (use.Option == "wp")
                        afterSuccess.Add(delegate {
                            // Math.Min clamps at wp_cap; with a cap of 10, Willpower 9 and a gain
                            // of 2, Willpower becomes 10.
                            entity.Character.Willpower = Math.Min(
                                entity.Character.Catalog.Value("wp_cap"),
                                entity.Character.Willpower + entity.Character.Catalog.Value("passion_wp_gain"));
                        });
                    else if (use.Option == "recover")
                        afterSuccess.Add(delegate {
                            CharacterStrainCommand.ApplyStrain(
                                entity, use.Attribute,
                                -entity.Character.Catalog.Value("passion_recovery_steps"),
                                context.Rules);
                        });
                    else throw new ArgumentException("Choose WP or Strain recovery for Resonance.");
                    if (rank == 3) boons++;
                }
                // Dissonance at rank 2 only accepts "banes" and adds one Bane.
                if (!use.Resonance && rank == 2) {
                    if (use.Option != "banes")
                        throw new ArgumentException("Major Dissonance grants one automatic Bane; the Strain alternative requires Defining rank.");
                    banes += 1;
                }
                // Dissonance at rank 3 gives either two Banes, or one Bane plus a queued Strain
                // increase of passion_dissonance_strain.
                if (!use.Resonance && rank == 3) {
                    if (use.Option == "banes") banes += 2;
                    else if (use.Option == "strain") {
                        banes += 1;
                        afterSuccess.Add(delegate {
                            CharacterStrainCommand.ApplyStrain(
                                entity, use.Attribute,
                                entity.Character.Catalog.Value("passion_dissonance_strain"),
                                context.Rules);
                        });
                    } else throw new ArgumentException("Choose two Banes or one Bane plus Strain.");
                }
            }
            // With costsBeforeRoll the queued effects run before the roll; otherwise they run
            // after Boons and Banes are added. Either way no success test gates them here.
            if (_costsBeforeRoll) foreach (var apply in afterSuccess) apply();
            new ResolveCheckCommand(_check, _id, _attribute, _skill, _dc, modifiers)
                .Apply(context);
            // Reads the check that ResolveCheckCommand stored under the same check id, then adds
            // the Passion Boons and Banes on top of its result.
            var check = context.State.Checks[_check];
            check.Result.Boons += boons;
            check.Result.Banes += banes;
            // An adversary's Banes become Destiny at once, e.g. 2 Banes with DestinyPerBane 1 add
            // 2. For other characters each Bane gets an undecided null slot in BaneDecisions, and
            // the check waits for those choices.
            if (entity.IsAdversary)
                context.State.Destiny += banes * context.Rules.DestinyPerBane;
            else check.BaneDecisions.AddRange(Enumerable.Repeat<string>(null, banes));
            if (banes > 0 && !entity.IsAdversary)
                check.Phase = CheckPhase.AwaitingBaneChoices;
            if (!_costsBeforeRoll) foreach (var apply in afterSuccess) apply();
            CharacterOperations.ValidateAndProject(context, entity);
            context.Emit("character_context_approved", _check + "; " + _reason +
                "; Passion cost timing=" + (_costsBeforeRoll ? "before" : "after") +
                "; automatic boons=" + boons + "; banes=" + banes);
        }
    }

    public sealed class TransformTetherCommand : IGameCommand {
        readonly string _id, _tether, _operation, _reason;
        readonly Tether _replacement;

        public TransformTetherCommand(string id, string tether, string operation,
            string reason, Tether replacement = null) {
            _id = id; _tether = tether; _operation = operation; _reason = reason;
            _replacement = PlayspaceCodec.Copy(replacement);
        }

        public void Apply(CommandContext context) {
            context.RequireGameMaster();
            CharacterOperations.Reason(_reason);
            var entity = CharacterOperations.Require(context, _id);
            var c = entity.Character;
            var tether = c.Tethers.SingleOrDefault(t => t.Id == _tether)
                ?? throw new ArgumentException("Choose a Tether.");
            // Captured before the rank changes, so moving away from Defining (atrophy from
            // Defining) still counts as a Character-Defining Moment.
            bool wasDefining = tether.Rank == SoulRank.Defining;
            int cost = 0; bool calibration = _operation == "calibrate";
            switch (_operation) {
                case "grow":
                    if (tether.Rank == SoulRank.Defining) throw new ArgumentException("Already Defining.");
                    tether.Rank = tether.Rank + 1;
                    cost = c.Catalog.Value("tether_transition_wp_cost");
                    break;
                case "atrophy":
                    // A Minor Tether that atrophies is removed and costs no Willpower.
                    if (tether.Rank == SoulRank.Minor) c.Tethers.Remove(tether);
                    else {
                        tether.Rank = tether.Rank - 1;
                        cost = c.Catalog.Value("tether_transition_wp_cost");
                    }
                    break;
                case "metamorphosis":
                case "calibrate":
                    // Rewording must keep the same id and rank and must change at least one of
                    // kind, subject or direction.
                    if (_replacement == null || _replacement.Id != tether.Id
                     || _replacement.Rank != tether.Rank)
                        throw new ArgumentException("Rewording preserves identity and rank.");
                    if (_replacement.Kind == tether.Kind && _replacement.Subject == tether.Subject
                     && _replacement.Direction == tether.Direction)
                        throw new ArgumentException("The Tether wording has not changed.");
                    // Replaced at the same index, so the Tether keeps its place in the list.
                    c.Tethers[c.Tethers.IndexOf(tether)] = PlayspaceCodec.Copy(_replacement);
                    break;
                default: throw new ArgumentException("Unsupported Tether transition.");
            }
            if (c.Willpower < cost) throw new ArgumentException("Insufficient Willpower.");
            c.Willpower -= cost;
            CharacterOperations.ValidateAndProject(context, entity);
            // Calibration never grants XP; growing Major to Defining, or any non-calibration
            // change to a Defining Tether, adds defining_moment_xp.
            if (!calibration && (wasDefining || tether.Rank == SoulRank.Defining)) {
                int reward = c.Catalog.Value("defining_moment_xp");
                // checked makes an XP overflow throw OverflowException instead of wrapping
                // negative.
                c.Xp = checked(c.Xp + reward);
                c.Journal.Add("Character-Defining Moment: +" + reward + " XP / " + _reason);
            }
            c.Journal.Add(_operation + " " + _tether + " / " + _reason);
            context.Emit("tether_transformed", _id + "; " + _operation + "; cost=" + cost + "; " + _reason);
        }
    }

    public sealed class IntegratePassionCommand : IGameCommand {
        readonly string _id, _passion, _reason;
        readonly Tether _tether;
        public IntegratePassionCommand(string id, string passion, Tether tether, string reason) {
            _id = id; _passion = passion; _tether = PlayspaceCodec.Copy(tether); _reason = reason;
        }
        public void Apply(CommandContext context) {
            context.RequireGameMaster(); CharacterOperations.Reason(_reason);
            var entity = CharacterOperations.Require(context, _id); var c = entity.Character;
            var passion = c.Passions.SingleOrDefault(p => p.Id == _passion);
            // The Tether must be exactly one rank below the Passion (Defining Passion with Major
            // Tether), and Willpower must cover the transition cost.
            if (passion == null || passion.Rank == SoulRank.Minor || _tether == null
             || _tether.Rank != passion.Rank - 1
             || c.Willpower < c.Catalog.Value("tether_transition_wp_cost"))
                throw new ArgumentException("Integration needs Major/Defining Passion, a Tether one rank lower and the configured WP cost.");
            // The Passion is kept while the earned Tether is recorded; expiry remains a GM approval.
            c.Willpower -= c.Catalog.Value("tether_transition_wp_cost");
            c.Tethers.Add(PlayspaceCodec.Copy(_tether));
            CharacterOperations.ValidateAndProject(context, entity);
            context.Emit("passion_integrated", _id + "; " + _passion + " -> " + _tether.Id + "; Passion expiry remains GM-adjudicated; " + _reason);
        }
    }

    public sealed class ApotheosisCommand : IGameCommand {
        readonly string _id, _tether, _reason;
        readonly List<Tether> _replacement;
        readonly int _approvedXp;
        public ApotheosisCommand(string id, string tether, List<Tether> replacement,
            int approvedXp, string reason) {
            _id = id; _tether = tether; _replacement = PlayspaceCodec.Copy(replacement);
            _approvedXp = approvedXp; _reason = reason;
        }
        public void Apply(CommandContext context) {
            context.RequireGameMaster(); CharacterOperations.Reason(_reason);
            var entity = CharacterOperations.Require(context, _id);
            var character = entity.Character;
            // XP for the compound event is set by the GM within 0..10 and added as given.
            if (!character.Tethers.Any(t => t.Id == _tether) || _approvedXp < 0 || _approvedXp > 10)
                throw new ArgumentException("Select a Tether and explicitly adjudicate compound-event XP (0..10).");
            if (_replacement == null || _replacement.Any(t => t == null)
                 || _replacement.Any(t => t.Id == _tether))
                throw new ArgumentException("Apotheosis removes the concluded Tether; a successor needs its own identity.");
            var source = character.Tethers.Single(t => t.Id == _tether);
            // Every Tether other than the concluded one must reappear with the same id, kind,
            // subject and direction and the same rank, except that a Major may become Defining
            // when the concluded Tether was Defining.
            foreach (var existing in character.Tethers.Where(t => t.Id != _tether)) {
                var replacement = _replacement.SingleOrDefault(t => t.Id == existing.Id);
                bool promotion = source.Rank == SoulRank.Defining && existing.Rank == SoulRank.Major
                    && replacement != null && replacement.Rank == SoulRank.Defining;
                if (replacement == null || replacement.Kind != existing.Kind
                 || replacement.Subject != existing.Subject || replacement.Direction != existing.Direction
                 || (replacement.Rank != existing.Rank && !promotion))
                    throw new ArgumentException("Apotheosis preserves unrelated Tethers; renewal may promote a Major Tether to Defining.");
            }
            // Additions are replacement Tethers whose ids are new to the character.
            var additions = _replacement.Where(t => !character.Tethers.Any(old => old.Id == t.Id)).ToList();
            // The limit is max(1, tether_min − Tethers left after the source): with tether_min 3
            // and 2 current Tethers (1 left), 2 additions are allowed.
            if (additions.Count > Math.Max(1, character.Catalog.Value("tether_min") - (character.Tethers.Count - 1)))
                throw new ArgumentException("Add only a successor and Minor Tethers needed for renewal.");
            // At most one addition may be above Minor, and it must be within one rank of the
            // concluded Tether.
            if (additions.Count(t => t.Rank != SoulRank.Minor) > 1
             || additions.Any(t => Math.Abs(t.Rank - source.Rank) > 1 && t.Rank != SoulRank.Minor))
                throw new ArgumentException("The successor must be within one rank; additional renewal Tethers are Minor.");
            CharacterRules.ValidateTethers(_replacement, character.Catalog);
            // The whole Tether list is replaced, which drops the concluded Tether.
            character.Tethers = PlayspaceCodec.Copy(_replacement);
            character.Xp += _approvedXp;
            CharacterOperations.ValidateAndProject(context, entity);
            character.Journal.Add("Apotheosis/renewal: " + _reason + "; GM approved XP=" + _approvedXp);
            context.Emit("apotheosis_approved", _id + "; source=" + _tether + "; XP=" + _approvedXp + "; " + _reason);
        }
    }

    public sealed class SetCharacterConditionsCommand : IGameCommand {
        readonly string _id, _reason;
        readonly string[] _conditions;
        public SetCharacterConditionsCommand(string id, IEnumerable<string> conditions,
            string reason) {
            _id = id; _conditions = conditions.ToArray(); _reason = reason;
        }
        public void Apply(CommandContext context) {
            context.RequireGameMaster(); CharacterOperations.Reason(_reason);
            var c = CharacterOperations.Require(context, _id).Character;
            // Labels must be 1..200 non-blank characters, at most 40 of them; duplicates are
            // removed when stored, but the event reports the list as submitted.
            if (_conditions.Length > 40 || _conditions.Any(
                    x => string.IsNullOrWhiteSpace(x) || x.Length > 200))
                throw new ArgumentException("Condition labels must be 1..200 characters (up to 40).");
            c.Conditions = _conditions.Distinct().ToList();
            context.Emit("conditions_adjudicated", _id + "; " + string.Join(",", _conditions) + "; " + _reason);
        }
    }

    public sealed class ImportCharacterCommand : IGameCommand {
        readonly EntityState _entity;
        public ImportCharacterCommand(EntityState entity) { _entity = PlayspaceCodec.Copy(entity); }
        public void Apply(CommandContext context) {
            context.RequireGameMaster();
            if (_entity == null) throw new ArgumentException("A character is required.");
            CommandContext.RequireId(_entity.Id);
            // A duplicate id fails with the duplicate_character code rather than overwriting the
            // existing entity.
            CommandContext.Require(!context.State.Entities.ContainsKey(_entity.Id),
                "duplicate_character", "This character is already in the campaign.");
            CharacterRules.Validate(_entity.Character, _entity.Attributes, _entity.Skills, context.Rules, false);
            var copy = PlayspaceCodec.Copy(_entity);
            // Spatial data is cleared, so an imported character arrives with no board placement.
            copy.Spatial = null;
            context.State.Entities.Add(copy.Id, copy);
            context.Emit("character_imported", copy.Id + "; definitions=" + copy.Character.Catalog.Fingerprint);
        }
    }


    public sealed class RequestCharacterRulingCommand : IGameCommand {
        readonly string _id, _context; readonly CharacterRulingKind _kind;
        public RequestCharacterRulingCommand(string id, CharacterRulingKind kind, string context) {
            _id = id; _kind = kind; _context = context;
        }
        public void Apply(CommandContext context) {
            // Enum.IsDefined rejects integers cast to the enum that match no named kind.
            if (!Enum.IsDefined(typeof(CharacterRulingKind), _kind)) throw new ArgumentException("Unknown character ruling.");
            CharacterOperations.Reason(_context);
            var c = CharacterOperations.Require(context, _id).Character;
            // Pending entries are compared as whole "kind: context" strings, so the same kind with
            // different text can be pending twice.
            var entry = _kind + ": " + _context;
            // Unlike the other commands here, this one has no GM check and only appends a pending
            // entry; it changes no resource, die or outcome.
            if (c.PendingAdjudications.Contains(entry)) throw new ArgumentException("This ruling is already pending.");
            c.PendingAdjudications.Add(entry);
            context.Emit("character_ruling_requested", _id + "; " + entry + "; no resource, die or outcome has been changed");
        }
    }
    public sealed class TetherFrictionCommand : IGameCommand {
        readonly string _id, _tether, _attribute, _reason;
        public TetherFrictionCommand(string id, string tether, string attribute, string reason) {
            _id = id; _tether = tether; _attribute = attribute; _reason = reason;
        }
        public void Apply(CommandContext context) {
            context.RequireGameMaster(); CharacterOperations.Reason(_reason);
            var entity = CharacterOperations.Require(context, _id);
            var character = entity.Character;
            if (!character.Tethers.Any(t => t.Id == _tether)) throw new ArgumentException("Choose an active Tether.");
            // Adds tether_friction_strain to the chosen attribute, then grants tether_friction_wp
            // capped at wp_cap; the checked add throws on overflow.
            CharacterStrainCommand.ApplyStrain(entity, _attribute, character.Catalog.Value("tether_friction_strain"), context.Rules);
            character.Willpower = Math.Min(character.Catalog.Value("wp_cap"), checked(character.Willpower + character.Catalog.Value("tether_friction_wp")));
            CharacterOperations.ValidateAndProject(context, entity);
            character.Journal.Add("Voluntary Tether friction: " + _tether + " / " + _attribute + " / " + _reason);
            context.Emit("tether_friction_approved", _id + "; tether=" + _tether + "; attribute=" + _attribute + "; voluntary choice confirmed; " + _reason);
        }
    }
}
