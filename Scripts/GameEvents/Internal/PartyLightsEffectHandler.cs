/*
 * Runs a timed disco light show over a room. ApplyEffect saves and dims ambient light and the
 * lights on this object and its children, spawns four spotlights with additive cone beams plus a
 * stop light and a strobe under this object, and swaps background music for a party clip when one
 * loads. Update drives everything from Time.time in 4 s cycles: 3.2 s of sweeping, colour-cycling
 * spots, then 0.8 s frozen in one pulsing colour. RemoveEffect, also called from OnDestroy, fades
 * the saved music back, restores ambient and intensities and destroys what was spawned; IsActive
 * makes each call run once per activation.
 */
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

namespace GameEvents.Internal
{
    /// <summary>
    /// Ongoing disco party effect: colored spotlights with beams cycling around the room.
    /// During the last 0.8s of every cycle, all lights switch to a pulsing STOP signal.
    /// Attach to the target object. Call ApplyEffect when the event triggers,
    /// RemoveEffect when it ends. Existing child lights are dimmed while active.
    /// </summary>
    public class PartyLightsEffectHandler : MonoBehaviour
    {
        /// <summary>
        /// Update does nothing while false, and repeated ApplyEffect or RemoveEffect calls are
        /// ignored.
        /// </summary>
        public bool IsActive { get; private set; }

        /// <summary>
        /// Each light paired with its intensity before DimFactor was applied, so RemoveEffect can
        /// restore the exact value.
        /// </summary>
        private readonly List<(Light light, float originalWeight)> dimmedLights = new();
        /// <summary>
        /// Root objects created by ApplyEffect; destroying them also destroys their child beams.
        /// </summary>
        private readonly List<GameObject> spawnedObjects = new();
        private Color originalAmbientColor;
        private float originalAmbientIntensity;

        // Saved room background music state — restored when the party ends.
        private static AudioClip? partyMusicClip;
        /// <summary>
        /// Captured by StartPartyMusic and consumed once by StopPartyMusic.
        /// </summary>
        private AudioClip? savedBgClip;
        private float savedBgVolume;
        private bool wasBgMusicPlaying;
        private const float MusicFadeDuration = 1f;
        private const float PartyMusicVolume = 0.7f;

        /// <summary>
        /// Disco colors — saturated, high-contrast.
        /// </summary>
        private static readonly Color[] DiscoColors =
        {
            new(1f, 0.05f, 0.2f),   // hot red
            new(0.1f, 0.3f, 1f),    // electric blue
            new(0f, 1f, 0.4f),      // neon green
            new(0.8f, 0f, 1f),      // purple
            new(1f, 0.85f, 0f),     // gold
            new(1f, 0.15f, 0.6f),   // hot pink
            new(0f, 0.9f, 1f),      // cyan
            new(1f, 0.5f, 0f),      // orange
        };

        /// <summary>
        /// A light at intensity 2 runs at 0.4 during the party.
        /// </summary>
        private const float DimFactor = 0.2f;
        /// <summary>
        /// Length of every per-spot array; the rotation, colour-speed and start-angle tables must
        /// hold this many entries.
        /// </summary>
        private const int SpotCount = 4;

        // Spotlight instances
        private readonly Light[] spotLights = new Light[SpotCount];
        private readonly Transform[] spotTransforms = new Transform[SpotCount];
        private readonly MeshRenderer[] beamRenderers = new MeshRenderer[SpotCount];
        private readonly Material[] beamMaterials = new Material[SpotCount];

        // Stop light — single bright center point for the stop signal
        private Light? stopLight;

        // Strobe light, flashing outside the stop signal
        private Light? strobeLight;

        // Geometry parameters (set in ApplyEffect)
        private Bounds bounds;
        private float beamLength;

        // Animation parameters
        private static readonly float[] SpotRotSpeeds = { 45f, -60f, 35f, -50f };
        /// <summary>
        /// Palette steps per second for each spot, so spots pass through colours at different
        /// rates.
        /// </summary>
        private static readonly float[] SpotColorSpeeds = { 1.4f, 1.8f, 1.1f, 2.2f };
        private static readonly float[] SpotStartAngles = { 0f, 90f, 180f, 270f };
        private const float CycleDuration = 4f;
        /// <summary>
        /// With a 4 s cycle the normal phase covers cycle time 0 to 3.2 s and the stop signal 3.2
        /// to 4 s.
        /// </summary>
        private const float StopDuration = 0.8f; // last 0.8s = stop signal

