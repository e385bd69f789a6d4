using System;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using PelnoRo;
using PelnoRo.Models;
using AILib;

namespace LanriNia
{
    /// <summary>
    /// Shared character generation logic.
    /// Consolidates image generation, mesh generation, and rigging into a single method.
    /// </summary>
    public static class CharacterGenerationLogic
    {
        /// <summary>
        /// Result of character generation containing all generated data.
        /// </summary>
        public class CharacterGenerationResult
        {
            public CleanedMeshGenerationResult PipelineResult;
            public bool IsNewlyGenerated;
            public AssetMetadata MeshMetadata;
            public bool IsPlayer;
        }

        /// <summary>
        /// Generates a complete character including image, mesh, rig, and animations.
        /// Checks for existing cached assets before generating new ones.
        /// </summary>
        /// <param name="pipeline">The generation pipeline to use</param>
        /// <param name="gamePrompt">Game prompt containing inspiration and character data</param>
        /// <param name="character">Visual character with generation specifications</param>
        /// <param name="materializeVoiceSample">
        /// Optional callback that persists a captured (in-memory) player voice sample
        /// and returns its path, or null on failure.
        /// </param>
        /// <returns>Generation result including all assets, or null if generation fails</returns>
        public static async Task<CharacterGenerationResult> GenerateCharacter(
            GenerationPipeline pipeline,
            GamePrompt gamePrompt,
            AIVisualCharacter character,
            Func<string, Task<string>> materializeVoiceSample = null)
        {
            using var _track = GenerationTimingTracker.Track($"Character: {character.Name}", "Visuals");
            string characterName = character.Name;

            // Search inspiration for an image matching this character's name
            var pics = gamePrompt.Inspiration.GetPicsOfCharacterWithPosition(character.Name);

            // Only pics that carry an image are sent to the image generator; entries with a null
            // Image still count toward positionInfo below.
            var picsRaw = pics.Where(p => p.Image != null).Select(p => p.Image).ToList();
            // Only the first multi-person pic is used, so the prompt describes only one person to
            // isolate, even if several pics are group shots.
            var multiPersonPic = pics.FirstOrDefault(p => p.IsMultiPerson);

            // Build character prompt
            string promptText = BuildCharacterPrompt(
                character.VisualDescription,
                gamePrompt.GameFictionGenre.DisplayName(),
                gamePrompt.GameVisualStyle,
                hasReferencePics: picsRaw.Any(),
                positionInfo: multiPersonPic,
                characterName: character.VisualName);

            // Build asset paths: use character's Name-based path for cross-game reuse
            string genderKey = character.Gender != Gender.Undefined ? character.Gender.ToString().ToLowerInvariant() : null;
            var imageKeywords = character.KeywordList;
            // Both paths are keyed on the character name only, not on the game, so a character
            // with the same name in another game resolves to the same cached image and mesh.
            string imageAssetPath = Backend.GamePersistenceUtils.BuildAssetPath("Character", FileUtils.FileFriendlyName(characterName) + ".jpg");
            string meshAssetPath = Backend.GamePersistenceUtils.BuildAssetPath("Character", FileUtils.FileFriendlyName(characterName) + ".glb");
            var meshMetadata = AssetMetadataBuilder.BuildBase(meshAssetPath, characterName, "Character", MediaCategory.Character, "Character", character.VisualDescription, promptText, character.KeywordList);
            meshMetadata.imagePath = imageAssetPath;
            // The mesh metadata is tagged "2" here while the image metadata below is tagged "512";
            // the two quality fields hold different kinds of value.
            meshMetadata.quality = "2";
            // Recorded whenever any reference pic was found, even when the image itself later
            // comes from the cache.
            meshMetadata.fromReferenceImage = picsRaw.Any();

            // Check if the user is playing this character
            bool isPlayer = gamePrompt.Characters?.Any(c => c.IsPlayer && string.Equals(c.NameID, character.Name, StringComparison.OrdinalIgnoreCase)) == true;

            // Apply reference-photo tier floor
            var generatorTier = ResolveReferencePhotoTier(SwitchboardConfigExtensions.ActiveQualityLevel, picsRaw.Any());

            // Create generator set based on quality level
            var gens = AISwitchboard.Obj.GetCharacterGenerators(generatorTier);

            // Image generation delegate
            Func<string, Action<float, string>, bool, Task<ImageData>> imageGen = async (text, setProgress, forceGen) =>
            {
                var imageMetadata = AssetMetadataBuilder.BuildBase(imageAssetPath, characterName, "Character", MediaCategory.Image, "Character Image", character.VisualDescription, text, imageKeywords);
                imageMetadata.imagePath = imageAssetPath;
                imageMetadata.quality = "512";
                imageMetadata.fromReferenceImage = picsRaw.Any();
                // With reference pics the photo-aware generator is used, otherwise the plain
                // mesh-input one. Size 512 and a square output are fixed here, and the prompt
                // passed in comes from the metadata, which holds promptText and not the text
                // argument.
                var generatedImages = await (picsRaw.Any() ? gens.RefImage : gens.MeshInput).GenerateImages(picsRaw, "Meshes", "Images/Character", 512, forceGen, OutputData.Square, ignoreSimilarCache: false, prompt: imageMetadata?.prompt, assetName: imageMetadata?.assetName, assetPath: imageMetadata?.assetPath, logType: AILogType.Character);
                var capturedImage = generatedImages?.FirstOrDefault();
                var generatedKeywords = capturedImage?.Keywords;
                if (generatedKeywords != null && generatedKeywords.Any())
                {
                    // This writes back to the captured outer variable, so the keywords from the
                    // generated image also feed the mesh keywords built later in meshGen.
                    imageKeywords = generatedKeywords;
                }
                imageMetadata.keywords = AssetLibraryProvider.BuildKeywords(imageKeywords, text, "Character", characterName, characterType: genderKey);

                // The image is persisted only when real bytes came back; an empty or null result
                // still sets RenderedImagePath and returns the texture, which may be null.
                if (capturedImage?.ImageBytes != null && capturedImage.Value.ImageBytes.Length > 0)
                {
                    Backend.DreamFile.Save(capturedImage.Value.ImageBytes, imageMetadata, localOnly: false);
                }

                character.RenderedImagePath = imageMetadata.assetPath;
                return capturedImage?.Texture;
            };

            // Mesh + rig generation delegate
            string parentTrackName = $"Character: {characterName}";
            Func<string, IDisposable> trackSubTask = (subTaskName) => GenerationTimingTracker.TrackSubTask(parentTrackName, subTaskName);
            
            Func<ImageData, Action<float, string>, bool, Task<ModelGenerationResult>> meshGen = async (image, setProgress, forceGen) =>
            {
                // The gender key is prefixed with "biped", giving "biped " followed by nothing
                // when the gender is None, because genderKey is then null.
                meshMetadata.keywords = AssetLibraryProvider.BuildKeywords(imageKeywords, promptText, "Character", characterName, characterType: $"biped {genderKey}");
                meshMetadata.characterType = "biped";
 
                // Visual description combined with the story description
                var characterDetails = character.VisualDescription + " " + character.Description;
 
                // Generate mesh (50% of progress)
                var meshTimer = trackSubTask("Mesh");
                // The mesh step takes 0 to 0.5 of the overall progress, and the rig step below
                // takes 0.5 to 1. For example, rig progress 0.4 reports 0.5 + 0.2 = 0.7.
                var meshResult = await gens.Mesh.ImageToCharacter(
                    image,
                    (float p, string s) => setProgress(p * 0.5f, s),
                    (forceGen ? GenerationFlags.None : GenerationFlags.AllowCache),
                    meshMetadata.category, meshMetadata.assetName, meshMetadata.assetPath,
                    characterDetails,
                    keywords: character.KeywordList.Append(genderKey),
                    keywordWeights: character.KeywordWeightMap,
                    identityKeywords: character.IdentityList.Append(genderKey));
                // The timer is disposed by hand here rather than through using, so the mesh
                // sub-task is closed before the failure and already-rigged early returns.
                meshTimer?.Dispose();
                GenerationTimingTracker.PushFallbackFromUsageLog(parentTrackName, "Mesh", "CharacterMesh");
 
                if (meshResult == null || !meshResult.Success)
                    return meshResult;
 
                // Skip rigging if asset library already returned an animated model
                if (meshResult.AlreadyRigged)
                {
                    // Rigging an already-animated model would be redundant, so it is returned as
                    // is.
                    return meshResult;
                }
 
                // Rig and animate (remaining 50% of progress)
                using (trackSubTask("Rig"))
                {
                    var rigResult = await gens.Rig.RigAndAnimate(
                        meshResult.FilePath,
                        (float p, string s) => setProgress(0.5f + p * 0.5f, s),
                        meshMetadata.category, meshMetadata.assetName, meshMetadata.assetPath,
                        meshGenerationTaskId: meshResult.GenerationTaskId,
                        meshProviderName: meshResult.SourceProvider);
                    GenerationTimingTracker.PushFallbackFromUsageLog(parentTrackName, "Rig", "CharacterRig");
                    if (meshResult.GeneratedObj != null)
                    {
                        // Once rigging has run, the unrigged mesh object is no longer needed. It
                        // is destroyed whether or not the rig succeeded, and the rig result
                        // replaces it.
                        CoreServices.MeshLoader.DestroyLoadedMesh(meshResult.GeneratedObj);
                    }
                    return rigResult;
                }
            };

            // Build optional voice generation delegate
            Func<Action<float, string>, Task> voiceGeneration = BuildVoiceGenerationDelegate(character, gamePrompt, isPlayer, materializeVoiceSample);

            var request = new GenerationRequest
            {
                Title = characterName,
                Prompt = promptText,
                IsCharacter = true,
                SkipImageGeneration = !gens.Mesh.RequiresInputImage,
                Metadata = meshMetadata,
                Visual = character,
                TooltipText = $"Prompt:\n{promptText}\n\nVisual:\n{character.ToStringPretty(0, SerializationType.XML, false)}"
            };

            // Execute pipeline
            var result = await pipeline.Generate(request, imageGen, meshGen, voiceGeneration);

            if (result != null)
            {
                // This must run before the rendered path is read on the next line, because it may
                // re-point that path into the current game's folder.
                await EnsureRenderedImageCachedForCurrentGame(result.GeneratedObj, meshMetadata.imagePath, characterName);
                string rendered = CoreServices.MeshLoader.GetRenderedImagePath(result.GeneratedObj);
                // A path set by the image delegate takes priority; the mesh's rendered image is
                // used only as a fallback.
                if (!TextUtils.IsSet(character.RenderedImagePath) && TextUtils.IsSet(rendered))
                {
                    character.RenderedImagePath = rendered.ToAssetPath();
                }
                character.MeshPath = meshMetadata.assetPath;
                // Meshes served from the asset library are never saved again; only fresh,
                // non-empty mesh bytes are written.
                bool isNewlyGenerated = !result.FromAssetLibrary && result.MeshBytes != null && result.MeshBytes.Length > 0;
                if (isNewlyGenerated)
                {
                    Backend.DreamFile.Save(result.MeshBytes, meshMetadata, localOnly: false);
                }

                return new CharacterGenerationResult
                {
                    PipelineResult = result,
                    IsNewlyGenerated = isNewlyGenerated,
                    MeshMetadata = meshMetadata,
                    IsPlayer = isPlayer
                };
            }

            // A null pipeline result is passed through as null; no partial result is returned.
            return null;
        }

