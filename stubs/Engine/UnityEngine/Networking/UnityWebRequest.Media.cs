// Stand-in for UnityWebRequest's media downloads: texture and audio-clip download handlers (PNG/JPG, WAV/MP3 decoded
// by the Texture2D and AudioClip stand-ins) and the UnityWebRequestTexture / UnityWebRequestMultimedia builders.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public partial class DownloadHandlerTexture : DownloadHandler
    {
        private Texture2D m_Texture;
        public DownloadHandlerTexture() { }
        /// <summary>
        /// The readable argument is ignored in this stub, so the texture is the same either way; in
        /// Unity, a handler made non-readable gives a texture whose pixels cannot be read back from
        /// script.
        /// </summary>
        public DownloadHandlerTexture(bool readable) { }
        public Texture2D texture => m_Texture;

        protected internal override void Complete(byte[] body)
        {
            var t = new Texture2D(2, 2);
            if (body != null && body.Length > 0 && t.LoadImage(body)) m_Texture = t;
            else error = "Failed to decode texture";
            base.Complete(body);
        }

        public static Texture2D GetContent(UnityWebRequest www)
        {
            if (www?.downloadHandler is not DownloadHandlerTexture h) throw new InvalidOperationException("The download handler is not a texture handler");
            return h.texture;
        }
    }

    public partial class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly string m_Url;
        private readonly AudioType m_Type;
        private AudioClip m_Clip;
        /// <summary>
        /// streamAudio and compressed are only stored in this stub and never change how the body is
        /// decoded; in Unity, they make the clip play while it is still downloading and keep it
        /// compressed in memory.
        /// </summary>
        public bool streamAudio { get; set; }
        public bool compressed { get; set; }
        public DownloadHandlerAudioClip(string url, AudioType audioType) { m_Url = url; m_Type = audioType; }
        public DownloadHandlerAudioClip(Uri uri, AudioType audioType) : this(uri?.AbsoluteUri, audioType) { }
        public AudioClip audioClip => m_Clip;

        protected internal override void Complete(byte[] body)
        {
            string name = Uri.TryCreate(m_Url, UriKind.Absolute, out var u) ? Path.GetFileNameWithoutExtension(u.LocalPath) : Path.GetFileNameWithoutExtension(m_Url ?? "");
            m_Clip = AudioClip.Decode(body, name, m_Type);
            if (m_Clip == null) error = "Failed to decode audio clip";
            base.Complete(body);
        }

        public static AudioClip GetContent(UnityWebRequest www)
        {
            if (www?.downloadHandler is not DownloadHandlerAudioClip h) throw new InvalidOperationException("The download handler is not an audio clip handler");
            return h.audioClip;
        }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => GetTexture(uri, false);
        public static UnityWebRequest GetTexture(string uri, bool nonReadable) => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(!nonReadable), null);
        public static UnityWebRequest GetTexture(Uri uri) => GetTexture(uri?.AbsoluteUri, false);
        public static UnityWebRequest GetTexture(Uri uri, bool nonReadable) => GetTexture(uri?.AbsoluteUri, nonReadable);
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
        public static UnityWebRequest GetAudioClip(Uri uri, AudioType audioType) => GetAudioClip(uri?.AbsoluteUri, audioType);
    }
}
