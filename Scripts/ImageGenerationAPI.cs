/*
 * Sends image generation, edit and variation requests to a backend at Auth.ApiBaseUrl and turns
 * the replies into ImageResponse objects. Each public method runs the same sequence: log, raise
 * loadingCallback with true, build the body with an AI context payload, fetch a bearer token,
 * POST, throw with the body text on a non-success status, log the reply, unwrap an optional
 * rawJson field and deserialize. Failures are logged and rethrown, and loadingCallback gets false
 * in every outcome. Edits and variations upload a squared JPG made by the private helpers;
 * generation sends JSON.
 */
using PelnoRo;
using static PelnoRo.CoreServices;
using PelnoRo.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Utils;

public class ImageGenerationAPI
{
    /// <summary>
    /// Supplied by the caller and shared by every request; this class never disposes it.
    /// </summary>
    private readonly HttpClient httpClient;
    /// <summary>
    /// Gets true when a request starts and false from each method's finally block, on success and
    /// failure alike; overlapping calls each send their own pair.
    /// </summary>
    private readonly Action<bool> loadingCallback;
    /// <summary>
    /// Passed into every AI context payload; stays null unless the caller sets it.
    /// </summary>
    public string ProviderName;

    public ImageGenerationAPI(HttpClient httpClient, Action<bool> loadingCallback)
    {
        this.httpClient = httpClient;
        this.loadingCallback = loadingCallback;
    }

