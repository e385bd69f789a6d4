using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AILib;
using Backend;
using Behaviour.NPC;
using UnityEngine;
using PelnoRo;
using Vector3 = UnityEngine.Vector3;
using Bounds = UnityEngine.Bounds;
using Color = UnityEngine.Color;
using PelnoRo.Models;
using Utils;
using Cysharp.Threading.Tasks;
using static LanriNia.GenerationTimingTracker;


namespace LanriNia
{
    /// <summary>
    /// Generates player and NPC character meshes from visual descriptions.
    /// Uses the high-quality multi-view image generation and cleaned mesh pipeline.
    /// </summary>
    public class CharacterGenerator : Singleton<CharacterGenerator>
    {
        // ============ PREFAB REFERENCES ============
        
        public GameObject PlayerPrefab;
        
        public GameObject NPCPrefab;


        // ============ GENERATION ============
        
        
        /// <summary>
        /// The 3-stage generation pipeline (image, multiview, mesh).
        /// </summary>
        public GenerationPipeline Pipeline { get; } = new GenerationPipeline();

        /// <summary>
        /// Track generated objects for cleanup
        /// </summary>
        public List<GameObject> GeneratedObjects { get; } = new();

        // ============ PUBLIC GENERATION METHODS ============

        /// <summary>
        /// Generate a single player character mesh and comprehensively configure it for gameplay.
        /// </summary>
        /// <param name="gamePrompt">Game configuration</param>
        /// <param name="character">Character visual definition to generate</param>
        /// <returns>Fully configured player character GameObject ready for gameplay</returns>
        public async UniTask<GameObject> GenerateSingleCharacter(
            GamePrompt gamePrompt, 
            AIVisualCharacter character)
        {
            // The tracker is disposed when the method exits, so timing covers both success and
            // failure paths.
            using var t = Track($"Character: {character.Name}", "Visuals");

            // Status is set before any await so observers see the character as in progress while
            // generation runs.
            character.GenerationStatus = VisualGenerationStatus.InProgress;
            
            try
            {
                var gameObject = await DoGenerateCharacter(gamePrompt, character);
                // A null result from generation is treated as failure rather than an exception;
                // only thrown errors reach the catch block.
                character.GenerationStatus = gameObject != null
                    ? VisualGenerationStatus.Completed
                    : VisualGenerationStatus.Failed;
                character.GeneratedObject = gameObject;
                
                // Track for cleanup
                if (gameObject != null)
                {
                    GeneratedObjects.Add(gameObject);
                }
                
                return gameObject;
            }
            catch (Exception ex)
            {
                character.GenerationStatus = VisualGenerationStatus.Failed;
                Debug.LogError($"[CharacterGenerator] GenerateSingleCharacter FAILED: '{character.Name}' - {ex.Message}\n{ex.StackTrace}");
                // Status is marked Failed and logged before rethrowing, so callers still see the
                // exception.
                throw;
            }
        }

        /// <summary>
        /// Load a character from a cached mesh file,
        /// bypassing image/multiview/cleanup stages.
        /// </summary>
        public async UniTask<GameObject> LoadCachedCharacter(GamePrompt gamePrompt, AIVisualCharacter character)
        {
            character.GenerationStatus = VisualGenerationStatus.InProgress;

            try
            {
                // The mesh must be fetched into the local cache first; GetLocalPath can still
                // return null if that did not produce a file.
                await DreamFile.EnsureCached(character.MeshPath);
                var localPath = DreamFile.GetLocalPath(character.MeshPath);
                if (localPath == null)
                {
                    Debug.LogError($"[CharacterGenerator] Cached mesh not found for '{character.Name}': {character.MeshPath}");
                    character.GenerationStatus = VisualGenerationStatus.Failed;
                    return null;
                }

                var meshObject = await MeshLoader.Do(
                    "Character", character.Name, "", localPath, true);
                if (meshObject == null)
                {
                    Debug.LogError($"[CharacterGenerator] MeshLoader failed for cached '{character.Name}': {MeshLoader.LastError}");
                    character.GenerationStatus = VisualGenerationStatus.Failed;
                    return null;
                }

                // Player status is decided by a case-insensitive match of NameID to the visual's
                // Name; a null character list means NPC.
                var isPlayer = gamePrompt.Characters?.Any(c =>
                    c.IsPlayer && string.Equals(c.NameID, character.Name, StringComparison.OrdinalIgnoreCase)) == true;

                // No mesh metadata is passed for cached meshes, since the generation stages that
                // produce it are skipped.
                var gameObject = await FinalizeCharacter(meshObject, character, null, isPlayer);

                character.GeneratedObject = gameObject;
                character.GenerationStatus = gameObject != null
                    ? VisualGenerationStatus.Completed
                    : VisualGenerationStatus.Failed;
                if (gameObject != null)
                {
                    GeneratedObjects.Add(gameObject);
                }
                return gameObject;
            }
            catch (Exception ex)
            {
                character.GenerationStatus = VisualGenerationStatus.Failed;
                Debug.LogError($"[CharacterGenerator] LoadCachedCharacter FAILED: '{character.Name}' - {ex.Message}\n{ex.StackTrace}");
                throw;
            }
        }


