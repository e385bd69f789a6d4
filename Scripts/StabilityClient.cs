/*
 * Sends a text prompt to the Stability AI SDXL text-to-image endpoint and turns the first returned
 * artifact into an ImageData. One HttpClient, holding the bearer key, JSON accept header and a
 * 300-second timeout, is reused for every call. TextToImage posts the serialized request, decodes
 * the base64 artifact through HandleOpenAIResponse, saves a JPG copy keyed by save slot and passes
 * the image to the optional callback.
 */
using System.Net.Http.Headers;
using AILib.Internal;
using PelnoRo;
using static PelnoRo.CoreServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Utils;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

public class StabilityClient
{
    private static readonly string endpoint = "https://api.stability.ai/v1/generation/stable-diffusion-xl-1024-v1-0/text-to-image";
    private readonly HttpClient httpClient;

    public StabilityClient(string apiKey)
    {
        httpClient = new HttpClient();
        httpClient.Timeout = TimeSpan.FromSeconds(300);
        httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + apiKey);
        httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
    }

    public async Task<ImageData> TextToImage(string prompt, uint saveSlotId, 
        Func<string, string, Action, Action, Task<bool>> acceptPrompt,
        Action<ImageData> onImageResponse = null)
    {
        Logger.Log("Query: " + prompt);

        // Asks for a single 1024x1024 image with the tile-texture style preset and a cfg_scale of
        // 7.
        var req = new
        {
            text_prompts = new[] { new { text = prompt } },
            cfg_scale = 7,
            width = 1024,
            height = 1024,
            samples = 1,
            style_preset = "tile-texture",
        };

        var content = new StringContent(JsonUtils.SerializeForAI(req), Encoding.UTF8, "application/json");
        // The debug log gets a copy with the image_url and data properties removed.
        AIDebugLogger.LogRequest("Stability AI Request:Text to Image", JsonUtils.SerializeForAI(req)?.RemoveProperty("image_url")?.RemoveProperty("data"));

        var sw = System.Diagnostics.Stopwatch.StartNew();

        var response = await httpClient.PostAsync(endpoint, content);
        try
        {
            string responseContent = await response.Content.ReadAsStringAsync();
            // A non-success status is logged together with the response body and returns null.
            if (!response.IsSuccessStatusCode)
            {
                Logger.LogError($"Stability AI call failed with status code {response.StatusCode}: {responseContent}");
                return null;
            }
            else
            {
                AIDebugLogger.LogResponse("Stability AI Response:Text to Image", responseContent?.RemoveProperty("artifacts"), sw.ElapsedMilliseconds / 1000f);
            }

            sw.Stop();

            var base64_image = HandleOpenAIResponse(responseContent);
            byte[] imageData = System.Convert.FromBase64String(base64_image);
            ImageData imageResult = new ImageData(1, 1);
            imageResult.LoadImage(imageData, false);
            // Only a valid decoded image is written to disk, but the callback and the return still
            // happen either way.
            if (imageResult.IsValid)
                FileUtils.WriteAllBytesWithDirectory($"GenerationSource/imageclient_{saveSlotId}.jpg", imageResult.EncodeToJPG());
            onImageResponse?.Invoke(imageResult);
            return imageResult;
        }
        finally
        {
            // The finally block releases the response on every path out of the try, including the
            // early null return.
            response.Dispose();
        }
    }

    /// <summary>
    /// Reads the base64 text of the first artifact. Any parse or lookup failure is logged and gives
    /// an empty string.
    /// </summary>
    private string HandleOpenAIResponse(string responseContent)
    {
        try
        {
            var jsonResponse = JObject.Parse(responseContent);
            return jsonResponse["artifacts"][0]["base64"].ToString();
        }
        catch (Exception ex)
        {
            Logger.LogError("Error handling OpenAI response: " + ex.Message + "\n" + ex.StackTrace);
        }
        return "";
    }
}
