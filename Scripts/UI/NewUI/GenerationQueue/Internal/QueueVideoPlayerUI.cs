/*
 * A hidden singleton that survives scene changes and shows a fullscreen video overlay, with
 * optional looping music loaded from a local file. Bootstrap creates the instance after the first
 * scene loads. PlayVideo builds the UI lazily through EnsureUI, shows the overlay, and then starts
 * loading the video and the audio asynchronously. Both loaders check whether the overlay is still
 * displayed once loading finishes, so closing it during loading keeps the media from starting.
 * Close stops playback, frees the audio clip, hides the overlay and, on mobile, returns to the
 * portrait orientation that PlayVideo switched away from.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UIElements;
using UnityEngine.Video;

namespace UI.NewUI.GenerationQueue.Internal
{
    public class QueueVideoPlayerUI : MonoBehaviour
    {
        /// <summary>
        /// Set only by Bootstrap, and both static entry points do nothing while it is null.
        /// </summary>
        private static QueueVideoPlayerUI _instance;
        /// <summary>
        /// Stays null until EnsureUI first runs, and a non-null value marks the whole UI, player
        /// and image as already built.
        /// </summary>
        private VisualElement _root;
        private VideoPlayer _videoPlayer;
        private AudioSource _audioSource;
        private Image _image;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            var go = new GameObject("QueueVideoPlayerUI");
            // Keeps the object, and every component EnsureUI later adds to it, alive across scene
            // loads.
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideInHierarchy;
            _instance = go.AddComponent<QueueVideoPlayerUI>();
        }

        public static void PlayVideo(string url, string audioPath = null)
        {
            if (_instance == null) return;
            // Builds the overlay on the first call, and later calls reuse it.
            if (!_instance.EnsureUI()) return;

            SetVis(_instance._root, true);
            // Clearing the image stops the last frame of an earlier video from showing until the
            // new video sends its first frame.
            _instance._image.image = null;

            if (InputUtils.IsMobileOrSimulator)
                MobileUtils.ForceLandscape();

            // Video and audio load concurrently, and Forget lets PlayVideo return right away.
            _instance.StartVideo(url).Forget();
            if (audioPath != null)
                _instance.StartAudio(audioPath).Forget();
        }

        public static void StopVideo()
        {
            if (_instance == null) return;
            _instance.Close();
        }

        private bool EnsureUI()
        {
            if (_root != null) return true;

            var uiDoc = gameObject.AddComponent<UIDocument>();
            // With order 999, this document draws above UIDocuments that use a lower sorting
            // order.
            uiDoc.sortingOrder = 999f;

            // Copies the panel settings of the first other UIDocument found that has them, and if
            // none qualifies, nothing is assigned here.
            foreach (var doc in FindObjectsByType<UIDocument>(FindObjectsSortMode.None))
            {
                if (doc.panelSettings != null && doc.gameObject != gameObject)
                {
                    uiDoc.panelSettings = doc.panelSettings;
                    break;
                }
            }

            _root = new VisualElement
            {
                style =
                {
                    flexGrow = 1,
                    backgroundColor = Color.black,
                    justifyContent = Justify.Center,
                    alignItems = Align.Center
                }
            };
            uiDoc.rootVisualElement.Add(_root);
            // Stays hidden until PlayVideo shows it.
            SetVis(_root, false);

            // --- Video container ---
            var videoContainer = new VisualElement
            {
                style =
                {
                    width = Length.Percent(100),
                    height = Length.Percent(100)
                }
            };
            _root.Add(videoContainer);

            // --- Close button ---
            var closeTex = Resources.Load<Texture2D>("UI/close_btn");
            var closeBtn = new Button
            {
                style =
                {
                    position = Position.Absolute,
                    top = 20,
                    right = 20,
                    width = 48,
                    height = 48,
                    backgroundColor = new Color(0f, 0f, 0f, 0.5f),
                    borderBottomWidth = 0,
                    borderTopWidth = 0,
                    borderLeftWidth = 0,
                    borderRightWidth = 0,
                    borderBottomLeftRadius = 24,
                    borderBottomRightRadius = 24,
                    borderTopLeftRadius = 24,
                    borderTopRightRadius = 24
                }
            };
            if (closeTex != null)
            {
                closeBtn.style.backgroundImage = new StyleBackground(closeTex);
                closeBtn.style.unityBackgroundScaleMode = ScaleMode.ScaleAndCrop;
            }
            else
            {
                // This text glyph is used when the close texture resource cannot be loaded.
                closeBtn.text = "✕";
            }

            closeBtn.clicked += Close;
            _root.Add(closeBtn);

            // --- Video player ---
            _videoPlayer = gameObject.AddComponent<VideoPlayer>();
            // In API-only mode the player draws to no target itself, so frames reach the screen
            // only through the frameReady handler below, which this line turns on.
            _videoPlayer.renderMode = VideoRenderMode.APIOnly;
            _videoPlayer.isLooping = true;
            // Direct output plays the video's own soundtrack without an AudioSource, separately
            // from the theme music.
            _videoPlayer.audioOutputMode = VideoAudioOutputMode.Direct;
            _videoPlayer.sendFrameReadyEvents = true;

            _image = new Image
            {
                scaleMode = ScaleMode.ScaleAndCrop,
                style =
                {
                    width = Length.Percent(100),
                    height = Length.Percent(100)
                }
            };
            videoContainer.Add(_image);

            // Each ready frame hands the player's current texture to the Image.
            _videoPlayer.frameReady += (vp, _) => { _image.image = vp.texture; };
            return true;
        }

        private void Close()
        {
            // The null-conditional matters because StopVideo can call Close before EnsureUI has
            // created the player.
            _videoPlayer?.Stop();
            StopAudio();
            if (_root != null) SetVis(_root, false);
            if (InputUtils.IsMobileOrSimulator)
                MobileUtils.ForcePortrait();
        }

        private async UniTaskVoid StartAudio(string path)
        {
            // The AudioSource is created on the first audio request and reused afterwards.
            if (_audioSource == null)
            {
                _audioSource = gameObject.AddComponent<AudioSource>();
                _audioSource.loop = true;
                _audioSource.playOnAwake = false;
            }

            _audioSource.Stop();

            var req = UnityWebRequestMultimedia.GetAudioClip("file://" + path, AudioType.MPEG);
            // The exception is swallowed here, so a failed request is detected through req.result
            // below.
            try { await req.SendWebRequest(); } catch (UnityWebRequestException) { }

            if (req.result != UnityWebRequest.Result.Success)
            {
                Debug.LogWarning("[QueueVideoPlayer] Failed to load theme music: " + req.error);
                return;
            }

            var clip = DownloadHandlerAudioClip.GetContent(req);
            if (clip == null) return;

            // If the overlay was closed while the clip loaded, the clip is not played.
            if (_root == null || _root.style.display == DisplayStyle.None)
                return;

            _audioSource.clip = clip;
            _audioSource.Play();
        }

        private void StopAudio()
        {
            if (_audioSource == null) return;
            _audioSource.Stop();
            if (_audioSource.clip != null)
            {
                // Each StartAudio call loads a new clip, so the current one is destroyed here to
                // release it.
                Destroy(_audioSource.clip);
                _audioSource.clip = null;
            }
        }

        private async UniTaskVoid StartVideo(string url)
        {
            Debug.Log("[QueueVideoPlayer] Playing: " + url);
            _videoPlayer.url = url;
            _videoPlayer.Prepare();

            // Polls every frame until preparation completes.
            await UniTask.WaitUntil(() => _videoPlayer.isPrepared);

            // Playback is skipped if Close hid the overlay while the video was preparing.
            if (_root.style.display == DisplayStyle.Flex)
                _videoPlayer.Play();
        }

        private static void SetVis(VisualElement el, bool v)
        {
            el.style.display = v ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }
}