        // ============ INTERNAL GENERATION ============


        /// <summary>
        /// Internal method to perform actual character generation using the user's prompt.
        /// </summary>
        private async UniTask<GameObject> DoGenerateCharacter(
            GamePrompt gamePrompt,
            AIVisualCharacter character)
        {
            // The voice delegate stays null unless this is the player character and a buffered
            // voice recording exists.
            Func<string, Task<string>> materializeLeadVoice = null;
            var isPlayerChar = gamePrompt.Characters?.Any(c =>
                c.IsPlayer && string.Equals(c.NameID, character.Name, StringComparison.OrdinalIgnoreCase)) == true;
            if (isPlayerChar && PlayerVoiceCapture.Obj != null && PlayerVoiceCapture.Obj.HasBufferedVoice)
            {
                materializeLeadVoice = async charName => await PlayerVoiceCapture.Obj.MaterializeToFile(charName);
            }

            var result = await CharacterGenerationLogic.GenerateCharacter(
                Pipeline, gamePrompt, character, materializeLeadVoice);
            if (result == null)
                return null;

            var pipelineResult = result.PipelineResult;
            var meshObject = pipelineResult.GeneratedObj as GameObject;
            if (meshObject == null)
                return null;

            // Mesh bytes are dropped once the GameObject exists, since only the loaded object is
            // used from here on.
            pipelineResult.MeshBytes = null; // Free memory

            return await FinalizeCharacter(meshObject, character, result.MeshMetadata, result.IsPlayer);
        }


        // ============ PUBLIC UTILITIES ============

        /// <summary>
        /// Build enhanced prompt for character generation.
        /// </summary>
        public static string BuildCharacterPrompt(
            string description,
            string genre = null,
            string visualStyle = null,
            bool hasReferencePics = false,
            CharacterImageWithPosition? positionInfo = null,
            string characterName = null
        )
        {
            return CharacterGenerationLogic.BuildCharacterPrompt(
                description, genre, visualStyle, hasReferencePics, positionInfo, characterName);
        }