        /// <summary>
        /// Chosen once per stop phase so the spots, stop light and ambient share one colour.
        /// </summary>
        private int stopColorIndex;
        /// <summary>
        /// Spot headings captured on entering the stop phase and held until it ends.
        /// </summary>
        private readonly float[] frozenYAngles = new float[SpotCount];

        private static readonly int ColorProp = Shader.PropertyToID("_BaseColor");
        // Mesh for cone beams (pointing along +Z)
        private static Mesh? coneMesh;

        public void ApplyEffect(Bounds roomBounds)
        {
            if (IsActive) return;
            IsActive = true;
            bounds = roomBounds;
            // Example: a 10 x 4 x 10 room has a diagonal of about 14.7, giving beams about 8.1
            // long and a light range of about 10.3.
            beamLength = roomBounds.size.magnitude * 0.55f;

            // Dim ambient
            originalAmbientColor = RenderSettings.ambientLight;
            // Originals are saved before the dark purple ambient is set so RemoveEffect can put
            // them back.
            originalAmbientIntensity = RenderSettings.ambientIntensity;
            RenderSettings.ambientLight = new Color(0.08f, 0.05f, 0.15f);
            RenderSettings.ambientIntensity = 0.4f;

            // Dim existing lights
            dimmedLights.Clear();
            // Runs before any spot is spawned, so only pre-existing lights, inactive ones
            // included, are dimmed and recorded.
            foreach (var light in GetComponentsInChildren<Light>(true))
            {
                dimmedLights.Add((light, light.intensity));
                light.intensity *= DimFactor;
            }

            // Create spotlights at ceiling level
            spawnedObjects.Clear();
            float ceilingY = roomBounds.max.y - 0.05f;
            Vector3 roomCenter = roomBounds.center;
            float range = roomBounds.size.magnitude * 0.7f;

            // Create cone mesh once (shared across all spotlights)
            if (coneMesh == null)
                coneMesh = CreateConeMesh(16);

            // All spots start at one point above the room centre, differing only in heading, and
            // share one static cone mesh built on first use.
            for (var i = 0; i < SpotCount; i++)
            {
                var spotObj = new GameObject($"DiscoSpot_{i}");
                spotObj.transform.SetParent(transform);
                spotObj.transform.position = new Vector3(roomCenter.x, ceilingY, roomCenter.z);
                // A positive 50 degree pitch tilts the spot's forward axis down toward the floor.
                spotObj.transform.rotation = Quaternion.Euler(50f, SpotStartAngles[i], 0f);

                // Spotlight
                var light = spotObj.AddComponent<Light>();
                light.type = LightType.Spot;
                light.spotAngle = 35f;
                light.innerSpotAngle = 15f;
                light.intensity = 4f;
                light.range = range;
                light.color = DiscoColors[i % DiscoColors.Length];
                light.shadows = LightShadows.None;

                // Beam child (cone pointing forward, along local +Z)
                var beamObj = new GameObject($"Beam_{i}");
                // Not keeping world position, with zero local offset and rotation, puts the cone's
                // apex at the light and along its forward axis.
                beamObj.transform.SetParent(spotObj.transform, false);
                beamObj.transform.localPosition = Vector3.zero;
                beamObj.transform.localRotation = Quaternion.identity;
                // The unit cone is stretched to beamLength along Z and to 15% of it across, so its
                // far-end radius is 0.15 x beamLength.
                beamObj.transform.localScale = new Vector3(
                    beamLength * 0.15f, beamLength * 0.15f, beamLength);

                var mf = beamObj.AddComponent<MeshFilter>();
                mf.sharedMesh = coneMesh;

                // Volumetric beam material (unlit transparent)
                var beamMat = CreateBeamMaterial(DiscoColors[i % DiscoColors.Length]);
                // One material per spot so colours can differ; RemoveEffect destroys these.
                beamMaterials[i] = beamMat;

                var mr = beamObj.AddComponent<MeshRenderer>();
                mr.sharedMaterial = beamMat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                beamRenderers[i] = mr;

                spotLights[i] = light;
                spotTransforms[i] = spotObj.transform;
                spawnedObjects.Add(spotObj);
            }

            // Create stop light (point light in center, initially off)
            var stopObj = new GameObject("StopLight");
            stopObj.transform.SetParent(transform);
            stopObj.transform.position = new Vector3(roomCenter.x, ceilingY, roomCenter.z);
            stopLight = stopObj.AddComponent<Light>();
            stopLight.type = LightType.Point;
            stopLight.intensity = 0f;
            stopLight.range = range;
            stopLight.color = DiscoColors[0];
            stopLight.shadows = LightShadows.None;
            spawnedObjects.Add(stopObj);

            // Create strobe light (point light, initially off)
            var strobeObj = new GameObject("DiscoStrobe");
            strobeObj.transform.SetParent(transform);
            strobeObj.transform.position = new Vector3(roomCenter.x, ceilingY, roomCenter.z);
            strobeLight = strobeObj.AddComponent<Light>();
            strobeLight.type = LightType.Point;
            strobeLight.intensity = 0f;
            strobeLight.range = range;
            strobeLight.color = Color.white;
            strobeLight.shadows = LightShadows.None;
            spawnedObjects.Add(strobeObj);

            StartPartyMusic();
        }

