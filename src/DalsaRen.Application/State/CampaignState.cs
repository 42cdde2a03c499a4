/*
 * Serializable campaign state: entities, pending checks, board, layout, rules identity, revision
 * and counters, wrapped together with the random source's state in a snapshot. SnapshotCodec turns
 * a snapshot into DataContractSerializer bytes and back. Copy is that round trip, which the
 * session and history use to keep stored and handed-out states independent.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using DalsaRen.Application.Authoring;
using DalsaRen.Core.Spatial;
using DalsaRen.Core.Characters;
using DalsaRen.Core.Resolution;

namespace DalsaRen.Application.State
{
    [DataContract]
    public sealed class EntityState
    {
        /// <summary>
        /// ControllerId null means no controlling actor; HostPermissionPolicy then lets only the GM
        /// control the entity.
        /// </summary>
        [DataMember] public string Id; [DataMember] public string ControllerId; [DataMember] public bool IsAdversary;
        /// <summary>
        /// Keys are attribute or skill ids, and values are rank ids that the commands check through
        /// the rules' GetDie.
        /// </summary>
        [DataMember] public Dictionary<string, string> Attributes = new Dictionary<string, string>();
        [DataMember] public Dictionary<string, string> Skills = new Dictionary<string, string>();
        [DataMember] public SpatialBody Spatial;
        [DataMember] public CharacterData Character;
    }

    [DataContract]
    public sealed class PendingCheck
    {
        [DataMember] public string Id;
        [DataMember] public string EntityId;
        [DataMember] public string AttributeId;
        [DataMember] public string SkillId;
        [DataMember] public CheckResult Result;
        [DataMember] public CheckPhase Phase;
        [DataMember] public List<RollModifier> Modifiers = new List<RollModifier>();
        [DataMember] public List<string> BaneDecisions = new List<string>();
    }

    [DataContract]
    public sealed class CampaignState
    {
        /// <summary>
        /// Current schema; Decode stamps this value on every accepted older snapshot.
        /// </summary>
        [DataMember] public int SchemaVersion = 4;
        [DataMember] public int RulesSchemaVersion = 1;
        [DataMember] public SpatialBoard Board;
        [DataMember] public PlayspaceLayout Playspace;
        [DataMember] public string RulesVersion;
        [DataMember] public string RulesFingerprint;
        /// <summary>
        /// Bumped by each committed command and each rewind; clients pass it back as
        /// expectedRevision.
        /// </summary>
        [DataMember] public long Revision;
        [DataMember] public int Malice;
        [DataMember] public int Destiny;
        [DataMember] public Dictionary<string, EntityState> Entities = new Dictionary<string, EntityState>();
        [DataMember] public Dictionary<string, PendingCheck> Checks = new Dictionary<string, PendingCheck>();
    }

    [DataContract]
    public sealed class StateSnapshot
    {
        [DataMember] public CampaignState State;
        /// <summary>
        /// Opaque state from IRandomSource.CaptureState, restored on rewind so later rolls continue
        /// from that point.
        /// </summary>
        [DataMember] public string RandomState;
    }

    public static class SnapshotCodec
    {
        public static byte[] Encode(StateSnapshot snapshot)
        {
            using (var buffer = new MemoryStream())
            {
                new DataContractSerializer(typeof(StateSnapshot)).WriteObject(buffer, snapshot);
                return buffer.ToArray();
            }
        }

        public static StateSnapshot Decode(byte[] bytes)
        {
            using (var buffer = new MemoryStream(bytes, false))
            {
                var decoded = (StateSnapshot)new DataContractSerializer(typeof(StateSnapshot)).ReadObject(buffer);
                // Only schemas 2, 3 and 4 decode; a null result or a missing State is refused the
                // same way.
                if (decoded == null || decoded.State == null || (decoded.State.SchemaVersion != 2 && decoded.State.SchemaVersion != 3 && decoded.State.SchemaVersion != 4))
                    throw new SerializationException("Unsupported campaign snapshot schema. M3 character state accepts schema 2/3/4; start a new campaign for legacy M1 snapshots.");
                // Older schema 2 or 3 snapshots are only relabelled; no field is converted.
                decoded.State.SchemaVersion = 4;
                return decoded;
            }
        }

        public static StateSnapshot Copy(StateSnapshot snapshot) { return Decode(Encode(snapshot)); }
    }
}
