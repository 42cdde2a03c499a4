/*
 * Per-command environment: the acting user, campaign state, rules, random source, permission
 * policy and an event list that commands append to. Validation helpers throw
 * CommandValidationException with an error code and message; CommandOutcome holds a command's
 * result with a read-only snapshot of its events.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DalsaRen.Application.State;
using DalsaRen.Core.Configuration;
using DalsaRen.Core.Randomness;

namespace DalsaRen.Application.Commands
{
    public sealed class DomainEvent
    {
        public string Kind { get; }
        public string Details { get; }
        public DomainEvent(string kind, string details) { Kind = kind; Details = details; }
        public override string ToString() { return Kind + ": " + Details; }
    }

    public sealed class CommandOutcome
    {
        public bool Accepted { get; }
        public string ErrorCode { get; }
        public string Message { get; }
        public long Revision { get; }
        public IReadOnlyList<DomainEvent> Events { get; }
        internal CommandOutcome(bool accepted, string errorCode, string message, long revision, IEnumerable<DomainEvent> events)
        {
            Accepted = accepted; ErrorCode = errorCode; Message = message; Revision = revision;
            // The events are copied into a new array, so events added to the source later do not
            // appear in this outcome.
            Events = Array.AsReadOnly(new List<DomainEvent>(events).ToArray());
        }
    }

    public sealed class CommandContext
    {
        private readonly List<DomainEvent> _events;
        public string ActorId { get; }
        public CampaignState State { get; }
        public ResolutionRules Rules { get; }
        public IRandomSource Random { get; }
        public IPermissionPolicy Permissions { get; }

        internal CommandContext(string actorId, CampaignState state, ResolutionRules rules, IRandomSource random, IPermissionPolicy permissions, List<DomainEvent> events)
        { ActorId = actorId; State = state; Rules = rules; Random = random; Permissions = permissions; _events = events; }

        public void RequireGameMaster() { Require(Permissions.IsGameMaster(ActorId), "permission_denied", "This operation requires GM authority."); }
        public EntityState ControlledEntity(string id)
        {
            // The key is checked before indexing, so a missing or null id fails with
            // entity_missing instead of a dictionary lookup error.
            Require(id != null && State.Entities.ContainsKey(id), "entity_missing", "Unknown entity: " + id);
            var entity = State.Entities[id];
            Require(Permissions.CanControl(ActorId, entity), "permission_denied", "Actor does not control " + id);
            return entity;
        }
        public void Emit(string kind, string details) { _events.Add(new DomainEvent(kind, details)); }
        public static void Require(bool condition, string code, string message) { if (!condition) throw new CommandValidationException(code, message); }
        /// <summary>
        /// \z anchors at the very end of the string, so unlike $ an id with a trailing newline is
        /// rejected.
        /// </summary>
        public static void RequireId(string id) { Require(!string.IsNullOrWhiteSpace(id) && id.Length <= 128 && Regex.IsMatch(id, "^[a-zA-Z0-9_.-]+\\z"), "invalid_id", "IDs must contain 1..128 letters, digits, underscores, dots or hyphens."); }
    }
}
