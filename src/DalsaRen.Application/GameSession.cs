/*
 * Owns the authoritative campaign state, runs commands against it and keeps an undoable history.
 * Execute works on a full copy of the current snapshot. Only when Apply returns does it bump the
 * revision, capture the random source, store the snapshot after the cursor and swap it in; a
 * failure restores the random state and leaves the current snapshot as it was. Rewind moves the
 * cursor back to a stored snapshot, and the next successful Execute drops every snapshot after it.
 * Callers pass the revision they last saw, and accepted and rejected calls are written to the
 * audit list.
 */
using System;
using System.Collections.Generic;
using DalsaRen.Application.Commands;
using DalsaRen.Application.History;
using DalsaRen.Application.State;
using DalsaRen.Core.Configuration;
using DalsaRen.Core.Randomness;

namespace DalsaRen.Application
{
    public sealed class GameSession
    {
        private readonly ResolutionRules _rules;
        private readonly IRandomSource _random;
        private readonly IPermissionPolicy _permissions;
        private readonly ISnapshotHistory _history;
        private readonly List<string> _audit = new List<string>();
        /// <summary>
        /// The committed snapshot; commands never touch it directly, and Snapshot hands out copies.
        /// </summary>
        private StateSnapshot _current;
        /// <summary>
        /// Index in history of _current; entries beyond it are a future that the next commit
        /// discards.
        /// </summary>
        private int _cursor;

        public IReadOnlyList<string> Audit { get { return _audit.AsReadOnly(); } }
        public int HistoryIndex { get { return _cursor; } }
        public int HistoryCount { get { return _history.Count; } }
        public long Revision { get { return _current.State.Revision; } }
        public StateSnapshot Snapshot { get { return SnapshotCodec.Copy(_current); } }

        public GameSession(ResolutionRules rules, IRandomSource random, IPermissionPolicy permissions, ISnapshotHistory history = null)
        {
            _rules = rules ?? throw new ArgumentNullException(nameof(rules));
            _random = random ?? throw new ArgumentNullException(nameof(random));
            _permissions = permissions ?? throw new ArgumentNullException(nameof(permissions));
            _history = history ?? new InMemorySnapshotHistory();
            // History must be empty because the initial snapshot is stored at index 0 and _cursor
            // starts there.
            if (_history.Count != 0) throw new ArgumentException("A new session requires an empty history store.");
            _current = new StateSnapshot
            {
                State = new CampaignState { RulesSchemaVersion = rules.SchemaVersion, RulesVersion = rules.Version, RulesFingerprint = rules.Fingerprint },
                RandomState = random.CaptureState()
            };
            _history.AppendAfter(-1, _current);
        }

        public CommandOutcome Execute(string actorId, long expectedRevision, IGameCommand command)
        {
            if (command == null) throw new ArgumentNullException(nameof(command));
            if (string.IsNullOrWhiteSpace(actorId)) return Reject("actor_required", "Authenticated actor ID is required.");
            // Optimistic concurrency: a client acting on revision 6 while the state is at 7 is
            // rejected without running anything.
            if (expectedRevision != _current.State.Revision) return Reject("stale_revision", "Command was based on stale state.");
            var next = SnapshotCodec.Copy(_current);
            var events = new List<DomainEvent>();
            // Saved so a failed command cannot leave dice results consumed; each catch below
            // restores it.
            var randomBefore = _random.CaptureState();
            try
            {
                command.Apply(new CommandContext(actorId, next.State, _rules, _random, _permissions, events));
                // checked makes a revision at long.MaxValue throw OverflowException, which is
                // rejected below as numeric_overflow.
                next.State.Revision = checked(_current.State.Revision + 1);
                next.RandomState = _random.CaptureState();
                // The re-encode round trip detaches the stored snapshot from any objects the
                // command may still hold.
                next = SnapshotCodec.Copy(next);
                // Appending after the cursor truncates any rewound future: with cursor 2 and five
                // stored snapshots, indexes 3 and 4 are dropped and the new one becomes 3.
                _history.AppendAfter(_cursor, next);
                _cursor++;
                _current = next;
                var line = "revision=" + next.State.Revision + "; actor=" + actorId + "; command=" + command.GetType().Name + "; rules=" + _rules.Version + "/" + _rules.Fingerprint;
                _audit.Add(line);
                // One audit line per event, each prefixed with the commit line, after the commit
                // line itself.
                foreach (var domainEvent in events) _audit.Add(line + "; " + domainEvent);
                return new CommandOutcome(true, null, "Committed.", _current.State.Revision, events);
            }
            catch (CommandValidationException error)
            {
                _random.RestoreState(randomBefore);
                return Reject(error.Code, error.Message);
            }
            catch (ArgumentException error)
            {
                _random.RestoreState(randomBefore);
                return Reject("invalid_input", error.Message);
            }
            catch (OverflowException)
            {
                _random.RestoreState(randomBefore);
                return Reject("numeric_overflow", "Operation exceeded the supported numeric range.");
            }
            catch
            {
                // Do not expose defects as an apparently valid command outcome.
                _random.RestoreState(randomBefore);
                throw;
            }
        }

        public CommandOutcome Rewind(string actorId, long expectedRevision, int index, string reason)
        {
            if (!_permissions.IsGameMaster(actorId)) return Reject("permission_denied", "Rewind requires GM authority.");
            if (expectedRevision != _current.State.Revision) return Reject("stale_revision", "Command was based on stale state.");
            // index may equal _cursor, which reloads the current snapshot under a new revision;
            // indexes past the cursor are refused.
            if (index < 0 || index > _cursor || string.IsNullOrWhiteSpace(reason)) return Reject("invalid_rewind", "Select an active historical snapshot and provide a reason.");
            var target = _history.Read(index);
            // Read returns a decoded copy, so changing its revision below does not alter the
            // stored entry.
            if (target.State.RulesSchemaVersion != _rules.SchemaVersion || target.State.RulesFingerprint != _rules.Fingerprint || target.State.RulesVersion != _rules.Version)
                return Reject("rules_mismatch", "Snapshot rules do not match the current configuration.");
            var nextRevision = checked(_current.State.Revision + 1);
            _random.RestoreState(target.RandomState);
            // The restored state gets a fresh revision rather than its old one, so clients holding
            // any earlier revision are rejected as stale. Example: at revision 9, rewinding to
            // snapshot 2 yields revision 10.
            target.State.Revision = nextRevision;
            _current = target;
            // History is not appended; the old future stays readable until the next Execute
            // truncates it.
            _cursor = index;
            var evt = new DomainEvent("rewound", "snapshot=" + index + "; reason=" + reason);
            _audit.Add("revision=" + nextRevision + "; actor=" + actorId + "; " + evt);
            return new CommandOutcome(true, null, "Rewound; next commit replaces the old future.", nextRevision, new[] { evt });
        }

        private CommandOutcome Reject(string code, string message)
        {
            // Rejections are audited with the unchanged revision.
            _audit.Add("rejected; revision=" + _current.State.Revision + "; code=" + code + "; " + message);
            return new CommandOutcome(false, code, message, _current.State.Revision, Array.Empty<DomainEvent>());
        }
    }
}
