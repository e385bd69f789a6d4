using System;
using Cysharp.Threading.Tasks;
using IngameDebugConsole;
using PelnoRo;
using Backend;
using AILib;
using UnityEngine;
using static UIInterface;

[DevCommands]
public class SoundEffectsCommands
{
    [DevCommand("Generate Sound Effect", "Audio/Sound FX")]
    public static async void GenerateSoundEffect()
    {
        // Get description from user
        var (description, submitted) = await PopupInput("Enter a description of the sound effect to generate:",
            "Generate Sound Effect", null, "door creaking open slowly");

        // An empty or cancelled description ends the command before any popup or generation.
        if (string.IsNullOrWhiteSpace(description)) return;

        // Get duration from user
        var options = new System.Collections.Generic.List<string> { "2s (short)", "5s (medium)", "10s (long)", "20s (ambient)" };
        var durationString = await PopupDropdown("Select duration:", "Sound Effect Duration", options, null);

        if (string.IsNullOrEmpty(durationString)) return;

        // The checks rely on the option labels: "2s" and "20s" both start with "2", so the short
        // option is matched on "2s"; any label not starting
        // with 2s, 5 or 10 falls through to 20.
        int duration = durationString.StartsWith("2s") ? 2 :
                      durationString.StartsWith("5") ? 5 :
                      durationString.StartsWith("10") ? 10 : 20;

        // Show generating message
        CreateFloatingText($"Generating {duration}s sound effect...",
            new Vector2(Screen.width * 0.5f, Screen.height * 0.3f), duration: 4f);

        // Build asset path and metadata
        var sanitized = FileUtils.FileFriendlyName(description);
        // The file name comes from the sanitized description, so the same description maps to the
        // same asset path.
        var assetPath = GamePersistenceUtils.BuildAssetPath("Audio", sanitized + ".mp3");
        var metadata = AssetMetadataBuilder.BuildBase(
            assetPath, sanitized, "Audio",
            PelnoRo.Models.MediaCategory.SoundEffect,
            null, description, description);
        // Duration in seconds, one of 2, 5, 10 or 20, is carried to the generator through the
        // metadata.
        metadata.duration = duration;

        // Generate sound effect with metadata
        var (audioData, audioBuf) = await AISwitchboard.Obj.SfxGenerator.GenerateSoundEffect(metadata?.prompt, metadata?.duration, metadata?.assetPath);

        if (audioData is not null)
        {
            // A null or empty buffer skips saving but the clip still plays if audioData came back.
            if (audioBuf is { Length: > 0 })
                DreamFile.Save(audioBuf, metadata);

            var clip = audioData.ToAudioClip();
            AudioManager.Obj.Sources.Play(AudioSourceType.SoundEffect, clip, loop: false).Forget();
            CreateFloatingText($"Playing {clip.length:F1}s sound effect!",
                new Vector2(Screen.width * 0.5f, Screen.height * 0.3f), duration: 2f);
        }
        else
        {
            CreateFloatingText("Failed to generate sound effect",
                new Vector2(Screen.width * 0.5f, Screen.height * 0.3f), duration: 3f);
        }
    }
}
