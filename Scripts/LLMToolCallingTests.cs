/*
 * Exercises tool registration and tool calling on an ILLM client. The private tool methods at the
 * bottom are wrapped in Action delegates and registered. When the model calls a tool, the method
 * appends its name to toolInvocations and stores its arguments in the last* fields, which the
 * tests then assert on. Each calling test clears the tracking it reads, sets instructions with
 * UpdateSession, calls GetToolCallsOnly with ContextMode.WithContext, and disposes its
 * registration in a finally block so that no tool stays registered into the next test.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using AILib;
using Cysharp.Threading.Tasks;
using PelnoRo;

/// <summary>
///     Tool calling tests for LLM backends that support function calling.
///     Tests RegisterTool, GetToolCallsOnly, and UpdateSession methods.
/// </summary>
public static class LLMToolCallingTests
{
    // Track tool invocations for verification
    private static readonly List<string> toolInvocations = new();
    /// <summary>
    /// These hold the argument values captured by the tool methods. Each calling test nulls or
    /// presets the ones it checks, so a value left over from an earlier test cannot satisfy its
    /// assertion.
    /// </summary>
    private static string lastGreeting;
    private static int lastNumber;
    private static string lastCategory;
    private static string lastValue;

    public static async UniTask Run(string llmName, ILLM client, StringBuilder summary)
    {
        LLMTestBase.LogSection(summary, "Tool Calling");
        
        // Reset invocation tracking
        toolInvocations.Clear();
        // The fields are static and survive between runs on different clients, which is why Run
        // clears them first.
        lastGreeting = null;
        lastNumber = 0;
        lastCategory = null;
        lastValue = null;

        // Test 1: Simple Action tool with single string parameter
        await LLMTestBase.RunTest(summary, "RegisterTool_Basic", async () =>
        {
            // This test only registers: the returned handle is checked for null and disposed at
            // once, with no model call, so the tool is never invoked.
            var actionTool = new System.Action<string>(SimpleGreeting);
            var registration = client.RegisterTool(actionTool);
            LLMTestBase.Assert(registration != null, "RegisterTool should return IDisposable");
            registration.Dispose();
            await UniTask.CompletedTask;
        });

        // Test 2: Action with multiple parameters
        await LLMTestBase.RunTest(summary, "RegisterTool_MultipleParams", async () =>
        {
            // MultiParamTool is registered only here, to check that a string-plus-int signature is
            // accepted. No test asks the model to call it.
            var actionTool = new System.Action<string, int>(MultiParamTool);
            var registration = client.RegisterTool(actionTool);
            LLMTestBase.Assert(registration != null, "RegisterTool should return IDisposable for multi-param tool");
            registration.Dispose();
            await UniTask.CompletedTask;
        });

        // Test 3: Register and unregister tool using UnregisterTool
        await LLMTestBase.RunTest(summary, "UnregisterTool", async () =>
        {
            var actionTool = new System.Action<string>(SimpleGreeting);
            var registration = client.RegisterTool(actionTool);
            // Unregisters by passing the same delegate instance given to RegisterTool, then also
            // disposes the handle. The test passes if neither call throws.
            client.UnregisterTool(actionTool);
            registration.Dispose(); // Should be safe to dispose after unregister
            await UniTask.CompletedTask;
        });

        // Test 4: UpdateSession with system instructions
        await LLMTestBase.RunTest(summary, "UpdateSession", async () =>
        {
            // The test passes as long as UpdateSession completes without throwing. Nothing about
            // the session is read back.
            await client.UpdateSession("You are a helpful assistant for testing.");
            // Should complete without error
        });

        // Test 5: GetToolCallsOnly with registered tool - single tool call
        await LLMTestBase.RunTest(summary, "GetToolCallsOnly_SingleTool", async () =>
        {
            toolInvocations.Clear();
            lastGreeting = null;
            
            var actionTool = new System.Action<string>(SimpleGreeting);
            var registration = client.RegisterTool(actionTool);
            
            try
            {
                // Instructions are set before the request so that the model is told to answer with
                // the tool call. The assertions then check both that the tool ran and that it
                // received a non-empty message.
                await client.UpdateSession("You must call the SimpleGreeting tool with the greeting message. Always call the tool.");
                
                // Request that the LLM call the tool
                await client.GetToolCallsOnly(ContextMode.WithContext,
                    "Say hello to the user by calling SimpleGreeting with 'Hello there!'",
                    llmName + ":SingleTool", AILogType.Trace);
                
                LLMTestBase.Assert(toolInvocations.Contains("SimpleGreeting"), 
                    $"SimpleGreeting tool was not called. Invocations: {string.Join(", ", toolInvocations)}");
                LLMTestBase.Assert(!string.IsNullOrEmpty(lastGreeting), "Greeting parameter was not set");
            }
            finally
            {
                // The null-conditional keeps a null registration from throwing a
                // NullReferenceException here, which would replace the assertion's exception.
                registration?.Dispose();
            }
        });

        // Test 6: GetToolCallsOnly with multiple parameter tool
        await LLMTestBase.RunTest(summary, "GetToolCallsOnly_WithParameters", async () =>
        {
            toolInvocations.Clear();
            lastCategory = null;
            lastValue = null;
            
            var actionTool = new System.Action<string, string>(CategoryValueTool);
            var registration = client.RegisterTool(actionTool);
            
            try
            {
                await client.UpdateSession("You must call the CategoryValueTool with the category and value provided. Always call the tool.");
                
                await client.GetToolCallsOnly(ContextMode.WithContext,
                    "Store category 'color' with value 'blue' using CategoryValueTool.",
                    llmName + ":WithParams", AILogType.Trace);
                
                LLMTestBase.Assert(toolInvocations.Contains("CategoryValueTool"), 
                    $"CategoryValueTool was not called. Invocations: {string.Join(", ", toolInvocations)}");
                // The captured strings are lower-cased before comparison, so "Color" and "Blue"
                // pass. If the tool was never called, the fields stay null and the checks fail.
                LLMTestBase.Assert(lastCategory?.ToLower() == "color", 
                    $"Expected category 'color', got '{lastCategory}'");
                LLMTestBase.Assert(lastValue?.ToLower() == "blue", 
                    $"Expected value 'blue', got '{lastValue}'");
            }
            finally
            {
                registration?.Dispose();
            }
        });

        // Test 7: GetToolCallsOnly with numeric parameter
        await LLMTestBase.RunTest(summary, "GetToolCallsOnly_NumericParam", async () =>
        {
            toolInvocations.Clear();
            // The value is preset to -1 so that the check below sees 42 only if NumberTool ran
            // with that value during this test.
            lastNumber = -1;
            
            var actionTool = new System.Action<int>(NumberTool);
            var registration = client.RegisterTool(actionTool);
            
            try
            {
                await client.UpdateSession("You must call the NumberTool with the number provided. Always call the tool.");
                
                await client.GetToolCallsOnly(ContextMode.WithContext,
                    "Call NumberTool with the number 42.",
                    llmName + ":NumericParam", AILogType.Trace);
                
                LLMTestBase.Assert(toolInvocations.Contains("NumberTool"), 
                    $"NumberTool was not called. Invocations: {string.Join(", ", toolInvocations)}");
                // toolInvocations confirms that the call happened; this check confirms that the
                // argument arrived as the int 42.
                LLMTestBase.Assert(lastNumber == 42, $"Expected number 42, got {lastNumber}");
            }
            finally
            {
                registration?.Dispose();
            }
        });

        // Test 8: Multiple tool registration and call
        await LLMTestBase.RunTest(summary, "GetToolCallsOnly_MultipleCalls", async () =>
        {
            toolInvocations.Clear();
            
            var greetingTool = new System.Action<string>(SimpleGreeting);
            var numberTool = new System.Action<int>(NumberTool);
            
            var reg1 = client.RegisterTool(greetingTool);
            // The nested try/finally blocks dispose reg2 before reg1, and reg1 is still disposed
            // if registering the second tool throws.
            try
            {
                var reg2 = client.RegisterTool(numberTool);
                try
                {
                    await client.UpdateSession("You have two tools available. Call SimpleGreeting first, then NumberTool. Always call both tools.");
                    
                    await client.GetToolCallsOnly(ContextMode.WithContext,
                        "First greet with 'Hi' using SimpleGreeting, then call NumberTool with 7.",
                        llmName + ":MultipleCalls", AILogType.Trace);
                    
                    // Only the presence of both names is checked, not their order, even though the
                    // prompt asks for SimpleGreeting first.
                    LLMTestBase.Assert(toolInvocations.Contains("SimpleGreeting"), "SimpleGreeting was not called");
                    LLMTestBase.Assert(toolInvocations.Contains("NumberTool"), "NumberTool was not called");
                }
                finally
                {
                    reg2?.Dispose();
                }
            }
            finally
            {
                reg1?.Dispose();
            }
        });

        // Test 9: IsConnected property
        await LLMTestBase.RunTest(summary, "IsConnected_Property", async () =>
        {
            // IsConnected must already be true when Run is called; nothing in this suite connects
            // the client.
            LLMTestBase.Assert(client.IsConnected, "IsConnected should be true for initialized client");
            await UniTask.CompletedTask;
        });

        // Test 10: AICallMadeEvent - fires when an AI call is made
        await LLMTestBase.RunTest(summary, "AICallMadeEvent", async () =>
        {
            bool eventFired = false;
            // The handler sets a local flag, and the test fails if the flag is still false after
            // GetToolCallsOnly returns.
            client.AICallMadeEvent.SubscribePermanent(() => eventFired = true);
            
            var registration = client.RegisterTool(new System.Action<string>(SimpleGreeting));
            
            try
            {
                await client.UpdateSession("Call SimpleGreeting with any message.");
                await client.GetToolCallsOnly(ContextMode.WithContext,
                    "Say hi using SimpleGreeting.",
                    llmName + ":EventTest", AILogType.Trace);
                
                LLMTestBase.Assert(eventFired, "AICallMadeEvent was not fired");
            }
            finally
            {
                registration?.Dispose();
            }
        });

        // Test 11: OnFunctionCalled event - fires when tool is called
        await LLMTestBase.RunTest(summary, "OnFunctionCalled_Event", async () =>
        {
            toolInvocations.Clear();
            string capturedFunctionName = null;
            string capturedCallId = null;
            object[] capturedArgs = null;
            
            // The handler copies the name, call id and arguments of the latest call into locals,
            // which the assertions read after GetToolCallsOnly returns.
            System.Action<string, string, object[]> handler = (name, callId, args) =>
            {
                capturedFunctionName = name;
                capturedCallId = callId;
                capturedArgs = args;
            };
            
            // Subscribe to event
            client.OnFunctionCalled += handler;
            
            // The outer finally removes the handler even when registration or an assertion throws,
            // so the handler stops capturing before later tests run.
            try
            {
                var actionTool = new System.Action<string>(SimpleGreeting);
                var registration = client.RegisterTool(actionTool);
                
                try
                {
                    await client.UpdateSession("Call SimpleGreeting with the exact message provided.");
                    await client.GetToolCallsOnly(ContextMode.WithContext,
                        "Call SimpleGreeting with 'TestMessage'.",
                        llmName + ":OnFunctionCalled", AILogType.Trace);
                    
                    LLMTestBase.Assert(capturedFunctionName != null, "OnFunctionCalled event was not fired");
                    LLMTestBase.Assert(capturedFunctionName == "SimpleGreeting", 
                        $"Expected function name 'SimpleGreeting', got '{capturedFunctionName}'");
                    LLMTestBase.Assert(capturedCallId != null, "CallId should not be null");
                    // The arguments are only required to be non-empty; their values, such as
                    // 'TestMessage', are not compared.
                    LLMTestBase.Assert(capturedArgs != null && capturedArgs.Length > 0, "Arguments should not be empty");
                }
                finally
                {
                    registration?.Dispose();
                }
            }
            finally
            {
                // Unsubscribe
                client.OnFunctionCalled -= handler;
            }
        });

        // Test 12: IsDoingStuff property
        await LLMTestBase.RunTest(summary, "IsDoingStuff_Property", async () =>
        {
            // When idle, IsDoingStuff should be false
            LLMTestBase.Assert(!client.IsDoingStuff, "IsDoingStuff should be false when idle");
            // This test runs after every earlier test has awaited its calls, so the client is
            // expected to be idle.
            await UniTask.CompletedTask;
        });

        // Reset conversation from tool calling tests
        client.ResetConversation();
    }

    // ==================== TEST TOOLS ====================

    [Description("A simple greeting tool that says hello to someone.")]
    private static void SimpleGreeting(
        [Description("The greeting message to display")] string message)
    {
        // Each tool records the same name that the prompts and assertions use, so renaming a
        // method means changing those strings as well.
        toolInvocations.Add("SimpleGreeting");
        lastGreeting = message;
        UnityEngine.Debug.Log($"[TEST] SimpleGreeting called with: {message}");
    }

    [Description("A tool that accepts multiple parameters.")]
    private static void MultiParamTool(
        [Description("A name parameter")] string name,
        [Description("A count parameter")] int count)
    {
        // Adds its name to toolInvocations but stores no argument; no assertion reads its values.
        toolInvocations.Add("MultiParamTool");
        UnityEngine.Debug.Log($"[TEST] MultiParamTool called with: {name}, {count}");
    }

    [Description("A tool that stores a category and value pair.")]
    private static void CategoryValueTool(
        [Description("The category name")] string category,
        [Description("The value to store")] string value)
    {
        toolInvocations.Add("CategoryValueTool");
        lastCategory = category;
        lastValue = value;
        UnityEngine.Debug.Log($"[TEST] CategoryValueTool called with: {category} = {value}");
    }

    [Description("A tool that accepts a number.")]
    private static void NumberTool(
        [Description("The number to process")] int number)
    {
        // lastNumber is overwritten on every call, so when the tool is called several times only
        // the last value remains.
        toolInvocations.Add("NumberTool");
        lastNumber = number;
        UnityEngine.Debug.Log($"[TEST] NumberTool called with: {number}");
    }
}