        private void Update()
        {
            if (!IsActive) return;

            float t = Time.time;
            // Example: at t = 13.5, cycleT is 1.5, so spots are in the normal phase.
            float cycleT = t % CycleDuration;
            float stopStart = CycleDuration - StopDuration;
            bool isStopping = cycleT >= stopStart;
            // Runs 0 to 1 across the stop phase; cycleT 3.6 gives 0.5.
            float stopProgress = isStopping ? (cycleT - stopStart) / StopDuration : 0f;

            // Freeze spotlight angles at the start of STOP
            if (isStopping && stopProgress < Time.deltaTime / StopDuration + 0.01f)
            {
                // Entry is recognised as any frame whose progress is below one frame's share plus
                // 0.01 (about 0.031 at 60 fps). The index is the cycle count modulo the palette: t
                // = 13.3 gives cycle 3 and colour 3.
                stopColorIndex = Mathf.FloorToInt(t / CycleDuration) % DiscoColors.Length;
                for (int i = 0; i < SpotCount; i++)
                {
                    if (spotTransforms[i] != null)
                        frozenYAngles[i] = spotTransforms[i].eulerAngles.y;
                }
            }

            for (var i = 0; i < SpotCount; i++)
            {
                var trans = spotTransforms[i];
                if (trans == null) continue;

                if (isStopping)
                {
                    // STOP SIGNAL: fixed tilt, frozen heading, pulsing in the stop color
                    trans.eulerAngles = new Vector3(45f, frozenYAngles[i], 0f);
                    Color stopColor = DiscoColors[stopColorIndex];
                    spotLights[i].color = stopColor;

                    // Pulse intensity strongly for stop signal emphasis
                    float stopPulse = (stopProgress * 3f) % 1f < 0.5f ? 6f : 0.5f;
                    spotLights[i].intensity = stopPulse;

                    // Beam: alpha pulses with the light
                    Color stopBeamCol = stopColor;
                    stopBeamCol.a = (stopProgress * 3f) % 1f < 0.5f ? 0.5f : 0.15f;
                    if (beamMaterials[i] != null)
                    {
                        beamMaterials[i].SetColor(ColorProp, stopBeamCol);
                    }
                }
                else
                {
                    // NORMAL: rotate sweeping, color cycle, beam alpha variation
                    trans.Rotate(Vector3.up, SpotRotSpeeds[i] * Time.deltaTime, Space.World);
                    var euler = trans.eulerAngles;
                    // Pitch is rewritten each frame to swing between 25 and 55 degrees,
                    // phase-shifted 1.5 radians per spot.
                    euler.x = 40f + 15f * Mathf.Sin(t * 0.8f + i * 1.5f);
                    trans.eulerAngles = euler;

                    // For spot 0 at t = 1 the value is 1.4, blending 40% from colour 1 toward
                    // colour 2; after the last colour it wraps to the first.
                    float colorIndex = (t * SpotColorSpeeds[i] + i * 2f) % DiscoColors.Length;
                    int fromIdx = Mathf.FloorToInt(colorIndex);
                    int toIdx = (fromIdx + 1) % DiscoColors.Length;
                    Color col = Color.Lerp(
                        DiscoColors[fromIdx], DiscoColors[toIdx], colorIndex - fromIdx);

                    spotLights[i].color = col;
                    // Intensity ranges 3 to 5; the beam alpha below uses the same sine so each
                    // beam brightens with its light.
                    spotLights[i].intensity = 3f + 2f * Mathf.Abs(Mathf.Sin(t * 4f + i * 1.2f));

                    if (beamMaterials[i] != null)
                    {
                        float beamAlpha = 0.3f + 0.15f * Mathf.Abs(Mathf.Sin(t * 4f + i * 1.2f));
                        Color beamCol = col;
                        beamCol.a = beamAlpha;
                        beamMaterials[i].SetColor(ColorProp, beamCol);
                    }
                }
            }

            // Stop light — lit in the stop color during stop phase
            if (stopLight != null)
            {
                if (isStopping)
                {
                    stopLight.color = DiscoColors[stopColorIndex];
                    // Rises from 4 at the start of the stop phase to 6 halfway, then back to 4.
                    stopLight.intensity = 4f + 2f * Mathf.Sin(stopProgress * Mathf.PI);
                }
                else
                {
                    stopLight.intensity = 0f;
                }
            }

            // Strobe flashes outside the stop phase
            if (strobeLight != null)
            {
                if (!isStopping)
                {
                    // Repeats every 0.8 s: a flash of 6 for the first 0.04 s, and a flash of 4
                    // from 0.10 to 0.14 s only in even-numbered periods.
                    float pulseCycle = t % StopDuration;
                    float strobe = 0f;
                    if (pulseCycle < 0.04f) strobe = 6f;
                    else if (pulseCycle > 0.10f && pulseCycle < 0.14f &&
                             Mathf.FloorToInt(t / StopDuration) % 2 == 0)
                        strobe = 4f;
                    strobeLight.intensity = strobe;
                }
                else
                {
                    strobeLight.intensity = 0f;
                }
            }

            // Ambient
            if (isStopping)
            {
                // Stop ambient sits 30% of the way from near-black purple to the stop colour.
                var stopColor = DiscoColors[stopColorIndex];
                RenderSettings.ambientLight = Color.Lerp(
                    new Color(0.05f, 0.03f, 0.1f), stopColor, 0.3f);
            }
            else
            {
                // Hue completes one turn every 10 s while brightness pulses between 0.15 and 0.45.
                float ambientPulse = 0.3f + 0.15f * Mathf.Sin(t * 4f);
                RenderSettings.ambientLight = Color.HSVToRGB(
                    (t * 0.1f) % 1f, 0.6f, ambientPulse);
            }
        }

