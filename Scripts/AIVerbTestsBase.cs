/*
 * Shared fixtures for the verb tests: fixed name lists, a mock game definition built from those
 * lists, and console helpers for assertions and pass/fail counts. SetupMockGameState saves the
 * current static AIGameDefinition.CurrentGame and replaces it through reflection.
 * RestoreMockGameState writes the saved reference back, so it must run after setup. Called first,
 * it writes back the field's default null.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using AILib;
using PelnoRo;

public static class AIVerbTestsBase
{
    /// <summary>
    /// Object names that become story objects in the mock game and are quoted in prompts as the
    /// valid targets.
    /// </summary>
    public static readonly List<string> MockValidObjects = new List<string>
        { "player", "wooden_table", "red_chair", "golden_sword", "health_potion", "treasure_chest" };
    public static readonly List<string> MockValidCharacters = new List<string>
        { "guard", "merchant", "wizard" };
    /// <summary>
    /// A subset of MockValidObjects; membership here is what marks an object as able to go in
    /// inventories.
    /// </summary>
    public static readonly List<string> MockValidItems = new List<string>
        { "golden_sword", "health_potion" };

    private static AIGameDefinition originalGameDef;

    public static void SetupMockGameState()
    {
        originalGameDef = AIGameDefinition.CurrentGame;

        var mockGame = new AIGameDefinition();
        foreach (var obj in MockValidObjects)
        {
            // CanBeInInventories comes from list membership: "golden_sword" gets true and
            // "wooden_table" gets false.
            mockGame.SetElement(obj, new AIElement
            {
                Story = new AIStoryObject { CanBeInInventories = MockValidItems.Contains(obj) },
            });
        }
        foreach (var character in MockValidCharacters)
        {
            // Characters get an NPC story plus a visual character, which sets them apart from the
            // plain objects above.
            mockGame.SetElement(character, new AIElement
            {
                Story = new AIStoryCharacterNPC(),
                Visual = new AIVisualCharacter(),
            });
        }

        // The property is assigned through reflection rather than directly; the null-conditional
        // call below silently skips the assignment if no public static property with that name is
        // found.
        var prop = typeof(AIGameDefinition).GetProperty("CurrentGame",
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
        // The target is null because CurrentGame is static.
        prop?.SetValue(null, mockGame);
    }

    public static void RestoreMockGameState()
    {
        var prop = typeof(AIGameDefinition).GetProperty("CurrentGame",
            System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
        prop?.SetValue(null, originalGameDef);
    }

    public static void LogTestHeader(string title)
    {
        // The bar is six wider than the title to match the three spaces on each side of the middle
        // line; a 10-character title gives 16 bars.
        var topLine = new string('═', title.Length + 6);
        UnityEngine.Debug.Log($"<color=cyan>╔{topLine}╗</color>");
        UnityEngine.Debug.Log($"<color=cyan>║   {title}   ║</color>");
        UnityEngine.Debug.Log($"<color=cyan>╚{topLine}╝</color>");
    }

    public static void LogTestResults(int passed, int failed)
    {
        UnityEngine.Debug.Log("\n<color=cyan>═══════════════════════════════════════════════</color>");
        if (failed == 0)
        {
            // failed is 0 here, so the total shown equals passed.
            UnityEngine.Debug.Log($"<color=green>✓ ALL TESTS PASSED ({passed}/{passed + failed})</color>");
        }
        else
        {
            UnityEngine.Debug.Log($"<color=red>✗ SOME TESTS FAILED ({passed} passed, {failed} failed)</color>");
        }
        UnityEngine.Debug.Log("<color=cyan>═══════════════════════════════════════════════</color>\n");
    }

    /// <summary>
    /// Throws so that each test's catch block turns a failed check into a LogFail call.
    /// </summary>
    public static void Assert(bool condition, string message)
    {
        if (!condition)
            throw new Exception($"Assertion failed: {message}");
    }

    /// <summary>
    /// The counter is passed by ref so the caller's own static field is incremented.
    /// </summary>
    public static void LogPass(string testName, ref int passCount)
    {
        UnityEngine.Debug.Log($"<color=green>✓ {testName} passed</color>");
        passCount++;
    }

    public static void LogFail(string testName, Exception ex, ref int failCount)
    {
        UnityEngine.Debug.LogError($"<color=red>✗ {testName} failed: {ex.Message}</color>");
        failCount++;
    }
}