        /// <summary>
        /// Resolves the generation-quality tier for character meshes given the player's
        /// global setting and whether any reference pics were found. When reference pics
        /// exist we floor at Local.
        /// </summary>
        private static GenerationQuality ResolveReferencePhotoTier(
            GenerationQuality active, bool hasReferencePics)
        {
            if (!hasReferencePics)
            {
                return active;
            }

            // Only promote tiers that can't handle a reference photo.
            return active >= GenerationQuality.Local
                ? active
                : GenerationQuality.Local;
        }

        /// <summary>
        /// Ensures the current game's character image exists even when the rendered texture
        /// came from another game's cache. Without this, editing a character in game B (e.g.
        /// adding a player to game A's cached template) could silently produce an asset
        /// whose image_path points into game A's folder.
        /// </summary>
        private static async Task EnsureRenderedImageCachedForCurrentGame(
            object generatedObj,
            string targetImagePath,
            string assetName)
        {
            if (generatedObj == null || !TextUtils.IsSet(targetImagePath))
            {
                return;
            }

            string renderedImagePath = CoreServices.MeshLoader.GetRenderedImagePath(generatedObj);
            if (!TextUtils.IsSet(renderedImagePath))
            {
                return;
            }

            string renderedAssetPath = renderedImagePath.ToAssetPath();
            if (!TextUtils.IsSet(renderedAssetPath))
            {
                return;
            }

            // If the image already lives at the target path, the object is just re-pointed and
            // nothing is copied.
            if (string.Equals(renderedAssetPath, targetImagePath, StringComparison.OrdinalIgnoreCase))
            {
                CoreServices.MeshLoader.SetRenderedImagePath(generatedObj, targetImagePath);
                return;
            }

            // A rendered path from another game is copied into this game's image path, so the
            // saved asset never refers to the other game's folder.
            var (imageBytes, imageMetadata) = await Backend.DreamFile.Load(renderedAssetPath);
            if (imageBytes == null || imageBytes.Length == 0)
            {
                // DreamFile may not have the foreign-cached image registered; try to read the
                // file off disk before giving up.
                if (System.IO.File.Exists(renderedImagePath))
                {
                    // This reads the raw file path, not the asset path, because the asset store
                    // did not return bytes for this image.
                    imageBytes = System.IO.File.ReadAllBytes(renderedImagePath);
                }
            }

            if (imageBytes == null || imageBytes.Length == 0)
            {
                return;
            }

            // Metadata loaded from the other game is reused, but its paths are overwritten below
            // so that it describes the copy.
            imageMetadata ??= AssetMetadataBuilder.BuildBase(
                targetImagePath, assetName,
                "Character",
                MediaCategory.Image,
                "Character Image");
            imageMetadata.assetPath = targetImagePath;
            imageMetadata.imagePath = targetImagePath;

            Backend.DreamFile.Save(imageBytes, imageMetadata, localOnly: false);
            CoreServices.MeshLoader.SetRenderedImagePath(generatedObj, targetImagePath);
        }

