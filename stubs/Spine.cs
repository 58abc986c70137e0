// A plain stand-in for the Spine skeleton runtime, which cannot be had here; it is not Spine. A
// skeleton's bones and the lengths of its animations are data that the host gives it; nothing is
// drawn and the bones stay where they are put. GetCurrent and TrackEntry.Name let the host read
// what plays.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Spine
{
    public class Bone
    {
        public readonly string Name;
        public float worldX, worldY, WorldRotationX;

        public Bone(string name, float worldX, float worldY, float worldRotationX)
        {
            Name = name;
            this.worldX = worldX;
            this.worldY = worldY;
            WorldRotationX = worldRotationX;
        }
    }

    public class Skeleton
    {
        private readonly Bone[] _bones;
        private bool _flipX;

        public Skeleton(params Bone[] bones)
        {
            _bones = bones;
        }

        public Bone FindBone(string boneName) => _bones.FirstOrDefault(b => b.Name == boneName);

        /// <summary>Flipping mirrors each bone's world x and its rotation.</summary>
        public bool FlipX
        {
            get => _flipX;
            set
            {
                if (value != _flipX)
                {
                    _flipX = value;
                    foreach (var bone in _bones)
                    {
                        bone.worldX = -bone.worldX;
                        bone.WorldRotationX = 180 - bone.WorldRotationX;
                    }
                }
            }
        }
    }

    public class TrackEntry
    {
        internal float _duration;

        public string Name { get; internal set; }
        public float TrackTime { get; internal set; }
        public bool IsComplete => TrackTime >= _duration;
    }

    public class AnimationState
    {
        private readonly Dictionary<string, float> _durations;
        // Each track's first entry plays; the rest wait their turn.
        private readonly Dictionary<int, List<TrackEntry>> _tracks = new Dictionary<int, List<TrackEntry>>();

        public AnimationState(Dictionary<string, float> durations)
        {
            _durations = durations;
        }

        public TrackEntry SetAnimation(int trackIndex, string animationName, bool loop)
        {
            _tracks[trackIndex] = new List<TrackEntry>();
            return AddAnimation(trackIndex, animationName, loop, 0);
        }

        /// <summary>Queued to start when the entry before it has played through.</summary>
        public TrackEntry AddAnimation(int trackIndex, string animationName, bool loop, float delay)
        {
            if (!_durations.TryGetValue(animationName, out var duration))
            {
                throw new ArgumentException("Animation not found: " + animationName);
            }
            var entry = new TrackEntry { Name = animationName, _duration = duration };
            if (!_tracks.ContainsKey(trackIndex))
            {
                _tracks[trackIndex] = new List<TrackEntry>();
            }
            _tracks[trackIndex].Add(entry);
            return entry;
        }

        public TrackEntry GetCurrent(int trackIndex) => _tracks.GetValueOrDefault(trackIndex)?.FirstOrDefault();

        internal void Update(float delta)
        {
            foreach (var track in _tracks.Values.Where(t => t.Count > 0))
            {
                track[0].TrackTime += delta;
                if (track[0].IsComplete && track.Count > 1)
                {
                    track.RemoveAt(0);
                }
            }
        }
    }
}

namespace Spine.Unity
{
    public class SkeletonAnimation : MonoBehaviour
    {
        public Skeleton Skeleton;
        public AnimationState AnimationState;
        public float timeScale = 1;

        private void Update()
        {
            AnimationState?.Update(Time.deltaTime * timeScale);
        }
    }

    /// <summary>Waits until the entry has played through.</summary>
    public class WaitForSpineAnimationComplete : CustomYieldInstruction
    {
        private readonly TrackEntry _trackEntry;

        public WaitForSpineAnimationComplete(TrackEntry trackEntry)
        {
            _trackEntry = trackEntry;
        }

        public override bool keepWaiting => !_trackEntry.IsComplete;
    }
}
