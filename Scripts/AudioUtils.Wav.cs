using System;
using System.Text;

/// <summary>
/// Engine-free half of AudioUtils: WAV facts read straight from the file bytes.
/// </summary>
public static partial class AudioUtils
{
    /// <summary>
    /// Duration of a RIFF/WAV file from its "fmt " byte rate and "data" chunk size; 0 when the
    /// bytes are not a readable WAV.
    /// </summary>
    public static float GetWavDurationSeconds(byte[] wav)
    {
        if (wav == null || wav.Length < 12
            || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
            return 0f;

        int byteRate = 0;
        int pos = 12;
        while (pos + 8 <= wav.Length)
        {
            string id = Encoding.ASCII.GetString(wav, pos, 4);
            int size = BitConverter.ToInt32(wav, pos + 4);
            if (id == "fmt " && pos + 16 <= wav.Length - 4)
                byteRate = BitConverter.ToInt32(wav, pos + 16);
            else if (id == "data")
            {
                // Streamed WAVs may leave the data size unset (0 or -1); the rest of the file is the data.
                long dataSize = size <= 0 || pos + 8L + size > wav.Length ? wav.Length - pos - 8 : size;
                return byteRate > 0 ? (float)dataSize / byteRate : 0f;
            }
            if (size < 0) break;
            pos += 8 + size + (size & 1);
        }
        return 0f;
    }
}
