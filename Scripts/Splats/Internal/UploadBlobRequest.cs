namespace Splats.Internal
{
    /// <summary>Body of games/uploadToBlob: the bytes, base64-encoded, stored at blobPath.</summary>
    internal class UploadBlobRequest
    {
        public string blobPath { get; set; }
        public string data { get; set; }
    }
}
