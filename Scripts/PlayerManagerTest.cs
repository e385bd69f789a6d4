/*
 * Inspector context-menu actions that call PlayerManager and the backend by hand: adding or
 * removing credits for a chosen or blank player ID, listing products, buying a game creation with
 * a uniform high-quality tier config, and posting a beta request. Each action is a separate async
 * void method, and the only thing they share is the serialized inspector fields.
 */
using PelnoRo.Models;
using UnityEngine;

public class PlayerManagerTest : MonoBehaviour
{
    [Header("Credit Control")]
    [Tooltip("Target player ID for credit update tests. Leave empty to update current player.")]
    [SerializeField] private string targetPlayerId = "";

    [SerializeField] private int changeCreditAmount = 50;

    [Header("Beta Request Tests")]
    [SerializeField] private string testName = "Test User";
    [SerializeField] private string testEmail = "test@example.com";

    [ContextMenu("Add changeCreditAmount Credits")]
    public async void AddCreditsTest()
    {
        // Blank or whitespace-only IDs become null, so an empty inspector field is never sent as
        // an ID string.
        string targetId = string.IsNullOrWhiteSpace(targetPlayerId) ? null : targetPlayerId;
        await PlayerManager.Obj.UpdateCreditsManually(changeCreditAmount, targetId);
    }

    [ContextMenu("Remove changeCreditAmount Credits")]
    public async void RemoveCreditsTest()
    {
        string targetId = string.IsNullOrWhiteSpace(targetPlayerId) ? null : targetPlayerId;
        // Same call as AddCreditsTest with the amount negated, so 50 becomes -50.
        await PlayerManager.Obj.UpdateCreditsManually(-changeCreditAmount, targetId);
    }

    [ContextMenu("Test: Get All Products")]
    public async void TestGetAllProducts()
    {
        var products = await PlayerManager.Obj.GetAllProducts();
        foreach (var p in products)
        {
            Debug.Log($"  - {p.id}: {p.price} credits - {p.description}");
        }
    }

    [ContextMenu("Test: Buy GameCreation Product")]
    public async void TestBuyGameCreation()
    {
        var tierConfig = GenerationTierConfig.CreateUniform(GenerationQuality.High);
        await PlayerManager.Obj.BuyGameCreation(tierConfig);
    }

    [ContextMenu("Test: Submit Beta Request")]
    public async void TestSubmitBetaRequest()
    {
        var req = new BetaRequestDTO
        {
            name = testName,
            email = testEmail
        };

        Debug.Log($"[PlayerManagerTest] Submitting beta request: {testName} ({testEmail})");
        // The response type is object because the reply body is never read; the success log runs
        // only if this await completes without throwing.
        await BackendUtils.PostAsync<object>("public/beta-request", req);
        Debug.Log("[PlayerManagerTest] Beta request submitted successfully!");
    }
}
