// Stand-in for the Unity engine's animation: Animator and legacy Animation remember the clip they were told to play.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum WrapMode
    {
        Default = 0,
        Loop = 2
    }

    public enum AnimatorCullingMode
    {
        AlwaysAnimate,
        CullUpdateTransforms
    }

    public sealed class AnimationClip : Object
    {
        public WrapMode wrapMode { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; internal set; } = Array.Empty<AnimationClip>();
    }

    public sealed class Animator : Behaviour
    {
        public RuntimeAnimatorController? runtimeAnimatorController { get; internal set; }
        public bool applyRootMotion { get; set; } = true;
        public AnimatorCullingMode cullingMode { get; set; } = AnimatorCullingMode.CullUpdateTransforms;
        public float speed { get; set; } = 1f;

        // What the screen would show: the state last cross-faded to.
        public string? playingClip { get; private set; }

        /// <summary>
        /// Only the state name is recorded here, and the fade time is ignored; Unity blends from
        /// the current state over that many seconds.
        /// </summary>
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration) => playingClip = stateName;
    }

    public sealed class AnimationState
    {
        internal AnimationState(AnimationClip clip)
        {
            this.clip = clip;
        }

        internal AnimationClip clip { get; }
        public float speed { get; set; } = 1f;
    }

    public sealed class Animation : Behaviour
    {
        private Dictionary<string, AnimationState> _states = new();

        // What the screen would show: the clip last cross-faded to.
        public string? playingClip { get; private set; }

        /// <summary>
        /// An unknown name throws KeyNotFoundException here, while Unity's Animation indexer
        /// returns null.
        /// </summary>
        public AnimationState this[string name] => _states[name];
        public AnimationClip? GetClip(string name) => _states.GetValueOrDefault(name)?.clip;
        public void CrossFade(string animation, float fadeLength) => playingClip = animation;

        internal void AddClip(AnimationClip clip) => _states[clip.name] = new AnimationState(clip);
        internal override void Copied() => _states = _states.ToDictionary(s => s.Key, s => new AnimationState(s.Value.clip));
    }
}