        public void RemoveEffect()
        {
            if (!IsActive) return;
            IsActive = false;

            StopPartyMusic();

            // Update changes only ambientLight, but both values saved in ApplyEffect are restored.
            RenderSettings.ambientLight = originalAmbientColor;
            RenderSettings.ambientIntensity = originalAmbientIntensity;

            // Destroy beam materials
            for (var i = 0; i < SpotCount; i++)
            {
                // Materials made with new Material are not removed when their objects are
                // destroyed, so they are destroyed here.
                if (beamMaterials[i] != null)
                    Destroy(beamMaterials[i]);
                beamMaterials[i] = null;
                beamRenderers[i] = null;
            }

            // Destroy spawned objects
            foreach (var obj in spawnedObjects)
            {
                if (obj != null) Destroy(obj);
            }
            spawnedObjects.Clear();
            strobeLight = null;
            stopLight = null;
            for (var i = 0; i < SpotCount; i++)
            {
                spotLights[i] = null;
                spotTransforms[i] = null;
            }

            // Restore original light intensities
            foreach (var (light, originalIntensity) in dimmedLights)
            {
                // Lights destroyed during the party are skipped by Unity's overloaded null check.
                if (light != null)
                    light.intensity = originalIntensity;
            }
            dimmedLights.Clear();
        }

        private void OnDestroy()
        {
            // Restores scene-wide ambient and music if the component dies while active; otherwise
            // the IsActive guard makes this do nothing.
            RemoveEffect();
        }

        // ── Background Music ───────────────────────────────────

        private void StartPartyMusic()
        {
            // Loaded once into a static field shared by all instances; if the resource is missing,
            // the party runs without music.
            if (partyMusicClip == null)
                partyMusicClip = Resources.Load<AudioClip>("RoomEffects/PartyMusic");

            if (partyMusicClip == null) return;

            var sources = AudioManager.Obj?.Sources;
            if (sources == null) return;

            // Save what's currently playing on BackgroundMusic so it can be restored.
            wasBgMusicPlaying = sources.IsPlaying(AudioSourceType.BackgroundMusic);
            // Playing state, clip and volume are read before fading so StopPartyMusic can return
            // to them.
            savedBgClip = sources.GetClip(AudioSourceType.BackgroundMusic);
            savedBgVolume = sources.GetVolume(AudioSourceType.BackgroundMusic);

            // Fade out existing bg, then fade in party music.
            sources.FadeOut(AudioSourceType.BackgroundMusic, MusicFadeDuration)
                .OnComplete(() =>
                {
                    // The party clip fades in only when the 1 s fade-out tween completes, so the
                    // switch takes about 2 s.
                    sources.FadeIn(AudioSourceType.BackgroundMusic, partyMusicClip,
                        PartyMusicVolume, MusicFadeDuration);
                });
        }

