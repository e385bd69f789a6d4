/*
 * Runs a live Play Mode check of how object-reference tool arguments behave when a language model
 * sends mistyped or unknown IDs. The check swaps in a mock game definition built from a fixed list
 * of valid IDs, registers five mock tools and refreshes the model session. It then sends eleven
 * forced tool-call prompts in sequence. Each mock tool records its call into a shared results
 * dictionary, which the waiting code polls, logs and clears between tests. A finally block
 * unregisters the tools and restores the saved game definition even if a test step throws.
 */
using LanriNia;
using AIGame;
using Cysharp.Threading.Tasks;
using PelnoRo.Core.AILib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using UnityEngine;

namespace AILib.Testing
{
    /// <summary>
    /// Integration test for PelnoRoObjRef and AILeadRef fuzzy matching validation in the AI function calling pipeline.
    /// Tests that validation errors are properly detected, retried, and resolved with typo correction.
    /// 
    /// Key things to test:
    /// - Actions work normally with valid IDs (existing functionality preserved)
    /// - PelnoRoObjRef auto-corrects wrong object references to closest matching ID
    /// - AILeadRef auto-corrects wrong lead references to closest matching lead ID
    /// - Scenarios with pairs and lists of references handle events properly
    /// - The system falls back to keeping the original ID when no good match is found
    /// </summary>
    public static class PelnoRoObjRefValidatorTest
    {
        #region Test State Management
        
        /// <summary>
        /// The only IDs placed into the mock game; the prompts' misspelled IDs are judged against
        /// this list. Filled once by the static constructor.
        /// </summary>
        private static List<string> mockValidObjects;
        /// <summary>
        /// Keyed by action name, so a second call to the same action within one test updates the
        /// existing entry instead of adding a new one.
        /// </summary>
        private static Dictionary<string, TestActionResult> actionResults;
        /// <summary>
        /// Disposable handles returned by RegisterTool, kept so cleanup can dispose each one after
        /// the run.
        /// </summary>
        private static List<IDisposable> toolRegistrations;
        /// <summary>
        /// Holds the real CurrentGame between SetupMockGameState and CleanupMockGameState; it is
        /// overwritten on every run.
        /// </summary>
        private static AIGameDefinition originalGameDef;
        #endregion
        
        #region Entry Points
        /// <summary>
        /// Returns right away: the async run is started with Forget, so callers get no task to
        /// await, and the results appear only in the Unity console.
        /// </summary>
        public static void RunTests()
        {
            Debug.Log($"<color=cyan>===== Starting Validated Reference Integration Tests =====</color>");
            Debug.Log($"<color=cyan>Testing: PelnoRoObjRef and AILeadRef validation</color>");
            RunIntegrationTestsAsync().Forget();
        }
        
