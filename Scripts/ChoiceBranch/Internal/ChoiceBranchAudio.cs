/*
 * Loads the branch title voice and one voice clip per option through the AudioManager, all in
 * parallel, and records each loaded clip so Cleanup can destroy it. OptionVoiceClips follows the
 * order of CachedOptionVoicePaths, with null where a path is unset or its load returned nothing,
 * so an index matches an option. StopAll only stops the voice source, while Cleanup destroys the
 * clips and empties the lists.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ChoiceBranch.Internal
{
    internal class ChoiceBranchAudio
    {
        internal AudioClip TitleVoiceClip { get; private set; }
        internal List<AudioClip> OptionVoiceClips { get; } = new List<AudioClip>();

        private readonly List<Object> loadedAssets = new List<Object>();

        internal async UniTask Load(StepBranches branches)
        {
            // Reset first, so a missing AudioManager or missing paths leave no clips from the
            // previous choice.
            TitleVoiceClip = null;
            OptionVoiceClips.Clear();

            if (Singleton<AudioManager>.Obj == null) return;

            var tasks = new List<UniTask>();
            if (TextUtils.IsSet(branches.CachedTitleVoicePath))
            {
                tasks.Add(UniTask.Create(async () =>
                {
                    var clip = await Singleton<AudioManager>.Obj.Load(branches.CachedTitleVoicePath);
                    TitleVoiceClip = clip;
                    if (TitleVoiceClip != null)
                        loadedAssets.Add(TitleVoiceClip);
                }));
            }

            if (branches.CachedOptionVoicePaths != null && branches.CachedOptionVoicePaths.Count > 0)
            {
                var optionPaths = branches.CachedOptionVoicePaths;
                // A fixed-size array written by index keeps path order however the parallel loads
                // finish; for example, paths [a, empty, c] give [clipA, null, clipC].
                var clipArray = new AudioClip[optionPaths.Count];
                for (int i = 0; i < optionPaths.Count; i++)
                {
                    if (TextUtils.IsSet(optionPaths[i]))
                    {
                        int idx = i;
                        tasks.Add(UniTask.Create(async () =>
                        {
                            var clip = await Singleton<AudioManager>.Obj.Load(optionPaths[idx]);
                            if (clip != null)
                            {
                                clipArray[idx] = clip;
                                loadedAssets.Add(clip);
                            }
                        }));
                    }
                }
                // The title task, if there is one, is already in tasks and is awaited here
                // together with the option loads.
                if (tasks.Count > 0)
                    await UniTask.WhenAll(tasks);
                OptionVoiceClips.AddRange(clipArray);
            }
            else if (tasks.Count > 0)
            {
                await UniTask.WhenAll(tasks);
            }
        }

        internal void StopAll()
        {
            if (Singleton<AudioManager>.Obj == null) return;
            Singleton<AudioManager>.Obj.Sources.Stop(AudioSourceType.Voice);
        }

        internal void Cleanup()
        {
            foreach (var asset in loadedAssets)
            {
                if (asset != null)
                    Object.Destroy(asset);
            }
            loadedAssets.Clear();

            TitleVoiceClip = null;
            OptionVoiceClips.Clear();
        }
    }
}
