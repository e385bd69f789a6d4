/*
 * A MonoBehaviour holding an API key and batch size; SetApiKey replaces the key.
 */
using UnityEngine;

public class ModelGeneration : MonoBehaviour
{
    public string apiKey = "";
    public int batchSize = 1;

    public void SetApiKey(string newApiKey)
    {
        apiKey = newApiKey;
    }
}
