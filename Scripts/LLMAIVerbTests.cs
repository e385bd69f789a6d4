/*
 * Asks an LLM client for typed game-verb objects and checks the fields it returns. Run installs
 * the mock game state and then runs five tests in a fixed order on the same client. It restores
 * the state in a finally block, so the state is reset even when a test throws. Each test builds
 * its prompt from the mock object, character and item lists. It then calls client.Get for one
 * concrete type, passing a label made of the client name and the test name. Last, it asserts only
 * that the key fields came back filled in.
 */
using System.Collections.Generic;
using System.Text;
using Cysharp.Threading.Tasks;
using PelnoRo;
using AILib;

public static class LLMAIVerbTests
{
    public static async UniTask Run(string llmName, ILLM client, StringBuilder summary)
    {
        LLMTestBase.LogSection(summary, "AIVerb");
        // The mock lists that the tests read come from AIVerbTestsBase, so this setup must come
        // before any test and must be paired with the restore call below.
        AIVerbTestsBase.SetupMockGameState();
        
        try
        {
            // The awaits run in sequence, so tests never overlap on the shared client or the
            // shared mock state.
            await TestExamineVerb(llmName, client, summary);
            await TestTalkToVerb(llmName, client, summary);
            await TestUseOnVerb(llmName, client, summary);
            await TestNestedVerbInContainer(llmName, client, summary);
            await TestListOfSteps(llmName, client, summary);
        }
        finally
        {
            AIVerbTestsBase.RestoreMockGameState();
        }
    }

    static async UniTask TestExamineVerb(string llmName, ILLM client, StringBuilder summary)
    {
        await LLMTestBase.RunTest(summary, "ExamineVerb", async () =>
        {
            // The valid objects are joined into one comma-separated string, so a list of two names
            // becomes "a, b" in the prompt.
            var objects = string.Join(", ", AIVerbTestsBase.MockValidObjects);
            var verb = await client.Get<ExamineVerb>(
                $"Return an ExamineVerb where Target is 'player'. Valid objects are: {objects}",
                $"{llmName}:ExamineVerb");
            
            LLMTestBase.Assert(verb != null, "Verb should not be null");
            // Any non-empty Target passes, not only the 'player' asked for in the prompt.
            LLMTestBase.Assert(!string.IsNullOrEmpty(verb.Target), "Target should be set");
        });
    }

    static async UniTask TestTalkToVerb(string llmName, ILLM client, StringBuilder summary)
    {
        await LLMTestBase.RunTest(summary, "TalkToVerb", async () =>
        {
            var characters = string.Join(", ", AIVerbTestsBase.MockValidCharacters);
            var verb = await client.Get<TalkToVerb>(
                $"Return a TalkToVerb with Character='guard' and ConversationResultRequired='agrees to help'. Valid characters: {characters}",
                $"{llmName}:TalkToVerb");
            
            LLMTestBase.Assert(verb != null, "Verb should not be null");
            // Character is checked through IsSet() rather than by testing for an empty string.
            LLMTestBase.Assert(verb.Character.IsSet(), "Character should be set");
            // The prompt asks for ConversationResultRequired, and the result is read back from
            // RequiredResultToSucceedTheStep.
            LLMTestBase.Assert(!string.IsNullOrEmpty(verb.RequiredResultToSucceedTheStep), "ConversationResult should be set");
        });
    }

    static async UniTask TestUseOnVerb(string llmName, ILLM client, StringBuilder summary)
    {
        await LLMTestBase.RunTest(summary, "UseOnVerb", async () =>
        {
            var objects = string.Join(", ", AIVerbTestsBase.MockValidObjects);
            var items = string.Join(", ", AIVerbTestsBase.MockValidItems);
            
            // The concrete type requested is UseOnTargetVerb, while the prompt calls it UseOnVerb.
            var verb = await client.Get<UseOnTargetVerb>(
                $"Return a UseOnVerb with Target='treasure_chest' and Item='golden_sword'. Valid targets: {objects}. Valid items: {items}",
                $"{llmName}:UseOnVerb");
            
            LLMTestBase.Assert(verb != null, "Verb should not be null");
            LLMTestBase.Assert(!string.IsNullOrEmpty(verb.Target), "Target should be set");
            LLMTestBase.Assert(!string.IsNullOrEmpty(verb.Item), "Item should be set");
        });
    }

    static async UniTask TestNestedVerbInContainer(string llmName, ILLM client, StringBuilder summary)
    {
        await LLMTestBase.RunTest(summary, "NestedVerb", async () =>
        {
            var objects = string.Join(", ", AIVerbTestsBase.MockValidObjects);
            var result = await client.Get<LLMTestTypes.VerbContainerWrapper>(
                $"Return a container with Name='test' and Verb being an ExamineVerb with Target='wooden_table'. Valid targets: {objects}",
                $"{llmName}:NestedVerb");
            
            // Through the null-conditional, a null container and a null Verb fail the same
            // assertion.
            LLMTestBase.Assert(result?.Verb != null, "Nested verb should not be null");
            // The target of the nested verb is read through GetTarget() instead of a Target
            // property.
            LLMTestBase.Assert(!string.IsNullOrEmpty(result.Verb.GetTarget()), "Nested verb's target should be set");
        });
    }

    static async UniTask TestListOfSteps(string llmName, ILLM client, StringBuilder summary)
    {
        await LLMTestBase.RunTest(summary, "ListOfSteps", async () =>
        {
            var objects = string.Join(", ", AIVerbTestsBase.MockValidObjects);
            var characters = string.Join(", ", AIVerbTestsBase.MockValidCharacters);
            
            var steps = await client.Get<List<LLMTestTypes.TestStep>>(
                $"Return 2 steps: 1) Name='examine_table', Verb=ExamineVerb with Target='wooden_table'. 2) Name='talk_guard', Verb=TalkToVerb with Character='guard' and ConversationResultRequired='gets info'. Valid objects: {objects}. Valid characters: {characters}",
                $"{llmName}:ListOfSteps");
            
            // The prompt asks for two steps, but one step is enough to pass.
            LLMTestBase.Assert(steps != null && steps.Count >= 1, "Should have at least 1 step");
            foreach (var step in steps)
            {
                // Every returned step must carry a verb; the step's Name is used only in the
                // failure message.
                LLMTestBase.Assert(step.Verb != null, $"Step '{step.Name}' should have a verb");
            }
        });
    }
}