        /// <summary>
        /// Builds the voice generation delegate for a character, cloning from an inspiration
        /// voice sample when available, or generating from the voice description.
        /// </summary>
        private static Func<Action<float, string>, Task> BuildVoiceGenerationDelegate(
            AIVisualCharacter character,
            GamePrompt gamePrompt,
            bool isPlayer,
            Func<string, Task<string>> materializeVoiceSample)
        {
            if (TextUtils.IsSet(character.Voice.VoiceId))
            {
                // An existing VoiceId is never overwritten, even for the player.
                return null; // visual already declares a voice; nothing to generate
            }

            var inspirationVoice = gamePrompt?.Inspiration?.GetVoiceForCharacter(character.Name);

            // Capture the user's own voice (player only) before voice generation fires,
            // regardless of image state.
            if (isPlayer &&
                inspirationVoice?.HasVoiceSample != true &&
                materializeVoiceSample != null)
            {
                // Persist the captured voice, register it with the game as an
                // InspirationVoice, then clone it like any other clip.
                return async (setProgress) =>
                {
                    setProgress(0.05f, "Saving your captured voice...");
                    var savedPath = await materializeVoiceSample(character.Name);
                    if (TextUtils.IsSet(savedPath))
                    {
                        gamePrompt.Inspiration.AddInspirationVoice(new InspirationVoice
                        {
                            CharacterName = character.Name,
                            VoiceSamplePath = savedPath
                        });
                        // The voice is looked up again so the clone step uses the newly registered
                        // sample. If saving failed, the earlier lookup is kept, which may be null.
                        inspirationVoice = gamePrompt.Inspiration.GetVoiceForCharacter(character.Name);
                    }
                    await CloneVoiceFromSample(character, inspirationVoice, setProgress);
                };
            }

            bool hasVoiceSample = inspirationVoice?.HasVoiceSample ?? false;
            if (!hasVoiceSample)
            {
                // With no sample and no voice description there is nothing to build, so no voice
                // step is run.
                if (!TextUtils.IsSet(character.Voice.Description))
                {
                    return null;
                }

                return async (setProgress) =>
                {
                    setProgress(0.1f, "Setting up voice...");
                    string voiceId = await character.Voice.GetVoiceIdAsync(
                        character.Name,
                        BuildEnrichedVoiceDescription(character));
                    setProgress(1f, TextUtils.IsSet(voiceId) ? "Voice ready!" : "Using default voice");
                };
            }

            return (setProgress) => CloneVoiceFromSample(character, inspirationVoice, setProgress);
        }

