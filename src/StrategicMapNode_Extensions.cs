/*
 * Value types for recording a picked mission and for filtering strategic map nodes. SPickedMission
 * bundles a mission sheet with its main and secondary rewards. SNodeTypeRule, SNodeStateRule and
 * SNodeRule are serializable match rules: one tests the node type, one tests required and excluded
 * state flags, and one needs both to pass. Implicit conversions from an enum value or a
 * MissionSheet let callers pass bare values wherever a rule or a pick is expected.
 */
using System;
using System.Text;
using Rentetor.Attributes.Drawers;
using Rentetor.ValleLia.Missions;
using Rentetor.Tools;
using UnityEngine;

namespace Rentetor.ValleLia.StrategicMap
{
    /// <summary>
    /// Equality compares the three fields with ==.
    /// </summary>
    public struct SPickedMission : IEquatable<SPickedMission>
    {
        public MissionSheet  mission;
        public MissionReward mainReward;
        public MissionReward secondaryReward;

        /// <summary>
        /// Rewards start null; only the mission is set.
        /// </summary>
        public SPickedMission(MissionSheet mission)
        {
            this.mission = mission.Safe();
            mainReward = null;
            secondaryReward = null;
        }

        public bool Equals(SPickedMission other) => mission == other.mission
                                                 && mainReward == other.mainReward
                                                 && secondaryReward == other.secondaryReward;
        public bool IsEmpty => mission.IsNull();

        /// <summary>
        /// For example, mission M1 with rewards R1 and R2 and the default separator gives "M1 R1
        /// R2"; null rewards are skipped, and an empty pick gives "&lt;empty&gt;".
        /// </summary>
        public string ToString(char separator = ' ')
        {
            if (IsEmpty) return "<empty>";
            using var _ = PoolableStringBuilder.Pool(out var sb);
            sb.Append(mission.UniqueId);
            AppendReward(sb, mainReward, separator);
            AppendReward(sb, secondaryReward, separator);
            return sb.ToString();

            static void AppendReward(StringBuilder sb, MissionReward reward, char separator)
            {
                if (reward.IsNull()) return;
                sb.Append(separator);
                sb.Append(reward.ToString());
            }
        }

        public static implicit operator SPickedMission(MissionSheet mission) => new SPickedMission(mission);
    }

    [Serializable]
    public struct SNodeTypeRule
    {
        /// <summary>
        /// When true, every type matches, whatever _type holds.
        /// </summary>
        [SerializeField] private bool                 _all;
        [SerializeField] private EStrategicNodeType   _type;

        public EStrategicNodeType Type
        {
            get => _type;
            set => _type = value;
        }

        public SNodeTypeRule(EStrategicNodeType type)
        {
            _all = false;
            _type = type;
        }

        /// <summary>
        /// A null node counts as Standard, so a Standard rule matches null.
        /// </summary>
        public bool Match(StrategicMapNode node) => Match(node.Safe()?.Type ?? EStrategicNodeType.Standard);

        public bool Match(EStrategicNodeType type) => _all || _type == type;

        public static readonly SNodeTypeRule Any = new() { _all = true };
        
        public static implicit operator SNodeTypeRule(EStrategicNodeType type) => new SNodeTypeRule(type);
    }

    [Serializable, DrawChildProperty("_state")]
    public struct SNodeStateRule
    {
        public static readonly SNodeStateRule Any = new();
        
        /// <summary>
        /// Flags the node must have, as tested by HasState.
        /// </summary>
        [SerializeField] private EStrategicNodeState _state;
        [SerializeField] private EStrategicNodeState _exclude;

        public EStrategicNodeState State
        {
            get => _state;
            set => _state = value;
        }
        public EStrategicNodeState Exclude
        {
            get => _exclude;
            set => _exclude = value;
        }

        public SNodeStateRule(EStrategicNodeState state, EStrategicNodeState exclude)
        {
            _state = state;
            _exclude = exclude;
        }
        public SNodeStateRule(EStrategicNodeState state): this(state, EStrategicNodeState.None) {}

        /// <summary>
        /// Returns a modified copy and leaves this rule unchanged; exclusions accumulate with OR.
        /// </summary>
        public SNodeStateRule Excludes(EStrategicNodeState exclude)
        {
            var copy = this;
            copy._exclude |= exclude;
            return copy;
        }
        
        public SNodeStateRule Includes(EStrategicNodeState state)
        {
            var copy = this;
            copy._state |= state;
            return copy;
        }

        /// <summary>
        /// The result includes the union of both rules' required flags and of both rules' excluded
        /// flags.
        /// </summary>
        public SNodeStateRule Compose(SNodeStateRule other) => Includes(other._state).Excludes(other._exclude);

        /// <summary>
        /// Exclusion is checked first: a rule for Visited that excludes Current rejects a node with
        /// Current|Visited.
        /// </summary>
        public readonly bool Match(StrategicMapNode node)
        {
            if (node.IsNull()) return false;
            if (_exclude != EStrategicNodeState.None && node.HasState(_exclude)) return false;
            return node.HasState(_state);
        }

        public static implicit operator SNodeStateRule(EStrategicNodeState state) => new SNodeStateRule(state);

        /// <summary>
        /// Starts from Any, so only the excluded flags constrain the match.
        /// </summary>
        public static SNodeStateRule Exclusion(EStrategicNodeState excludes) => Any.Excludes(excludes);
    }

    [Serializable, DrawChildProperty("_state")]
    public struct SNodeRule
    {
        [SerializeField] private SNodeStateRule _state;
        [SerializeField] private SNodeTypeRule _type;

        public SNodeTypeRule Type
        {
            get => _type;
            set => _type = value;
        }

        public SNodeStateRule State
        {
            get => _state;
            set => _state = value;
        }


        public SNodeRule(SNodeTypeRule type, SNodeStateRule state)
        {
            _type = type;
            _state = state;
        }

        /// <summary>
        /// Matches any node type.
        /// </summary>
        public SNodeRule(SNodeStateRule state): this(SNodeTypeRule.Any, state) { }

        /// <summary>
        /// The enum first becomes a state rule, which gives an SNodeRule that matches any type.
        /// </summary>
        public SNodeRule(EStrategicNodeState state): this((SNodeStateRule)state) {}

        public bool Match(StrategicMapNode node)
        {
            // A null node is rejected here, before the type rule could treat it as Standard.
            if (node.IsNull()) return false;

            return _type.Match(node) && _state.Match(node);
        }

        public static implicit operator SNodeRule(EStrategicNodeState state) => new SNodeRule(state);

        public static implicit operator SNodeRule(SNodeStateRule state) => new SNodeRule(state);
    }
}