        /// <summary>
        /// Apply character scaling and collider configuration based on the visual's height.
        /// </summary>
        public static async UniTask ScaleAndConfigureCharacter(GameObject characterObject, SkinnedMeshRenderer skinnedRenderer, AIVisualCharacter visual)
        {
            // Initialize character with proper scaling and collider configuration

            // Wait for bounds calculation before using height/width
            await UniTask.Yield();

            // With no skinned renderer, bounds default to zero size and the fallback branches
            // below apply.
            var rendererBounds = skinnedRenderer?.GetTightBoundsWorld() ?? default;
            var originalHeight = rendererBounds.size.y;
            // Height is clamped to 0.5 to 4 units; a mesh 2 units tall with Height 1.8 gets a
            // uniform scale of 0.9.
            var targetHeight = Mathf.Clamp(visual.Height, 0.5f, 4f);
            // Meshes at or under 0.01 units tall are not divided by; the target height is used
            // directly as the scale.
            var appliedUniformScale = originalHeight > 0.01f ? targetHeight / originalHeight : targetHeight;
            characterObject.transform.localScale *= appliedUniformScale;

            // Bounds are re-read after scaling so the capsule sizes reflect the new world size.
            rendererBounds = skinnedRenderer?.GetTightBoundsWorld() ?? default;
            // World Y scale is floored at 0.0001 to avoid dividing by zero when converting back to
            // local units.
            var parentWorldScaleY = Mathf.Max(characterObject.transform.lossyScale.y, 0.0001f);
            // The renderer's topology can be completely inflated and offset here, so ONLY use it for the overall y height
            var localScaleCapsuleHeight = originalHeight > 0.01f ? Mathf.Max(0.1f, rendererBounds.size.y / parentWorldScaleY) : 1f;
            // Radius can be more performantly approximated independent of any screwed bound, as they will mostly all be the same person width
            var localScaleCapsuleRadius = originalHeight > 0.01f ? Mathf.Min(rendererBounds.size.x, rendererBounds.size.z) * ScaleRadiusMultiplier : ScaleRadiusMultiplier;

            // NavMeshAgent and CharacterController get the same height and radius so navigation
            // and collision agree.
            if (characterObject.TryGetComponent(out UnityEngine.AI.NavMeshAgent agent))
            {
                agent.height = localScaleCapsuleHeight;
                agent.radius = localScaleCapsuleRadius;
            }

            var cc = characterObject.GetOrAddComponent<CharacterController>();
            cc.height = localScaleCapsuleHeight;
            cc.radius = localScaleCapsuleRadius;
            // The center is raised by half the height so the capsule's bottom sits at the object's
            // origin.
            cc.center = new Vector3(0f, localScaleCapsuleHeight * 0.5f, 0f);
            // A slope limit of 0 and a tiny step offset keep the controller from climbing slopes
            // or steps on its own.
            cc.slopeLimit = 0f;
            cc.stepOffset = 0.01f;
            cc.skinWidth = 0.04f;
            cc.minMoveDistance = 0.001f;

            // This must run after the controller is sized, because the trigger copies its center,
            // height and radius.
            ConfigureInteractionCapsule(characterObject, cc);

            // Grounding runs last, after scale and colliders are final.
            await OffsetToGround(characterObject).Track($"OffsetToGround: {visual.Name}");
        }

        // Secondary capsule trigger used to detect interaction targets.
        // Slightly larger than the CC so we can catch entities the player is close to but not touching.
        private static void ConfigureInteractionCapsule(GameObject characterObject, CharacterController cc)
        {
            // An existing trigger capsule is reused so repeated calls do not stack colliders;
            // non-trigger capsules are left alone.
            var cap = characterObject.GetComponents<CapsuleCollider>().FirstOrDefault(c => c.isTrigger)
                      ?? characterObject.AddComponent<CapsuleCollider>();
            cap.isTrigger = true;
            // Direction 1 aligns the capsule along the Y axis, matching the CharacterController.
            cap.direction = 1;
            cap.center = cc.center; // Same pos in local space as the kinematic collider
            cap.height = cc.height;
            cap.radius = cc.radius * InteractionCapsuleRadiusMultiplier;
        }

        /// <summary>
        /// For example, a 0.6-unit-wide mesh gives a controller radius of 0.15.
        /// </summary>
        private const float ScaleRadiusMultiplier = 0.25f;
        
        // Slightly larger than the CC
        private const float InteractionCapsuleRadiusMultiplier = 2f;
        