        /// <summary>
        /// Clones a character's voice from its attached voice sample and assigns the result to
        /// the visual. Falls back to voice-description generation on clone failure.
        /// </summary>
        private static async Task CloneVoiceFromSample(
            AIVisualCharacter character,
            InspirationVoice inspirationVoice,
            Action<float, string> setProgress)
        {
            setProgress(0.1f, "Cloning voice from sample...");
            // The sample is read whole into memory before cloning. A read failure happens outside
            // the try block below, so it is not caught here.
            byte[] audioBytes = System.IO.File.ReadAllBytes(inspirationVoice.VoiceSamplePath);
            string fileName = System.IO.Path.GetFileName(inspirationVoice.VoiceSamplePath);
            string ext = System.IO.Path.GetExtension(inspirationVoice.VoiceSamplePath).ToLowerInvariant();
            // The MIME type comes from the file extension, compared case-insensitively; unknown
            // extensions are sent as generic binary.
            string mimeType = ext switch { ".mp3" => "audio/mpeg", ".wav" => "audio/wav", ".m4a" => "audio/mp4", ".ogg" => "audio/ogg", _ => "application/octet-stream" };
            
            string voiceId = null;
            try
            {
                voiceId = await AISwitchboard.Obj.TtsGenerator.GenerateVoiceID(character.Name, audioBytes, fileName, mimeType);
            }
            catch (Exception ex)
            {
                CoreServices.Logger.LogWarning($"[Voice] Clone failed for '{character.Name}': {ex.Message}");
            }

            if (TextUtils.IsSet(voiceId))
            {
                character.Voice.VoiceId = voiceId;
                // The cloned id is also stored on the inspiration voice, so the sample stays
                // linked to the voice made from it.
                inspirationVoice.GeneratedVoiceId = voiceId;
                setProgress(1f, "Voice cloned!");
            }
            else
            {
                // Fallback to description-based generation only if we have a description
                if (TextUtils.IsSet(character.Voice.Description))
                {
                    setProgress(0.5f, "Clone failed, generating from description...");
                    try
                    {
                        await character.Voice.GetVoiceIdAsync(character.Name, BuildEnrichedVoiceDescription(character));
                    }
                    catch (Exception ex)
                    {
                        CoreServices.Logger.LogWarning($"[Voice] Description fallback failed for '{character.Name}': {ex.Message}");
                    }
                }
                // The message reflects the final VoiceId, which the description fallback may have
                // set.
                setProgress(1f, TextUtils.IsSet(character.Voice.VoiceId) ? "Voice ready!" : "Using default voice");
            }
        }