    /// <summary>
    /// Uploads the squared image as JPG and an optional squared PNG mask as multipart form data,
    /// with prompt, n and size as text parts. The image argument is replaced by its squared copy,
    /// so image.name in the context payload is read from that copy.
    /// </summary>
    public async Task<ImageResponse> EditImage(ImageData image, string prompt, ImageData mask = null, int numberOfImages = 1, string size = "1024x1024")
    {
        Logger.Log("Editing image with prompt: " + prompt);
        loadingCallback?.Invoke(true);
        try
        {
            // Squaring pads the image with transparent pixels and centres it, and the edit is then
            // sent from the squared copy; the mask is squared alike so that it still matches.
            image = MakeTextureSquare(image);
            MakeTextureFullyTransparent(image);
            var imageBytes = ImageToBytes(image, "jpg");
            // The mask is squared so its size matches the image, but its alpha is left as it was.
            byte[] maskBytes = mask != null ? MakeTextureSquare(mask).EncodeToPNG() : null;

            using (var content = new MultipartFormDataContent())
            {
                var imageContent = new ByteArrayContent(imageBytes);
                // The image part's content type is set to image/jpg to match the JPG bytes from
                // ImageToBytes; the mask is PNG, whose alpha marks the area to edit.
                imageContent.Headers.Add("Content-Type", "image/jpg");
                content.Add(imageContent, "image", "image.jpg");

                if (mask != null)
                {
                    var maskContent = new ByteArrayContent(maskBytes);
                    maskContent.Headers.Add("Content-Type", "image/png");
                    content.Add(maskContent, "mask", "mask.png");
                }

                content.Add(new StringContent(prompt), "prompt");
                content.Add(new StringContent(numberOfImages.ToString()), "n");
                content.Add(new StringContent(size), "size");

                // The request object is an empty one because the real fields travel as form parts;
                // the context goes in as its own JSON-serialized "context" part.
                var aiPayload = AiPayloadBuilder.WithContext(new object(), FeatureIds.ImageModeration, TaskType.ImageEdit, image.name, AIGameDefinition.CurrentGameId, null, ProviderName);
                content.Add(new StringContent(JsonUtils.SerializeForAI((object)aiPayload)), "context");

                var requestUrl = Auth.ApiBaseUrl + "/api/openai/images/edits";
                // A token is fetched for each request; nothing here caches it.
                var bearer = await Auth.AcquireTokenAsync();
                using (var req = new HttpRequestMessage(HttpMethod.Post, requestUrl))
                {
                    req.Content = content;
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                    // No cancellation token, so the call ends only on a reply, an exception or the
                    // HttpClient's own timeout.
                    var response = await httpClient.SendAsync(req, System.Threading.CancellationToken.None);
                    // The error body is read, logged with the status code and put into the thrown
                    // message; the catch below logs it a second time and rethrows.
                    if (!response.IsSuccessStatusCode)
                    {
                        var err = await response.Content.ReadAsStringAsync();
                        Logger.LogError($"Backend image/edits failed ({response.StatusCode}): {err}");
                        throw new Exception("Backend image/edits failed: " + err);
                    }
                    var responseContent = await response.Content.ReadAsStringAsync();
                    Logger.Log($"==AI Response:OpenAI Image Edit (via backend)==\n" + responseContent);

                    // The backend may wrap the model's JSON in a rawJson string, which
                    // ExtractRawJson unwraps before deserializing.
                    var raw = ExtractRawJson(responseContent);
                    return JsonUtils.DeserializeFromAI<ImageResponse>(raw);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.LogError($"Error in EditImage: {ex.Message}\n{ex.StackTrace}");
            // A bare throw keeps the original stack trace for the caller.
            throw;
        }
        finally
        {
            loadingCallback?.Invoke(false);
        }
    }

    /// <summary>
    /// Same flow as EditImage with no prompt or mask, and the squared image keeps its pixels'
    /// alpha.
    /// </summary>
    public async Task<ImageResponse> CreateImageVariations(ImageData image, int numberOfImages = 1, string size = "1024x1024")
    {
        Logger.Log($"Creating image variations");
        loadingCallback?.Invoke(true);
        try
        {
            image = MakeTextureSquare(image);
            var imageBytes = ImageToBytes(image, "jpg");

            using (var content = new MultipartFormDataContent())
            {
                var imageContent = new ByteArrayContent(imageBytes);
                imageContent.Headers.Add("Content-Type", "image/jpg");
                content.Add(imageContent, "image", "image.jpg");
                content.Add(new StringContent(numberOfImages.ToString()), "n");
                content.Add(new StringContent(size), "size");

                var aiPayload = AiPayloadBuilder.WithContext(new object(), FeatureIds.ImageModeration, TaskType.ImageVariation, image.name, AIGameDefinition.CurrentGameId, null, ProviderName);
                content.Add(new StringContent(JsonUtils.SerializeForAI((object)aiPayload)), "context");

                var requestUrl = Auth.ApiBaseUrl + "/api/openai/images/variations";
                var bearer = await Auth.AcquireTokenAsync();
                using (var req = new HttpRequestMessage(HttpMethod.Post, requestUrl))
                {
                    req.Content = content;
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                    var response = await httpClient.SendAsync(req, System.Threading.CancellationToken.None);
                    if (!response.IsSuccessStatusCode)
                    {
                        var err = await response.Content.ReadAsStringAsync();
                        Logger.LogError($"Backend image/variations failed ({response.StatusCode}): {err}");
                        throw new Exception("Backend image/variations failed: " + err);
                    }
                    var responseContent = await response.Content.ReadAsStringAsync();
                    Logger.Log($"==AI Response:OpenAI Image Variations (via backend)==\n" + responseContent);

                    var raw = ExtractRawJson(responseContent);
                    return JsonUtils.DeserializeFromAI<ImageResponse>(raw);
                }
            }
        }
        catch (Exception ex)
        {
            Logger.LogError($"Error in CreateImageVariations: {ex.Message}\n{ex.StackTrace}");
            throw;
        }
        finally
        {
            loadingCallback?.Invoke(false);
        }
    }

    /// <summary>
    /// Sends a JSON body instead of a form. The model name fills the context argument where the
    /// other methods pass the image name.
    /// </summary>
    public async Task<ImageResponse> GenerateImages(string prompt, int numberOfImages = 1, string size = "1024x1024", string model = "dall-e-3")
    {
        Logger.Log("Generating images with prompt: " + prompt);
        loadingCallback?.Invoke(true);
        try
        {
            var imagesRequest = new
            {
                model = model,
                prompt = prompt,
                n = numberOfImages,
                size = size
            };

            var aiPayload = AiPayloadBuilder.WithContext(imagesRequest, FeatureIds.ImageModeration, TaskType.ImageGen, model, AIGameDefinition.CurrentGameId, null, ProviderName);
            string jsonPayload = AiPayloadBuilder.ToAiJson(aiPayload);

            var requestUrl = Auth.ApiBaseUrl + "/api/openai/images/generations";
            var bearer = await Auth.AcquireTokenAsync();
            using (var req = new HttpRequestMessage(HttpMethod.Post, requestUrl))
            {
                req.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                var response = await httpClient.SendAsync(req, System.Threading.CancellationToken.None);
                if (!response.IsSuccessStatusCode)
                {
                    var err = await response.Content.ReadAsStringAsync();
                    Logger.LogError($"Backend image/generations failed ({response.StatusCode}): {err}");
                    throw new Exception("Backend image/generations failed: " + err);
                }
                var responseContent = await response.Content.ReadAsStringAsync();
                Logger.Log($"==AI Response:OpenAI Image Generation (via backend)==\n" + responseContent);

                var raw = ExtractRawJson(responseContent);
                return JsonUtils.DeserializeFromAI<ImageResponse>(raw);
            }
        }
        catch (Exception ex)
        {
            Logger.LogError($"Error in GenerateImages: {ex.Message}\n{ex.StackTrace}");
            throw;
        }
        finally
        {
            loadingCallback?.Invoke(false);
        }
    }

    /// <summary>
    /// Accepts only "jpg" or "jpeg" in any letter case and encodes at quality 85; any other format
    /// throws ArgumentException. The first branch takes "jpg", so the second is reached only for
    /// "jpeg".
    /// </summary>
    private byte[] ImageToBytes(ImageData texture, string format)
    {
        byte[] imageBytes;
        if (format.ToLower() == "jpg")
        {
            imageBytes = texture.EncodeToJPG(85); // Using JPG encoder
        }
        else if (format.ToLower() == "jpg" || format.ToLower() == "jpeg")
        {
            imageBytes = texture.EncodeToJPG(85); // Using JPG encoder
        }
        else
        {
            throw new System.ArgumentException($"Unsupported image format: {format}");
        }
        return imageBytes;
    }

    /// <summary>
    /// Zeroes the alpha of every pixel of the given texture in place and keeps the colour channels;
    /// SetPixels writes the array back and Apply follows.
    /// </summary>
    private void MakeTextureFullyTransparent(ImageData tex)
    {
        var pixels = tex.GetPixels();
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i].a = 0; // Set alpha to zero
        }
        tex.SetPixels(pixels);
        tex.Apply();
    }