        /// <summary>
        /// Inserts a centering parent, then rewrites each skinned renderer's local bounds to its
        /// posed world bounds so culling and later size queries use the visible shape.
        /// </summary>
        public static async UniTask OffsetToGround(GameObject characterObject)
        {
            // insert a new GameObject as a new parent of the mesh. This will make sure all of its bounds are centered
            characterObject.transform.InsertChildAndReparent("OffsetRoot", Vector3.zero);

            // Wait for bounds calculation before using height/width
            await UniTask.Yield();
            
            var rends = characterObject.GetComponentsInChildren<SkinnedMeshRenderer>();
            // Without skinned renderers there are no bounds to fix up.
            if (rends.Length == 0) return;
            
            // Evaluate the root bone at its current transform before computing bounds.
            // SkinnedMeshRenderer.bounds stays at the bind-pose footprint regardless of how
            // the animator drives the skeleton; sampling posed bounds asks the renderer to
            // refresh its vertex buffers against the current bone state, which gives us the
            // actual character silhouette the player sees.
            var animControlledCharacter = characterObject.GetComponentInChildren<Animator>();
            // The animator is only stepped when it has a controller, since Update on a bare
            // Animator has nothing to evaluate.
            if (animControlledCharacter != null && animControlledCharacter.runtimeAnimatorController != null)
                animControlledCharacter.Update(0f);

            foreach (var rend in rends)
            {
                var bounds = rend.GetTightBoundsWorld();
                // Bounds are stored relative to the root bone when present, because skinned
                // renderer bounds are expressed in that space.
                var anchor = rend.rootBone != null ? rend.rootBone : rend.transform;
                // The eight world corners are taken into the anchor's space, so a rotated or mirrored
                // anchor still gets a box that holds the whole shape.
                var localBounds = new Bounds(anchor.InverseTransformPoint(bounds.min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                    localBounds.Encapsulate(anchor.InverseTransformPoint(new Vector3(
                        (i & 1) == 0 ? bounds.min.x : bounds.max.x,
                        (i & 2) == 0 ? bounds.min.y : bounds.max.y,
                        (i & 4) == 0 ? bounds.min.z : bounds.max.z)));
                rend.localBounds = localBounds;
            }
        }
        
        /// <summary>
        /// Builds the final character from the player or NPC prefab, attaches the mesh, configures
        /// it, and activates it only after scaling.
        /// </summary>
        private async UniTask<GameObject> FinalizeCharacter(GameObject meshObject, AIVisualCharacter visual, AssetMetadata meshMetadata, bool isPlayer)
        {
            // Select prefab
            var prefab = isPlayer ? PlayerPrefab : NPCPrefab;
            
            // Create from prefab
            prefab.SetActive(false);
            // The prefab is deactivated first so the clone starts inactive and its components do
            // not initialize before setup is done.
            var root = Instantiate(prefab);
            
            // Parent the generated mesh to the prefab
            meshObject.transform.SetParent(root.transform, false);
            
            // Set layer
            UnityUtils.SetLayerRecursively(root, prefab.layer);
            
            // Tag and name
            if (isPlayer)
                root.tag = "Player";
            // The root takes the visual's name, which is also the key used for the player match.
            root.name = visual.Name;
            
            // Configure PelnoRoObj
            var pelnoRoObj = root.GetComponent<PelnoRoObj>();
            // The NPC and player prefabs are expected to carry a PelnoRoObj; a missing one
            // throws here.
            pelnoRoObj.AIVisual = visual;
            
            // Setup humanoid
            HumanoidUtility.SetupAsHuman(root);
            
            // Configure character light data
            var skinnedRenderer = root.GetComponentInChildren<SkinnedMeshRenderer>();

            // The shader is applied only when light data exists; an unparseable color falls back
            // to white.
            if (visual.LightData != null)
            {
                if (!ColorUtility.TryParseHtmlString(visual.LightData.Color, out var color))
                {
                    color = Color.white; // Fallback to white if parsing fails
                }
                skinnedRenderer.ApplyShader(visual.LightData.ShaderType, color);
            }
            
            // Apply scaling
            await ScaleAndConfigureCharacter(root, skinnedRenderer, visual);
            
            // Activation happens only after scaling and grounding finish, so components first run
            // with final colliders.
            root.SetActive(true);
            
            return root;
        }


        /// <summary>
        /// Upgrades an existing character to become the player character by destroying unnecessary components
        /// and restoring player-specific functionality.
        /// </summary>
        public static void UpgradeToPlayer(GameObject characterObj)
        {
            // Destroy NPC-specific components since this is now the player
            if (characterObj.TryGetComponent<NPCBehaviour>(out var npcBehaviour))
            {
                // DestroyImmediate removes the NPC components within this call, before the player
                // components are added below.
                DestroyImmediate(npcBehaviour);
            }

            if (characterObj.TryGetComponent<NPCJobController>(out var npcJobController))
            {
                DestroyImmediate(npcJobController);
            }

            if (characterObj.TryGetComponent<NPCConversationController>(out var npcConversationController))
            {
                DestroyImmediate(npcConversationController);
            }

            // Add player-specific components
            characterObj.GetOrAddComponent<DestinationMarker>();
            // GetOrAdd keeps this safe to call on an object that already has these components.
            characterObj.GetOrAddComponent<MicrophoneDetectionAnimator>();

            characterObj.tag = "Player";
        }
    }
}