        /// <summary>
        /// Builds an enriched voice description that includes the gender plus
        /// the character's story description for context.
        /// </summary>
        public static string BuildEnrichedVoiceDescription(AIVisualCharacter character)
        {
            var parts = new List<string>();

            // Include gender context
            if (character.Gender != Gender.Undefined)
            {
                parts.Add($"A {character.Gender.ToString().ToLowerInvariant()} voice.");
            }

            // Include story description for deeper character context
            if (TextUtils.IsSet(character.Description))
            {
                parts.Add($"Character: {character.Description}");
            }

            // User's voice personality prompt is most important - put it last so it takes priority
            parts.Add(character.Voice.Description);

            return string.Join(" ", parts);
        }

        /// <summary>
        /// Builds prompt for character mesh generation.
        /// </summary>
        /// <param name="description">Character visual description</param>
        /// <param name="genre">Optional genre for styling</param>
        /// <param name="visualStyle">Optional visual style</param>
        /// <param name="hasReferencePics">True if reference images are available</param>
        /// <returns>Complete prompt for mesh generation</returns>
        public static string BuildCharacterPrompt(
            string description,
            string genre = null,
            string visualStyle = null,
            bool hasReferencePics = false,
            CharacterImageWithPosition? positionInfo = null,
            string characterName = null)
        {
            string prompt;

            // The multi-person wording is used only when reference images exist and the given
            // position is a group shot. Otherwise a single reference image or a plain text prompt
            // is used.
            if (hasReferencePics && positionInfo.HasValue && positionInfo.Value.IsMultiPerson)
            {
                // Multi-person image with position specification
                string subjectRef = "this specific person in the reference image";
                var posInfo = positionInfo.Value;
                prompt = $"Create an isolated image of a character based on the attached picture which contains multiple people. CRITICAL: Focus on the person described as: {posInfo.Description}. " +
                        $"Preserve exact facial identity from {subjectRef}, keeping the same facial structure, proportions, and skin tone. " +
                        "Use their current clothing as an inspiration to dress them in an outfit that fits the game's genre and their character description, Face should be exactly the same as in the reference image.\n";
            }
            else if (hasReferencePics)
            {
                // Single reference image - preserve identity from image
                string subjectRef = "the reference image";
                prompt = $"Create an isolated image of a character based on the attached picture. CRITICAL: " +
                        $"Preserve exact facial identity from {subjectRef}, keeping the same facial structure, proportions, and skin tone. " +
                        "Use their current clothing as an inspiration to dress them in an outfit that fits the game's genre and their character description, Face should be exactly the same as in the reference image.\n";
            }
            else
            {
                prompt = TextUtils.IsSet(characterName)
                    ? $"Create an isolated image of the character '{characterName}'.\n"
                    : "Create an isolated image of a character.\n";
            }

            // Add character description
            prompt += $"Description: {description}\n\n";
            prompt += $"Requirements:\n";

            if (TextUtils.IsSet(genre))
            {
                // The genre is run through the XML pretty-printer before it is quoted into the
                // prompt.
                prompt += $" - Reimagine them in a '{genre.ToStringPretty(0, SerializationType.XML)}' style.\n";
            }

            if (TextUtils.IsSet(visualStyle))
            {
                prompt += $" - Render the character in a '{visualStyle}' visual style. Apply this style only to the character's appearance and clothing, not as background decoration. It should be a fully white background only.\n";
            }

            prompt += " - CRITICAL: Draw exactly ONE character - never multiple characters, groups, or crowds.\n";
            // This asks for 1024x1024 in the prompt text, while the image delegate requests 512.
            // The text only guides the model.
            prompt += " - Generate a 1024x1024 square image so no part of the body is cut off.\n";
            // The pose rules (T-pose, empty hands, no loose cloth) are there to suit the rigging
            // step that follows.
            prompt += " - Create a full-body image with arms straight out to the sides and perpendicular to the ground, palms facing downward, feet flat on the ground, nothing in hands, and no droopy cloth like robes or capes.\n";
            prompt += " - Make sure the character is facing forward toward the camera, not backward.\n";
            prompt += " - Give them a neutral facial expression.\n";
            prompt += " - IMPORTANT: If the character is human or humanoid, they should wear shoes, boots, or other outfit-appropriate footwear. Non-humanoid animals and creatures can have natural bare paws/feet/hooves.\n";
            prompt += " - IMPORTANT: Feet must be shoulder-width apart with a clearly visible gap between the legs. Legs and feet should never touch or overlap.\n";
            prompt += " - Use a pure solid white background only.  Do not render any shadows or background objects at all. Don't render any floating parts, just the character.";

            return prompt;
        }
    }
}