        private void StopPartyMusic()
        {
            var sources = AudioManager.Obj?.Sources;
            if (sources == null) return;

            // Copied to locals for the completion closure because the field is cleared at once, so
            // a second call does not restore again.
            var clipToRestore = savedBgClip;
            float volumeToRestore = savedBgVolume;
            // Only restore if there was something playing AND the clip is still alive.
            bool restore = wasBgMusicPlaying && clipToRestore != null;
            savedBgClip = null;

            if (restore)
            {
                sources.FadeOut(AudioSourceType.BackgroundMusic, MusicFadeDuration)
                    .OnComplete(() =>
                    {
                        sources.FadeIn(AudioSourceType.BackgroundMusic, clipToRestore!,
                            volumeToRestore, MusicFadeDuration);
                    });
            }
            else
            {
                // With nothing to restore, the party music fades out and no clip is faded in.
                sources.FadeOut(AudioSourceType.BackgroundMusic, MusicFadeDuration);
            }
        }

        private static Material CreateBeamMaterial(Color color)
        {
            // Unlit transparent material for volumetric beam effect
            var mat = new Material(
                Shader.Find("Universal Render Pipeline/Particles/Unlit") ??
                Shader.Find("Particles/Standard Unlit"));

            // Make it transparent — set URP surface type via keywords and properties
            mat.SetFloat("_Surface", 1f);     // 0 = Opaque, 1 = Transparent
            mat.SetFloat("_Blend", 1f);
            // SrcAlpha with One is additive blending, so overlapping beams add their brightness.
            mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            // Depth writes are off so beams do not hide each other or what lies behind them.
            mat.SetInt("_ZWrite", 0);
            mat.SetFloat("_SoftParticlesEnabled", 0f);
            // 3000 is the start of Unity's Transparent queue, so beams draw after opaque geometry.
            mat.renderQueue = 3000;
            mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            mat.EnableKeyword("_ALPHAPREMULTIPLY_ON");

            color.a = 0.4f;
            mat.SetColor(ColorProp, color);
            return mat;
        }

        /// <summary>
        /// Creates a simple cone mesh pointing along +Z.
        /// Apex at the origin, base at Z=1. Vertex alpha fades from apex to base.
        /// </summary>
        private static Mesh CreateConeMesh(int segments)
        {
            // Index 0 is the apex, 1 to segments the base ring and segments + 1 the base centre;
            // 16 segments give 18 vertices and 32 triangles.
            var vertices = new Vector3[segments + 2];
            var colors = new Color[segments + 2];
            int[] triangles = new int[segments * 6]; // side triangles + end cap

            // Apex at the origin
            vertices[0] = Vector3.zero;
            colors[0] = new Color(1f, 1f, 1f, 0.85f);

            // Base ring at Z=1
            for (int i = 0; i < segments; i++)
            {
                float angle = (float)i / segments * Mathf.PI * 2f;
                vertices[i + 1] = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 1f);
                colors[i + 1] = new Color(1f, 1f, 1f, 0.1f);
            }

            // Base center
            vertices[segments + 1] = new Vector3(0, 0, 1f);
            colors[segments + 1] = new Color(1f, 1f, 1f, 0.15f);

            // Side triangles
            for (int i = 0; i < segments; i++)
            {
                int next = (i + 1) % segments;
                triangles[i * 3]     = 0;           // apex
                triangles[i * 3 + 1] = i + 1;       // ring current
                triangles[i * 3 + 2] = next + 1;    // ring next
            }

            // End cap triangles
            int capStart = segments * 3;
            for (int i = 0; i < segments; i++)
            {
                int next = (i + 1) % segments;
                triangles[capStart + i * 3]     = segments + 1; // base center
                triangles[capStart + i * 3 + 1] = next + 1;     // ring next
                triangles[capStart + i * 3 + 2] = i + 1;        // ring current
            }

            var mesh = new Mesh
            {
                vertices = vertices,
                colors = colors,
                triangles = triangles
            };
            // Ring vertices are shared by side and cap triangles, so their recalculated normals
            // are averaged across both.
            mesh.RecalculateNormals();
            return mesh;
        }
    }
}