        /// <summary>
        /// Ordering matters here: wait for the manager and model, then mock the state, then
        /// register tools, then update the session, then run the tests, and finally clean up.
        /// </summary>
        private static async UniTaskVoid RunIntegrationTestsAsync()
        {
            // Check if we're in play mode
            if (!Application.isPlaying)
            {
                Debug.LogError($"<color=red>❌ Tests can only run in Play Mode!</color>\n<color=yellow>1. Enter Play Mode in Unity\n2. Wait for the game to load\n3. Then run: Tools → AI → Run PelnoRoObjRef Validator Tests</color>");
                return;
            }
            
            // Wait for AIManager initialization
            float timeout = 30f;
            // Time.time is scaled game time, so the 30 second limit counts game seconds. It is
            // checked about every 100 ms.
            float startTime = Time.time;
            // Both the manager instance and its GameplayLLM must exist before the connection flag
            // can be read in the next loop.
            while (AIManager.Obj == null || AIManager.Obj.GameplayLLM == null)
            {
                if (Time.time - startTime > timeout)
                {
                    Debug.LogError($"<color=red>❌ Timeout waiting for AIManager!</color>\n<color=yellow>Make sure you're in a scene with AIManager (like the main game scene)</color>");
                    return;
                }
                await UniTask.Delay(100);
            }
            
            // Wait for connection
            startTime = Time.time;
            // The timer restarts here, so the connection wait gets its own full 30 seconds apart
            // from the manager wait.
            while (!AIManager.Obj.GameplayLLM.IsConnected)
            {
                if (Time.time - startTime > timeout)
                {
                    Debug.LogError($"<color=red>❌ Timeout waiting for OpenAI connection!</color>\n<color=yellow>Check your internet connection and API credentials</color>");
                    return;
                }
                await UniTask.Delay(100);
            }
            
            Debug.Log($"<color=lime>✅ AIManager and OpenAI RealTime Client ready</color>");
            
            // The same client is used for registration, the session update and every test prompt.
            var client = AIManager.Obj.GameplayLLM;
            
            // Initialize test state
            actionResults.Clear();
            
            // Setup mock game state for validation
            SetupMockGameState();
            
            // The mock game is set up before this try, but it is still restored in the finally
            // block. An exception during registration or a test therefore still leaves the real
            // game definition in place.
            try
            {
                // Register our test tools
                RegisterTestTools(client);
                
                // Update session with new tools
                await client.UpdateSession();
                Debug.Log($"<color=lime>✅ Test tools registered and session updated</color>");
                
                // Run the AI integration tests
                await RunAIIntegrationTests(client);
                
                // Final summary
                Debug.Log($"\n<color=cyan>===== Integration Tests Complete! =====</color>");
                // Counts only the entries still in actionResults at this point. LogTestResult
                // removes each entry it reports, and several tests clear the dictionary.
                Debug.Log($"Total actions executed: {actionResults.Count}");
                Debug.Log($"Actions that required retry: {actionResults.Values.Count(r => r.WasRetry)}");
            }
            finally
            {
                // Cleanup
                UnregisterTestTools();
                CleanupMockGameState();
                Debug.Log($"<color=yellow>Test tools unregistered and mock state cleaned up</color>");
            }
        }
        #endregion
        
        #region Mock Game State
        /// <summary>
        /// Runs once, before the first use of the class, so the collections exist even when
        /// RunTests is the first call.
        /// </summary>
        static PelnoRoObjRefValidatorTest()
        {
            // Twelve IDs. Test prompts such as 'tabel', 'fake_chest' and 'golden_sord' are meant
            // to sit close to entries here, while 'xyz123' is meant to match none of them.
            mockValidObjects = new List<string>
            {
                "player", "wooden_table", "red_chair", "wooden_door",
                "ancient_key", "mysterious_book", "golden_sword", "health_potion",
                "magic_staff", "treasure_chest", "old_lamp", "silver_ring"
            };
            
            actionResults = new Dictionary<string, TestActionResult>();
            toolRegistrations = new List<IDisposable>();
        }

        /// <summary>
        /// Must run before the tests so reference arguments are checked against the mock elements
        /// and not the loaded game's elements.
        /// </summary>
        private static void SetupMockGameState()
        {
            // Store original game state
            originalGameDef = AIGameDefinition.CurrentGame;
            
            // Create mock game definition with valid objects
            var mockGame = new AIGameDefinition();
            
            // Add all valid objects to the elements dictionary
            foreach (var objId in mockValidObjects)
            {
                // Each element is an empty AIElement. Only the ID keys matter for these tests.
                mockGame.SetElement(objId, new AIElement());
            }
            
            // Temporarily replace the current game
            var property = typeof(AIGameDefinition).GetProperty("CurrentGame", 
                System.Reflection.BindingFlags.Static | 
                System.Reflection.BindingFlags.Public);
            // The property is set through reflection with a null target because it is static. If
            // GetProperty finds nothing, the null-conditional skips the assignment and the real
            // game stays active.
            property?.SetValue(null, mockGame);
        }

