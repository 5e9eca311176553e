// Stands in for the engine's animation types (UnityEngine): Animator, its controller and clips.
// Sampling a clip records the pose (clip and time) on the game object for the host to show.
// A plain stand-in written for the mod's stand-in; it is not the real engine.
using System;
using System.Globalization;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    }

    public class RuntimeAnimatorController : Object
    {
        readonly AnimationClip[] clips;
        // Host-side: a controller holding the given clips.
        public RuntimeAnimatorController(params AnimationClip[] clips) { this.clips = clips ?? new AnimationClip[0]; }
        public AnimationClip[] animationClips { get { return (AnimationClip[])clips.Clone(); } }
    }

    public class AnimationClip : Object
    {
        // Host-side: a clip with a name and a length in seconds.
        public AnimationClip(string name = "", float length = 1f) { this.name = name; this.length = length; }
        public float length { get; private set; }
        // Sets go.StandInPose to "<clip name> @<time>".
        public void SampleAnimation(GameObject go, float time)
        {
            if (go == null) throw new ArgumentNullException("go");
            go.StandInPose = name + " @" + time.ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
