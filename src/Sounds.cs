using System.Collections.Generic;
using UnityEngine;

namespace ExampleEnemy
{
    /// <summary>
    /// The creature's sounds, by name, as the asset bundle holds them.
    /// </summary>
    internal static class Sounds
    {
        static readonly Dictionary<string, AudioClip> clips = new();

        public static void Load(AssetBundle bundle)
        {
            clips.Clear();
            foreach (AudioClip clip in bundle.LoadAllAssets<AudioClip>()) clips[clip.name] = clip;
        }

        /// <summary>
        /// Null when the bundle has no clip of that name.
        /// </summary>
        public static AudioClip? Get(string name) => clips.TryGetValue(name, out AudioClip clip) ? clip : null;
    }
}