    /// <summary>
    /// Returns a new maxSize-by-maxSize texture, transparent everywhere except where the source is
    /// copied in at the centre. Example: 300x200 gives maxSize 300, offsetX 0 and offsetY
    /// (300-200)/2 = 50, so rows 50 to 249 hold the source. For 301x200, integer division still
    /// gives offsetY 50, and the leftover transparent row falls on the high-y side. A square source
    /// comes back as a same-size copy.
    /// </summary>
    private ImageData MakeTextureSquare(ImageData source)
    {
        int maxSize = Math.Max(source.width, source.height);
        var squaredTexture = new ImageData(maxSize, maxSize);

        Color transparent = new Color(0, 0, 0, 0);
        Color[] pixels = new Color[maxSize * maxSize];
        // Clearing every pixel first is what makes the padding around the copied source
        // transparent.
        for (int i = 0; i < pixels.Length; i++) pixels[i] = transparent;
        squaredTexture.SetPixels(pixels);

        int offsetX = (maxSize - source.width) / 2;
        int offsetY = (maxSize - source.height) / 2;

        for (int y = 0; y < source.height; y++)
        {
            for (int x = 0; x < source.width; x++)
            {
                squaredTexture.SetPixel(x + offsetX, y + offsetY, source.GetPixel(x, y));
            }
        }

        squaredTexture.Apply();
        return squaredTexture;
    }

    // Pulls the AI payload out of the response's "rawJson" string field when present;
    // otherwise returns the response content as is.
    private static string ExtractRawJson(string responseContent)
    {
        // JObject.Parse throws if the body is not a JSON object, and the calling method's catch
        // logs and rethrows that.
        var wrapper = Newtonsoft.Json.Linq.JObject.Parse(responseContent);
        // Only a string-typed rawJson is unwrapped; a missing field or a non-string rawJson leaves
        // the whole body as the payload.
        return wrapper["rawJson"]?.Type == Newtonsoft.Json.Linq.JTokenType.String
            ? (string)wrapper["rawJson"]
            : responseContent;
    }
}

/// <summary>
/// Deserialization target; the Newtonsoft attributes map the snake_case keys created, data,
/// b64_json and revised_prompt onto these properties.
/// </summary>
public class ImageResponse
{
    [Newtonsoft.Json.JsonProperty("created")]
    public long Created { get; set; }

    [Newtonsoft.Json.JsonProperty("data")]
    public List<OpenAIImageResponseData> Data { get; set; }
}

public class OpenAIImageResponseData
{
    [Newtonsoft.Json.JsonProperty("url")]
    public string Url { get; set; }

    /// <summary>
    /// Image data is kept as a string, and nothing in this class decodes it or fetches Url.
    /// </summary>
    [Newtonsoft.Json.JsonProperty("b64_json")]
    public string Base64Json { get; set; }

    [Newtonsoft.Json.JsonProperty("revised_prompt")]
    public string RevisedPrompt { get; set; }
}

    /// <summary>
    /// Defaults are 5 seconds, landscape, no audio, no seed and no asset path; Resolution starts at
    /// its enum's zero value.
    /// </summary>
    public class VideoGenerationOptions
    {
        public string Prompt { get; set; }
        public string NegativePrompt { get; set; }

        public VideoDuration Duration { get; set; } = VideoDuration.Seconds5;

        public VideoAspectRatio AspectRatio { get; set; } = VideoAspectRatio.Landscape;

        public VideoResolution Resolution { get; set; }

        public bool GenerateAudio { get; set; } = false;

        public int? Seed { get; set; }

        public string AssetPath { get; set; } = null;
    }


    public struct ImageWithPrompt
    {
        public ImageData Image { get; set; }

        public string Prompt { get; set; }
    }
