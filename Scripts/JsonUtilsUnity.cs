/*
 * Wraps JsonDocument.Parse as a string extension that returns false instead of throwing when input
 * is null, empty or malformed JSON.
 */
using System.Text.Json;

public static class JsonUtilsUnity
{
    public static bool TryParseJsonDocument(this string json, out JsonDocument document)
    {
        document = null;
        if (string.IsNullOrEmpty(json))
        {
            return false;
        }
        try
        {
            document = JsonDocument.Parse(json);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
