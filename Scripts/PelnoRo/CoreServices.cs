using System;
using System.Threading;

namespace PelnoRo
{
    /// <summary>
    /// A static class holding references to different services that can be set
    /// </summary>
    public static class CoreServices
    {
        // Dual-slot: the getter returns the value set in the current async flow if
        // there is one, otherwise the globally-set value. Unset services are null.
        private static readonly DualLocal<ICoreLogger> _logger = new DualLocal<ICoreLogger>();
        /// <summary>
        /// Each service below uses the same DualLocal rule: a set updates both the current flow and
        /// the global fallback, so setting one from a test flow also replaces it for flows that
        /// never set their own.
        /// </summary>
        public static ICoreLogger Logger
        {
            get => _logger.Value;
            set => _logger.Value = value;
        }

        /// <summary>
        /// A plain static with no per-flow override; defaults to a token that is never cancelled.
        /// </summary>
        public static CancellationToken AppLifetimeToken { get; set; } = CancellationToken.None;

        private static readonly DualLocal<ICoreHttpClient> _http = new DualLocal<ICoreHttpClient>();
        public static ICoreHttpClient Http
        {
            get => _http.Value;
            set => _http.Value = value;
        }

        private static readonly DualLocal<IMeshProcessor> _mesh = new DualLocal<IMeshProcessor>();
        /// <summary>Mesh post-processing implementation. Hosts set this at startup.</summary>
        public static IMeshProcessor Mesh
        {
            get => _mesh.Value;
            set => _mesh.Value = value;
        }

        private static readonly DualLocal<IFileService> _file = new DualLocal<IFileService>();
        /// <summary>File persistence service. Hosts provide a disk implementation via injection.</summary>
        public static IFileService File
        {
            get => _file.Value;
            set => _file.Value = value;
        }

        private static readonly DualLocal<ICoreMeshLoader> _meshLoader = new DualLocal<ICoreMeshLoader>();
        /// <summary>Loads mesh models into the host.</summary>
        public static ICoreMeshLoader MeshLoader
        {
            get => _meshLoader.Value;
            set => _meshLoader.Value = value;
        }

        private static readonly DualLocal<ICoreAuthProvider> _auth = new DualLocal<ICoreAuthProvider>();
        /// <summary>Auth implementation. Null until a host injects one.</summary>
        public static ICoreAuthProvider Auth
        {
            get => _auth.Value;
            set => _auth.Value = value;
        }

        /// <summary>Whether the current host is an editor process. Default <c>false</c>.</summary>
        public static bool IsEditor { get; set; }

        /// <summary>Whether the host is running in batch / headless mode. Set by the
        /// host's main entry point or test harness.</summary>
        public static Func<bool> IsBatchMode { get; set; }

        /// <summary>
        /// Hook fired when the backend is unreachable. Null on hosts that don't handle it.
        /// </summary>
        public static Action BackendUnreachable { get; set; }

        private static readonly DualLocal<ICoreImageProcessor> _imageProcessor = new DualLocal<ICoreImageProcessor>();
        /// <summary>Decodes image bytes into the host's native texture type; null when
        /// the host hasn't wired an implementation.</summary>
        public static ICoreImageProcessor ImageProcessor
        {
            get => _imageProcessor.Value;
            set => _imageProcessor.Value = value;
        }

        private static readonly DualLocal<ICoreAudioService> _audio = new DualLocal<ICoreAudioService>();
        /// <summary>Voice chat service. Null on hosts that don't provide one.</summary>
        public static ICoreAudioService Audio
        {
            get => _audio.Value;
            set => _audio.Value = value;
        }

        private static readonly DualLocal<ICoreAnalytics> _analytics = new DualLocal<ICoreAnalytics>();
        /// <summary>Analytics emitter. Null by default.</summary>
        public static ICoreAnalytics Analytics
        {
            get => _analytics.Value;
            set => _analytics.Value = value;
        }

        private static readonly DualLocal<ICoreUI> _ui = new DualLocal<ICoreUI>();
        /// <summary>Host-popup surface for prompts the library needs the host to render.
        /// Hosts without popup capability leave it null.</summary>
        public static ICoreUI UI
        {
            get => _ui.Value;
            set => _ui.Value = value;
        }

        private static readonly DualLocal<IClipboard> _clipboard = new DualLocal<IClipboard>();
        /// <summary>System-clipboard access, injected by the host.</summary>
        public static IClipboard Clipboard
        {
            get => _clipboard.Value;
            set => _clipboard.Value = value;
        }

        /// <summary>Host-injected WebP→PNG transcoder. Null when the host doesn't
        /// provide one.</summary>
        public static Func<byte[], byte[]> WebpTranscoder { get; set; }
    }
}