        /// <summary>
        /// Writes back whatever SetupMockGameState saved, including null if no game was current.
        /// </summary>
        private static void CleanupMockGameState()
        {
            // Restore original game state
            var property = typeof(AIGameDefinition).GetProperty("CurrentGame", 
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
            // Uses the same lookup as the setup, so restoring works only if the swap could be
            // done.
            property?.SetValue(null, originalGameDef);
        }
        #endregion
        
        #region Tool Registration
        /// <summary>
        /// Each delegate type is a different argument shape: a single reference, a pair, a List, a
        /// source with an array, and a Dictionary of references. This lets each test cover one
        /// container shape.
        /// </summary>
        private static void RegisterTestTools(ILLM client)
        {
            // Register action methods with different PelnoRoObjRef patterns
            toolRegistrations.Add(client.RegisterTool(new Action<PelnoRoObjRef>(MoveObject)));
            toolRegistrations.Add(client.RegisterTool(new Action<PelnoRoObjRef, PelnoRoObjRef>(TransferItem)));
            toolRegistrations.Add(client.RegisterTool(new Action<List<PelnoRoObjRef>>(ExamineObjects)));
            toolRegistrations.Add(client.RegisterTool(new Action<PelnoRoObjRef, PelnoRoObjRef[]>(CombineItems)));
            toolRegistrations.Add(client.RegisterTool(new Action<Dictionary<string, PelnoRoObjRef>>(ArrangeRoom)));
        }

        /// <summary>
        /// Called from the finally block, so tools registered before a failure are still disposed.
        /// </summary>
        private static void UnregisterTestTools()
        {
            foreach (var registration in toolRegistrations)
            {
                // The null-conditional tolerates a null handle returned by RegisterTool.
                registration?.Dispose();
            }
            // Clearing the list keeps a later run from disposing the same handles a second time.
            toolRegistrations.Clear();
        }
        #endregion

        #region AI Test Execution
        /// <summary>
        /// Tests run one after another. Each prompt is awaited, and the results are polled, before
        /// the next prompt is sent, so only one test's calls land in actionResults at a time.
        /// </summary>
        private static async UniTask RunAIIntegrationTests(ILLM client)
        {
            // Log valid objects once at the start
            var validList = string.Join(", ", mockValidObjects.Select(o => $"'{o}'"));
            Debug.Log($"<color=cyan>Valid objects for testing: {validList}</color>");
            
            Debug.Log($"<color=magenta>========== OBJECT REFERENCE TESTS ==========</color>\n");
            
            Debug.Log($"<color=green>=== Test 1: Single Invalid Object Reference (Typo) ===</color>\nAsking AI to move 'tabel' (typo of 'wooden_table')...");
            // The prompt forces a specific tool call with a chosen bad ID. AsUniTask turns the
            // returned task into a UniTask so WaitForFunctionCall can await it.
            var aiTask1 = client.GetToolCallsOnly(default(ContextMode),
                "You MUST call the MoveObject function with the object ID 'tabel'. Do not say anything, just call the function.",
                "Test 1: Single typo", AILogType.Test, null, 1024, null).AsUniTask();
            
            // The test number is used only in the log line that reports the result.
            await WaitForFunctionCall("MoveObject", aiTask1, 1);
            
            // Test 2: Transfer with one invalid ID in pair
            Debug.Log($"\n<color=green>=== Test 2: Transfer with One Invalid ID ===</color>\nAsking AI to transfer from 'player' to 'fake_chest' (should be 'treasure_chest')...");
            // Only the target is wrong here, so any correction should change the second recorded
            // ID while 'player' stays as it is.
            var aiTask2 = client.GetToolCallsOnly(default(ContextMode),
                "You MUST call the TransferItem function with source='player' and target='fake_chest'. Do not say anything, just call the function.",
                "Test 2: One invalid in pair", AILogType.Test, null, 1024, null).AsUniTask();
            
            await WaitForFunctionCall("TransferItem", aiTask2, 2);
            
            // Test 3: Function with list where only some are invalid
            Debug.Log($"\n<color=green>=== Test 3: List with Multiple Invalid IDs ===</color>\nAsking AI to examine 'chair' (invalid - should be 'red_chair'), 'tabel' (typo), and 'player'...");
            // The list mixes two bad IDs with one valid one, so the recorded list shows how each
            // element was handled.
            var aiTask3 = client.GetToolCallsOnly(default(ContextMode),
                "You MUST call the ExamineObjects function with a list containing exactly these three IDs: 'chair', 'tabel', 'player'. Do not say anything, just call the function.",
                "Test 3: Multiple invalid in list", AILogType.Test, null, 1024, null).AsUniTask();
            
            await WaitForFunctionCall("ExamineObjects", aiTask3, 3);
            
            // Test 4: Array with mixed validity
            Debug.Log($"\n<color=green>=== Test 4: Array with Typos ===</color>\nAsking AI to combine 'golden_sord' (typo) with array ['health_potion', 'magick_staff' (typo)]...");
            // The base item and an element of the array are both misspelled, covering a single
            // reference and an array together in one call.
            var aiTask4 = client.GetToolCallsOnly(default(ContextMode),
                "You MUST call the CombineItems function with baseItem='golden_sord' and items=['health_potion', 'magick_staff']. Do not say anything, just call the function.",
                "Test 4: Array with typos", AILogType.Test, null, 1024, null).AsUniTask();
            
            await WaitForFunctionCall("CombineItems", aiTask4, 4);
            
            // Test 5: Dictionary with some invalid values
            Debug.Log($"\n<color=green>=== Test 5: Dictionary with Mixed Validity ===</color>\nAsking AI to arrange room with mixed valid/invalid objects in dictionary...");
            // Only the dictionary values are references. The keys are plain position names.
            var aiTask5 = client.GetToolCallsOnly(default(ContextMode),
                "You MUST call the ArrangeRoom function with this exact dictionary: {\"center\": \"wooden_table\", \"corner\": \"fake_item\", \"wall\": \"old_lamp\"}. Do not say anything, just call the function.",
                "Test 5: Dictionary mixed", AILogType.Test, null, 1024, null).AsUniTask();
            
            await WaitForFunctionCall("ArrangeRoom", aiTask5, 5);
            
            // Test 6: Valid cases (should work first try) - also verify no correction
            Debug.Log($"\n<color=green>=== Test 6: All Valid IDs (No Retry Expected) ===</color>\nAsking AI to move 'player' (valid)...");
            // Clearing here drops any late calls left from earlier tests, so the MoveObject entry
            // in Test 6 starts fresh.
            actionResults.Clear(); // Reset for this test
            var aiTask6 = client.GetToolCallsOnly(default(ContextMode),
                "You MUST call the MoveObject function with the object 'player'. Do not say anything, just call the function.",
                "Test 6: All valid", AILogType.Test, null, 1024, null).AsUniTask();
            
            await WaitForFunctionCall("MoveObject", aiTask6, 6);
            
            // Test 7: Edge case - all invalid with no close matches
            Debug.Log($"\n<color=green>=== Test 7: No Close Matches ===</color>\nAsking AI to examine completely invalid IDs...");
            // With IDs like 'xyz123' that resemble no valid object, the recorded list shows what
            // is kept when no match is close.
            actionResults.Clear(); // Reset for this test
            var aiTask7 = client.GetToolCallsOnly(default(ContextMode),
                "You MUST call the ExamineObjects function with a list containing exactly: 'xyz123', 'abcdef', 'qwerty'. Do not say anything, just call the function.",
                "Test 7: No close matches", AILogType.Test, null, 1024, null).AsUniTask();
            
            await WaitForFunctionCall("ExamineObjects", aiTask7, 7);
            
            // === LEAD REFERENCE TESTS ===
            Debug.Log($"\n<color=magenta>========== LEAD REFERENCE TESTS ==========</color>\n");
            
            // Test 8: Single Invalid Lead Reference (Typo)
            Debug.Log($"<color=green>=== Test 8: Single Invalid Lead Reference (Typo) ===</color>\nAsking AI to complete 'find_ky' (typo of 'find_key')...");
            // The lead tests clear the results the same way before each prompt, so a retry flag
            // can't carry over from an earlier test.
            actionResults.Clear();
            var aiTask8 = client.GetToolCallsOnly(default(ContextMode),
                "You MUST call the CompleteLead function with the lead name 'find_ky'. Do not say anything, just call the function.",
                "Test 8: Lead typo", AILogType.Test, null, 1024, null).AsUniTask();
            
            await WaitForFunctionCall("CompleteLead", aiTask8, 8);
            
            // Test 9: Lead Update with Typo  
            Debug.Log($"\n<color=green>=== Test 9: Update Lead with Invalid Reference ===</color>\nAsking AI to update 'talk_to_gard' (typo of 'talk_to_guard')...");
            actionResults.Clear();
            var aiTask9 = client.GetToolCallsOnly(default(ContextMode),
                "You MUST call the UpdateLeadProgress function with leadName='talk_to_gard' and progress='Started conversation'. Do not say anything, just call the function.",
                "Test 9: Lead update typo", AILogType.Test, null, 1024, null).AsUniTask();
            
            await WaitForFunctionCall("UpdateLeadProgress", aiTask9, 9);
            
            // Test 10: Review Leads with Mixed Valid/Invalid
            Debug.Log($"\n<color=green>=== Test 10: Review Leads with Mixed Validity ===</color>\nAsking AI to review leads including invalid ones...");
            actionResults.Clear();
            var aiTask10 = client.GetToolCallsOnly(default(ContextMode),
                "You MUST call the ReviewLeads function with a list containing exactly: 'explore_castle', 'fake_lead', 'find_key'. Do not say anything, just call the function.",
                "Test 10: Mixed lead list", AILogType.Test, null, 1024, null).AsUniTask();
            
            await WaitForFunctionCall("ReviewLeads", aiTask10, 10);
            
            // Test 11: Valid Lead Reference (No Correction Expected)
            Debug.Log($"\n<color=green>=== Test 11: Valid Lead Reference (No Retry Expected) ===</color>\nAsking AI to complete 'solve_puzzle' (valid)...");
            actionResults.Clear();
            var aiTask11 = client.GetToolCallsOnly(default(ContextMode),
                "You MUST call the CompleteLead function with the lead name 'solve_puzzle'. Do not say anything, just call the function.",
                "Test 11: Valid lead", AILogType.Test, null, 1024, null).AsUniTask();
            
            await WaitForFunctionCall("CompleteLead", aiTask11, 11);
        }

        /// <summary>
        /// Waits for a specific function to be called and checks if retry occurred
        /// </summary>
        private static async UniTask WaitForFunctionCall(string functionName, UniTask aiTask, int testNumber)
        {
            // The model request must finish first. The tool handler may still run later, which is
            // why the polling follows.
            await aiTask;
            
            // Wait a bit for the action to complete
            float timeout = 30f;
            float startTime = Time.time;
            // Stops as soon as the named action has been recorded, or after about 30 game seconds.
            // Either way the result is logged next, so a timeout shows up as a "not called"
            // warning and does not throw.
            while (!actionResults.ContainsKey(functionName) && Time.time - startTime <= timeout)
            {
                await UniTask.Delay(100);
            }
            
            // Log the result
            LogTestResult(functionName, testNumber);
        }

        /// <summary>
        /// Reports the entry for the given action, if one was recorded, and then removes it.
        /// </summary>
        private static void LogTestResult(string functionName, int testNumber)
        {
            // A missing key means the tool was never invoked within the wait.
            if (actionResults.TryGetValue(functionName, out var result))
            {
                var retryStatus = result.WasRetry ? "<color=orange>RETRY OCCURRED ✅</color>" : "<color=lime>SUCCESS FIRST TRY ✅</color>";
                // The IDs are those from the most recent call, because RecordAction replaces the
                // list on each repeat call.
                var objectsStr = string.Join(", ", result.ObjectsInvolved);
                
                Debug.Log($"<color=white>Test {testNumber} Results: {result.ActionType} | Calls: {result.CallCount} | Objects: {objectsStr} | {retryStatus}</color>");
                // Removing the entry lets a later test that uses the same function name, such as
                // MoveObject in Test 6, start with no prior call count.
                actionResults.Remove(functionName); // Clean up for next test
            }
            else
            {
                // Logged as a warning and not an error, so the remaining tests still run.
                Debug.Log($"<color=yellow>⚠️ Test {testNumber}: Function '{functionName}' not called yet</color>");
            }
        }
        #endregion

        #region Mock Action Implementations
        /// <summary>
        /// The Description attributes on the method and its parameters are registered along with
        /// the delegate. They describe the tool to the model.
        /// </summary>
        [Description("Move an object to a new location")]
        private static void MoveObject([Description("The object to move")] PelnoRoObjRef target)
        {
            // Each mock tool only converts its references to strings and records them. None of
            // them changes any game state.
            RecordAction("MoveObject", new List<string> { (string)target });
        }

        [Description("Transfer an item between two objects")]
        private static void TransferItem([Description("The source object")] PelnoRoObjRef source,
                                       [Description("The target object")] PelnoRoObjRef target)
        {
            RecordAction("TransferItem", new List<string> { (string)source, (string)target });
        }

        [Description("Examine multiple objects")]
        private static void ExamineObjects([Description("List of objects to examine")] List<PelnoRoObjRef> objects)
        {
            // The order of the list is kept, so each recorded ID lines up with the ID the prompt
            // asked for.
            RecordAction("ExamineObjects", objects.Select(o => (string)o).ToList());
        }

        [Description("Combine items together")]
        private static void CombineItems([Description("The base item")] PelnoRoObjRef baseItem,
                                       [Description("Items to combine with the base")] PelnoRoObjRef[] items)
        {
            // The base item comes first, then the array items. For Test 4 the list would hold
            // three IDs: the base and the two array entries.
            var allItems = new List<string> { (string)baseItem };
            // The items are added in array order after the base.
            allItems.AddRange(items.Select(i => (string)i));
            RecordAction("CombineItems", allItems);
        }

        [Description("Arrange objects in a room by position")]
        private static void ArrangeRoom([Description("Dictionary of position names to objects")] Dictionary<string, PelnoRoObjRef> arrangement)
        {
            // Only the values are recorded. The position keys are dropped, so the log cannot show
            // which position held which object.
            RecordAction("ArrangeRoom", arrangement.Values.Select(v => (string)v).ToList());
        }

        /// <summary>
        /// Counts calls for each action name within one test. A repeat call is treated as a retry.
        /// </summary>
        private static void RecordAction(string actionType, List<string> objectIds)
        {
            // The first call for an action creates the entry with CallCount 1 and WasRetry false.
            if (!actionResults.ContainsKey(actionType))
            {
                actionResults[actionType] = new TestActionResult
                {
                    ActionType = actionType,
                    ObjectsInvolved = objectIds,
                    CallCount = 1,
                    WasRetry = false
                };
            }
            else
            {
                // Example: if MoveObject first runs with a bad ID and then with a fixed one, this
                // branch takes CallCount from 1 to 2 and sets WasRetry.
                var result = actionResults[actionType];
                result.CallCount++;
                result.WasRetry = true; // Second call indicates retry
                // Keeps only the latest call's IDs; the earlier list is discarded.
                result.ObjectsInvolved = objectIds; // Update with corrected objects
            }
        }
        #endregion
    }
}
