using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AILib;
using Backend;
using Cysharp.Threading.Tasks;
using PelnoRo;
using PelnoRo.Models;
using UnityEngine;

/// <summary>
/// Test harness for character generation prompting using existing LanriNia infrastructure.
/// Allows quick iteration on character image generation prompts without running the full game.
/// 
/// Usage:
/// 1. Attach to a GameObject in a scene
/// 2. Call RunTest() from a button or other script
/// </summary>
public class CharacterGenerationPromptTest : MonoBehaviour
{
    [Header("Test Configuration")]
    private string characterName = "Billy the Janitor";
    [TextArea(3, 10)] private string visualDescription = "A frazzled hair janitor, balding with thick glasses";
    private string gameFictionGenre = "Mystery";
    
    /// <summary>
    /// This points to an absolute local file; when it is missing the prompt falls back to the text
    /// description.
    /// </summary>
    private string picturePath = @"C:/Projects/PelnoRo/SourceExamples/DannyDevito.png";
    
    [Header("Output Settings")]
    private string outputRootFolder = "Test";
    private string outputSubfolder = "CharacterTest";
    
    [ContextMenu("Run Test")]
    public void RunTest()
    {
        RunTestAsync().Forget();
    }

    /// <summary>
    /// Static method for TestBed to call - creates a temporary GameObject with this script
    /// and runs the test, then cleans up.
    /// </summary>
    public static void RunTestFromTestbed()
    {
        // Try to find existing instance first
        CharacterGenerationPromptTest existingTest = FindFirstObjectByType<CharacterGenerationPromptTest>();
        
        if (existingTest != null)
        {
            existingTest.RunTest();
            return;
        }
        
        // Create temporary GameObject
        CreateAndRunTest();
    }
    
    /// <summary>
    /// Creates a temporary test object and runs the test.
    /// </summary>
    public static void CreateAndRunTest()
    {
        GameObject tempObj = new GameObject("CharacterGenTest_Temp");
        CharacterGenerationPromptTest test = tempObj.AddComponent<CharacterGenerationPromptTest>();
        // The temporary object removes itself only after the async run finishes, so destroying it
        // earlier would stop the cleanup.
        test.RunTestAndCleanup().Forget();
    }
    
    private async UniTaskVoid RunTestAndCleanup()
    {
        await RunTestAsync();
        Destroy(gameObject);
    }
    
    private async UniTask RunTestAsync()
    {
        // Wait for AI backend to be ready
        await AIManager.Init.WaitIfNotReady();

        Debug.Log($"<color=cyan>=== Character Generation Prompt Test ===</color>");
        Debug.Log($"<color=yellow>Character: {characterName}</color>");
        Debug.Log($"<color=yellow>Description: {visualDescription}</color>");
        Debug.Log($"<color=yellow>Genre: {gameFictionGenre}</color>");
        Debug.Log($"<color=yellow>Picture: {(string.IsNullOrEmpty(picturePath) ? "None" : picturePath)}</color>");

        // -------------------------------------------------
        // Load character picture if provided
        // -------------------------------------------------
        List<Texture2D> pics = new List<Texture2D>();
        if (!string.IsNullOrEmpty(picturePath) && System.IO.File.Exists(picturePath))
        {
            // The 2x2 size is a placeholder because LoadImage resizes the texture to the decoded
            // image.
            var texture = new Texture2D(2, 2);
            ImageConversion.LoadImage(texture, System.IO.File.ReadAllBytes(picturePath));
            pics.Add(texture);
            Debug.Log($"<color=green>Loaded picture from: {picturePath}</color>");
        }
        else if (!string.IsNullOrEmpty(picturePath))
        {
            Debug.LogWarning($"<color=orange>Picture path specified but file not found: {picturePath}</color>");
        }

        // -------------------------------------------------
        // Build the prompt using the actual game logic
        // This mirrors GameCharacterGen.BuildCharacterPrompt
        // -------------------------------------------------
        string finalPrompt = BuildCharacterPrompt(pics, visualDescription, gameFictionGenre);

        Debug.Log($"<color=cyan>=== Generated Prompt ===</color>");
        Debug.Log($"<color=white>{finalPrompt}</color>");

        // -------------------------------------------------
        // Generate Image using the game's generator
        // -------------------------------------------------
        
        
        Debug.Log($"<color=cyan>=== Calling Image Generator ===</color>");

        // Output path for generated character
        string outputPath = GamePersistenceUtils.BuildAssetPath(outputSubfolder, FileUtils.FileFriendlyName(characterName) + ".jpg");

        AssetMetadata metadata = AssetMetadataBuilder.BuildBase(
            assetPath: outputPath,
            assetName: characterName,
            mediaType: "Character",
            mediaCategory: MediaCategory.Character,
            category: "Character",  // Category for classification
            assetDescription: visualDescription,
            prompt: finalPrompt  // Genre is already baked into the prompt
        );
        
        metadata.imagePath = outputPath;
        metadata.quality = "512";  // Good quality for testing

        var generator = AISwitchboard.Obj.MeshInputImageGenerator;
        List<GeneratedImage> results = await generator.GenerateImages(
            inputImages: pics.Select(t => t.ToImageData()).ToList(),
            rootFolder: outputRootFolder,
            foldername: outputSubfolder,
            maxInputResolution: 512,
            outputData: null,
            prompt: metadata.prompt,
            assetName: metadata.assetName,
            assetPath: metadata.assetPath
        );

        if (results != null && results.Any())
        {
            Debug.Log($"<color=lime>✓ Image generated successfully!</color>");
            Debug.Log($"<color=lime>Path: {results.First().Path}</color>");
        }
        else
        {
            Debug.LogError($"<color=red>✗ Image generation failed - no result returned</color>");
        }
    }

    /// <summary>
    /// Builds the character generation prompt.
    /// Mirrors the logic in GameCharacterGen.BuildCharacterPrompt for consistency.
    /// </summary>
    private static string BuildCharacterPrompt(List<Texture2D> pics, string visualDescription, string gameFictionGenre)
    {
        string prompt = "";

        // When a picture is given, the visual description is left out entirely and the image
        // decides the look.
        bool hasPic = pics.Any();

        if (hasPic)
        {
            prompt +=
                "Create an isolated image of a character based on the attached picture. " +
                "Make sure the face and hair matches exactly, and clothes are similar but translated to the theme, with the same colors. " +
                "The rendering should be recognizable as the same person.\n";
        }
        else
        {
            prompt +=
                "Create an isolated image of a character matching this description: " +
                visualDescription + "\n";
        }

        prompt += "\nRequirements:\n";

        if (!string.IsNullOrEmpty(gameFictionGenre))
        {
            // An empty or null genre omits this line, and the fixed requirements below still
            // follow.
            prompt += $" - Reimagine them in a '{gameFictionGenre}' style.\n";
        }

        // The pose rules ask for arms straight out, palms down and no loose cloth.
        prompt +=
            " - Create a full-body image with arms straight out to the sides and perpendicular to the ground, " +
            "palms facing downward, feet flat on the ground, nothing in hands, and no droopy cloth like robes or capes.\n" +
            " - Make sure the character is facing forward toward the camera, not backward. " +
            "If the character is human or humanoid, include outfit-appropriate footwear. Non-humanoid animals and creatures can have natural bare paws/feet/hooves.\n" +
            " - Do not draw any floating accessories or surrounding objects, just the character alone.\n" +
            " - Give it a blank white background.\n";

        return prompt;
    }


}
