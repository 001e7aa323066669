using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rentetor.Tools.FSM;
using UnityEngine;

namespace StrategicMap.Example
{
    /// <summary>
    /// A state of the game's flow outside this module (the mission preview, the mission itself):
    /// it waits for the player's choice, each choice leading to a state through its transitions.
    /// </summary>
    internal sealed class HostState : StateController
    {
        private readonly Dictionary<string, (StateController next, List<TransitionView> transitions)> _choices = new();

        public IEnumerable<string> Choices => _choices.Keys;

        public void AddChoice(string choice, StateController next, params TransitionView[] transitions)
            => _choices[choice] = (next, transitions.ToList());

        /// <summary>
        /// Wires the chosen way out, as the game's flow does, and asks for it.
        /// </summary>
        public bool Choose(string choice)
        {
            if (!IsActive || !_choices.TryGetValue(choice, out var way)) return false;
            CampaignScene.Set(this, "_nextState", way.next);
            CampaignScene.Set(this, "_transitions", way.transitions);
            return TryRequestNextState();
        }

        protected override void Activate() { }
        protected override void Deactivate() { }
        protected override void CleanUp() { }
        protected override void UpdateController() { }
    }

    /// <summary>
    /// Stands in for an animation clip of a node or path view: it plays over a few frames and
    /// counts its plays.
    /// </summary>
    internal sealed class AnimationTransition : ResetableTransitionView
    {
        [SerializeField] private int _frames = 3;

        public int Plays { get; private set; }

        protected override IEnumerator GetRun()
        {
            Plays++;
            for (int i = 0; i < _frames; i++) yield return null;
        }

        public override void ResetTransition() => Plays = 0;
    }
}
