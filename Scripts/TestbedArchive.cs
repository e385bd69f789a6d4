/*
 * Exercises an AI request helper and a JSON schema builder against a set of nested response types,
 * and writes each result to the Unity console. DoIt first asks for an AIVisualRoom and then loads
 * a room image. It sends that image with a flat response type and then a deeply nested one, each
 * inside its own try/catch so that one failure still lets the later steps run. It then counts type
 * usage into a SchemaContext, builds and serializes schemas for both types, compares their lengths
 * and lists any $defs entries. Last, it round-trips a Vector3 through Json.NET.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using LanriNia;
using PelnoRo;
using PelnoRo.Core.AILib;
using Newtonsoft.Json;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;
using Utils;

public class TestbedArchive : MonoBehaviour
{
    private void Start()
    {
    }

    #region Test Classes

    // Test class with Vector3 fields to verify converter
    private class ImageAnalysisResponse
    {
        /// <summary>
        /// Nothing in this class enforces the 1-4 range in the description; the field holds
        /// whatever integer the response carries.
        /// </summary>
        [Description("The index of the image (1-4) that most likely shows the object's front side.")]
        public int IndexOfFront;

        /// <summary>
        /// The class declares two Vector3 fields, Size and Position, which is the repetition that
        /// the usage count and ShouldUseRef check in the third test inspect.
        /// </summary>
        [Description("The size of the object in meters.")]
        public Vector3 Size;

        [Description("The position of the object in meters.")]
        public Vector3 Position;
    }


    
    // Test enums with type-safe patterns
    private enum RoomType
    {
        /// <summary>
        /// Members take the implicit values 0 to 6 in declaration order, so reordering them changes
        /// the numbers behind each name.
        /// </summary>
        LivingRoom,
        Bedroom,
        Kitchen,
        Bathroom,
        Office,
        Dining,
        Hallway
    }

    private enum LightingType
    {
        Natural,
        Artificial,
        Mixed,
        None
    }

    private enum MaterialType
    {
        Wood,
        Metal,
        Plastic,
        Fabric,
        Glass,
        Leather,
        Stone,
        Ceramic
    }

    private enum ObjectType
    {
        Chair,
        Table,
        Sofa,
        Lamp,
        Decoration,
        Storage,
        Electronics,
        Other
    }

    private enum Condition
    {
        Excellent,
        Good,
        Fair,
        Poor,
        Damaged
    }

    private enum JobType
    {
        FullTime,
        PartTime,
        Freelance,
        Contract,
        Internship
    }

    // Complex nested classes with rich descriptions and enums
    private class ObjectMaterial
    {
        [Description("The primary material of this part")]
        public MaterialType PrimaryMaterial;

        /// <summary>
        /// The member is nullable and marked NotRequired, so an object with a single material can
        /// leave it null.
        /// </summary>
        [Description("Secondary material if mixed materials")]
        [NotRequired]
        public MaterialType? SecondaryMaterial;

        [Description("Color description")]
        public string Color;

        [Description("Texture description (smooth, rough, glossy, etc.)")]
        public string Texture;

        [Description("Estimated age in years")]
        public int EstimatedAge;
    }

    private class RoomEnvironment
    {
        [Description("Type of room this appears to be")]
        public RoomType RoomType;

        [Description("Approximate room dimensions in meters")]
        public Vector3 RoomDimensions;

        [Description("Lighting conditions")]
        public LightingType Lighting;

        /// <summary>
        /// The 0-100 bound comes only from the description; an int field accepts any value.
        /// </summary>
        [Description("Overall lighting brightness from 0-100")]
        public int BrightnessLevel;

        [Description("Wall color or material description")]
        public string WallDescription;

        [Description("Floor material and color")]
        public string FloorDescription;
    }

    private class DetectedObject
    {
        /// <summary>
        /// JobType appears here, in SpatialRelationship and twice in ComplexRoomAnalysis, so this
        /// enum recurs across the complex type graph that the third test builds a schema for.
        /// </summary>
        public JobType JobType;

        [Description("Type of object detected")]
        public ObjectType ObjectType;

        [Description("Specific name or description")]
        public string Name;

        [Description("Position in the room")]
        public Vector3 Position;

        [Description("Size/dimensions of the object")]
        public Vector3 Size;

        [Description("Rotation/orientation in degrees")]
        public Vector3 Rotation;

        /// <summary>
        /// Each detected object nests its own list of ObjectMaterial; the logging loop in DoIt
        /// reads Materials.Count for every object.
        /// </summary>
        [Description("Materials that make up this object")]
        public List<ObjectMaterial> Materials;

        [Description("Overall condition assessment")]
        public Condition Condition;

        [Description("Estimated monetary value in USD")]
        public float EstimatedValue;

        [Description("Confidence in this detection from 0-100")]
        public int DetectionConfidence;

        [Description("Notable features or details")]
        public List<string> NotableFeatures;

        [Description("Whether this object appears to be functional")]
        public bool IsFunctional;
    }

    private class SpatialRelationship
    {
        public JobType JobType;

        [Description("Name of the first object")]
        public string Object1Name;

        [Description("Name of the second object")]
        public string Object2Name;

        [Description("Relationship description (on, under, next to, etc.)")]
        public string RelationshipType;

        [Description("Distance between objects in meters")]
        public float Distance;

        [Description("Confidence in this relationship from 0-100")]
        public int Confidence;
    }

    /// <summary>
    /// Top-level response type. It reaches RoomEnvironment, DetectedObject (both in a list and as a
    /// single field), SpatialRelationship and several enums, so some types appear more than once in
    /// its graph.
    /// </summary>
    private class ComplexRoomAnalysis
    {
        public JobType JobType;

        public JobType JobType2;

        [Description("Overall room environment details")]
        public RoomEnvironment Environment;

        [Description("All objects detected in the room")]
        public List<DetectedObject> Objects;

        /// <summary>
        /// MainObject reuses the DetectedObject type already used by the Objects list, giving that
        /// type a second place in the graph.
        /// </summary>
        public DetectedObject MainObject;

        [Description("Spatial relationships between objects")]
        public List<SpatialRelationship> Relationships;

        /// <summary>
        /// TotalObjectCount is a separate value from Objects.Count; the log below prints this
        /// field, not the length of the list.
        /// </summary>
        [Description("Total number of objects detected")]
        public int TotalObjectCount;

        [Description("Most valuable object detected")]
        public string MostValuableObject;

        [Description("Total estimated room value in USD")]
        public float TotalRoomValue;

        [Description("Room cleanliness score from 0-100")]
        public int CleanlinessScore;

        [Description("Room organization score from 0-100")]
        public int OrganizationScore;

        [Description("Suggested improvements or observations")]
        public List<string> Suggestions;

        [Description("Overall room style description")]
        public string StyleDescription;

        [Description("Predominant colors in the room")]
        public List<string> PredominantColors;

        [Description("Estimated time period/era of furniture")]
        public string EstimatedEra;
    }

    #endregion

    #region Main Test

    /// <summary>
    /// Each request is awaited in turn, so a request starts only after the one before it has
    /// completed.
    /// </summary>
    private async void DoIt()
    {
        // This first request has no try/catch, so an exception here leaves the method before the
        // image is loaded or any later test runs.
        var schemaRes = await Singleton<AIManager>.Obj.LLM.Get<AIVisualRoom>(
            "Fill with an imaginary room.", "Testbed:Room", AILogType.All);
        Debug.Log(schemaRes.ToStringPretty());
        var roomImage = ImageProcessingUtils.LoadTextureFromPath(
            @"C:\Projects\PelnoRo\SourceExamples\LivingRoom (2).jpg");
        // Returning here also skips the schema and Vector3 tests, even though those steps do not
        // use the image.
        if (roomImage == null)
        {
            Debug.LogError("Could not load room image for testing");
            return;
        }

        Debug.Log("=== Testing Complex Schema Optimization ===");

        // Test 1: Simple schema
        Debug.Log("\n--- Test 1: Simple ImageAnalysisResponse ---");
        try
        {
            // The texture is wrapped in a one-element array through ToImageData and passed along
            // with the prompt, a tag string and the log type.
            var response = await Singleton<AIManager>.Obj.LLM.Get<ImageAnalysisResponse>(
                "Analyze this furniture piece. Estimate size and position.",
                "Testbed:SimpleImage",
                AILogType.All,
                new[] { roomImage.ToImageData() }
                );
            Debug.Log($"✅ Simple test passed: {response.ToStringPretty()}");
        }
        catch (Exception ex)
        {
            Debug.LogError($"❌ Simple test failed: {ex.Message}");
        }

        // Test 2: Complex schema (should benefit from optimization)
        Debug.Log("\n--- Test 2: Complex Room Analysis ---");
        try
        {
            // The verbatim spaces after the line break become part of the prompt text.
            var complexPrompt
                = "Perform a comprehensive analysis of this room image. Identify all objects, their materials, spatial relationships, and provide detailed assessments. \r\n"
                  + "                Be thorough and realistic with estimates. Include at least 3-5 objects with detailed material analysis for each.";

            // The same loaded image goes with this request, so the two tests differ only in prompt
            // and response type.
            var complexResponse = await Singleton<AIManager>.Obj.LLM.Get<ComplexRoomAnalysis>(
                complexPrompt, "Testbed:ComplexRoom", AILogType.All, new[] { roomImage.ToImageData() });
            
            Debug.Log($"✅ Complex test passed!");
            // Any exception raised while reading the response, including through its nested
            // members, falls to the catch below, which logs only the message.
            Debug.Log($"📊 Room Type: {complexResponse.Environment.RoomType}");
            Debug.Log($"📊 Objects Found: {complexResponse.TotalObjectCount}");
            // The leading dollar sign is literal text and F2 keeps two decimals, so 1234.5 is
            // printed as $1234.50.
            Debug.Log($"📊 Total Value: ${complexResponse.TotalRoomValue:F2}");
            Debug.Log($"📊 Style: {complexResponse.StyleDescription}");

            // Log some details
            foreach (var obj in complexResponse.Objects)
            {
                Debug.Log(
                    $"  🪑 {obj.Name} ({obj.ObjectType}) - ${obj.EstimatedValue:F2} - {obj.Materials.Count} materials");
            }
            Debug.Log($"Full response: {complexResponse.ToStringPretty()}");
        }
        catch (Exception ex)
        {
            Debug.LogError($"❌ Complex test failed: {ex.Message}");
        }

        // Test 3: Schema comparison
        Debug.Log("\n=== Schema Optimization Comparison ===");


        Debug.Log("--- Debugging Simple Schema Refs ---");
        // A fresh context means the counts reflect only ImageAnalysisResponse and nothing left
        // over from another build.
        var simpleContext = new SchemaContext();
        // CountTypeUsage fills simpleContext.TypeUsageCount, which the loop below prints by each
        // type's short Name.
        JsonSchemaBuilder.CountTypeUsage(new[] { typeof(ImageAnalysisResponse) }, simpleContext);

        Debug.Log($"Type usage counts:");
        foreach (var kvp in simpleContext.TypeUsageCount)
        {
            Debug.Log($"  {kvp.Key.Name}: {kvp.Value} times");
        }

        Debug.Log($"Vector3 should use ref: {simpleContext.ShouldUseRef(typeof(Vector3))}");
        Debug.Log($"Context EnableRefs: {simpleContext.EnableRefs}");

        // Manually test schema generation
        var manualSchema = JsonUtils.SerializeForAI(JsonSchemaBuilder.BuildTypeSchema(
            typeof(ImageAnalysisResponse), null, simpleContext, true, false, false));
        // These are plain substring checks on the serialized text, so "$ref" or "$defs" anywhere
        // in the string counts as a match.
        Debug.Log($"Manual schema has refs: {manualSchema.Contains("$ref")}");
        Debug.Log($"Manual schema has defs: {manualSchema.Contains("$defs")}");

        // Continue with existing comparison...
        var originalSimpleSchema = JsonSchemaBuilder.BuildTypeSchema(typeof(ImageAnalysisResponse));
        var optimizedComplexSchema = JsonSchemaBuilder.BuildTypeSchema(typeof(ComplexRoomAnalysis));

        string simpleJson = JsonUtils.SerializeForAI(originalSimpleSchema);
        string complexJson = JsonUtils.SerializeForAI(optimizedComplexSchema);

        Debug.Log($"📈 Simple schema: {simpleJson.Length:N0} characters");
        Debug.Log($"📈 Complex schema: {complexJson.Length:N0} characters");

        // Show some reusable definitions from complex schema
        if (optimizedComplexSchema is Dictionary<string, object> schemaDict && schemaDict.ContainsKey("$defs"))
        {
            var defs = (Dictionary<string, object>)schemaDict["$defs"];
            Debug.Log($"📈 Reusable definitions: {defs.Count}");
            foreach (var defName in defs.Keys)
            {
                Debug.Log($"  - {defName}");
            }
        }

        Debug.Log("\n--- Sample of Complex Schema (first 1000 chars) ---");
        // Math.Min keeps Substring in range for schemas under 1000 characters, and the "..." is
        // appended either way.
        Debug.Log(complexJson.Substring(0, Math.Min(1000, complexJson.Length)) + "...");

      
        // Test Vector3 serialization
        Debug.Log("\n--- Vector3 Serialization Test ---");
        var vector3 = new Vector3(1.5f, 2.0f, 3.7f);
        // Round-trips (1.5, 2.0, 3.7) through JsonConvert with whatever global settings are in
        // effect; the two logs together show whether Vector3 is written and read back
        // consistently.
        var serialized = JsonConvert.SerializeObject(vector3);
        Debug.Log($"Vector3 serializes as: {serialized}");
        
        var deserialized = JsonConvert.DeserializeObject<Vector3>(serialized);
        Debug.Log($"Deserialized back to: {deserialized}");
        
    }

    #endregion
}
