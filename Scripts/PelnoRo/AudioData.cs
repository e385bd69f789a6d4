/*
 * Holds audio bytes with a MIME type and a duration. FromBytes returns null for null or empty
 * input, so a non-null result always passes IsValid. Duration stays 0 on that path.
 */
namespace PelnoRo
{
    public class AudioData
    {
        public byte[] Bytes { get; set; }
        public float Duration { get; set; }
        public float length => Duration;
        public string MimeType { get; set; }

        public AudioData() { }
        public AudioData(byte[] bytes) => Bytes = bytes;

        public bool IsValid =>
            Bytes != null && Bytes.Length > 0;

        public static AudioData FromBytes(byte[] bytes, string audioType, string filePath = null)
        {
            if (bytes == null || bytes.Length == 0)
                return null;

            return new AudioData(bytes) { MimeType = audioType };
        }
    }
}
