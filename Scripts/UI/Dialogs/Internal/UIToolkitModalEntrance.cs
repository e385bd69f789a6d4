/*
 * Plays a DOTween entrance for a UI Toolkit dialog root. SchedulePlay zeroes the panel's opacity,
 * and the backdrop's when it is marked to fade in, then a coroutine waits one frame and calls
 * Play. Play finds the panel by a chain of names and starts it transparent, 60px down and at 96%
 * scale. It builds one master sequence, with the root as its id, that fades, lifts and grows the
 * panel over 0.33 s. Buttons and df-fx elements are then staggered in from top to bottom. Cancel
 * and every new Play kill tweens by that id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.Dialogs.Internal
{
    /// <summary>
    /// UI Toolkit panels as an independent screen: there is no "source" button, so the panel enters from
    /// center with a subtle rise + pop (<see cref="UIPopupEntranceAnimations"/>).
    /// </summary>
    public static class UIToolkitModalEntrance
    {
        /// <summary>Kill in-flight tweens.</summary>
        public static void Cancel(VisualElement root)
        {
            // Play uses the root as its sequence id, so this stops any entrance still running for
            // that root.
            if (root != null)
                DOTween.Kill(root);
        }

        public static void SchedulePlay(VisualElement root, MonoBehaviour host)
        {
            if (root == null || host == null)
                return;

            // Prime hidden state before Show so frame 1 never paints the fully visible UI.
            PrimeHidden(root);
            // Play runs one frame later from a coroutine on host, so destroying or deactivating
            // host before then means Play never runs.
            host.StartCoroutine(PlayDeferred(root));
        }

        static IEnumerator PlayDeferred(VisualElement root)
        {
            yield return null;
            Play(root);
        }

        static void PrimeHidden(VisualElement root)
        {
            var panel = ResolvePanel(root);
            if (panel != null)
                panel.style.opacity = 0f;

            var backdrop = root.Q<VisualElement>(name: "backdrop");
            // Only backdrops with the fade-in class are zeroed here. This matches ApplyBackdrop,
            // which animates just those backdrops and sets all others straight to full opacity.
            if (backdrop != null && backdrop.ClassListContains("df-backdrop-fade-in"))
                backdrop.style.opacity = 0f;
        }

        /// <summary>
        /// Names are tried in order and the first element found wins, so a root holding both
        /// dialog-panel and panel animates only dialog-panel.
        /// </summary>
        static VisualElement ResolvePanel(VisualElement root) =>
            root.Q<VisualElement>(name: "dialog-panel")
            ?? root.Q<VisualElement>(name: "panel")
            ?? root.Q<VisualElement>(name: "popup-container")
            ?? root.Q<VisualElement>(name: "popup-dialog");

        public static void Play(VisualElement root)
        {
            if (root == null)
                return;

            DOTween.Kill(root);

            var panel = ResolvePanel(root);
            // Without a recognised panel no sequence is built: the backdrop is simply shown, and
            // stagger elements keep whatever styles they have.
            if (panel == null)
            {
                ShowBackdropInstantNoSequence(root);
                return;
            }

            const float panelFromOp = 0f;
            const float panelFromTy = 60f;
            const float panelFromSc = 0.96f;

            panel.style.opacity = panelFromOp;
            SetTranslateY(panel, panelFromTy);
            panel.style.scale = new Scale(new Vector3(panelFromSc, panelFromSc, 1f));

            // The root as id lets Cancel and later Play calls find this sequence. SetUpdate(true)
            // makes it ignore Time.timeScale, so it still plays while the game is paused.
            var master = DOTween.Sequence().SetId(root).SetUpdate(true);

            ApplyBackdrop(root, master);

            // DOTween.To needs a getter and a setter over a variable. These locals hold each
            // tween's current value, and each setter also copies that value into the style.
            float pOp = panelFromOp;
            float pTy = panelFromTy;
            float pSc = panelFromSc;

            master.Insert(0f,
                DOTween.To(() => pOp, v =>
                    {
                        pOp = v;
                        panel.style.opacity = v;
                    }, 1f, 0.33f)
                    .SetEase(UIPopupEntranceAnimations.PanelEase));

            master.Insert(0f,
                DOTween.To(() => pTy, y =>
                    {
                        pTy = y;
                        SetTranslateY(panel, y);
                    }, 0f, 0.33f)
                    .SetEase(UIPopupEntranceAnimations.PanelEase));

            master.Insert(0f,
                DOTween.To(() => pSc, s =>
                    {
                        pSc = s;
                        panel.style.scale = new Scale(new Vector3(s, s, 1f));
                    }, 1f, 0.33f)
                    .SetEase(UIPopupEntranceAnimations.PanelEase));

            var staggerEls = CollectStaggerTargets(panel);

            const float tStart = 0.1f;
            const float btnRise = 14f;
            const float btnDur = 0.24f;
            float acc = 0f;
            foreach (var el in staggerEls)
            {
                // ty and op are declared inside the loop so that each element's closures capture
                // their own values. Moving them outside the loop would make all elements share one
                // pair of values.
                float ty = btnRise;
                float op = 0f;
                el.style.opacity = op;
                SetTranslateY(el, ty);

                // Start times step by 0.05 s from 0.1 s. The third element starts at 0.2 s and,
                // lasting 0.24 s, ends at 0.44 s, after the 0.33 s panel tweens have finished.
                float t = tStart + acc;
                master.Insert(t,
                    DOTween.To(() => op, o =>
                        {
                            op = o;
                            el.style.opacity = o;
                        }, 1f, btnDur)
                        .SetEase(UIPopupEntranceAnimations.ButtonEase));

                master.Insert(t,
                    DOTween.To(() => ty, y =>
                        {
                            ty = y;
                            SetTranslateY(el, y);
                        }, 0f, btnDur)
                        .SetEase(UIPopupEntranceAnimations.ButtonEase));

                InsertBorderPolishIfPresent(master, el, t);
                acc += 0.05f;
            }
        }

        static readonly string[] NamedStaggerElements =
        {
            "reject-btn", "accept-btn", "buy-credits-btn", "continue-btn", "no-btn",
            "startover-btn", "submit-btn", "cancel-btn", "confirm-btn", "close-btn",
            "play-btn", "share-btn", "publish-btn", "record-btn", "upload-btn"
        };

        static void ShowBackdropInstantNoSequence(VisualElement root)
        {
            var backdrop = root.Q<VisualElement>(name: "backdrop");
            if (backdrop == null)
                return;
            backdrop.style.display = DisplayStyle.Flex;
            backdrop.style.opacity = 1f;

            if (backdrop.ClassListContains("gp-backdrop") || backdrop.ClassListContains("insp-backdrop"))
                backdrop.style.backgroundColor = new StyleColor(new Color(0f, 0f, 0f, 0.6f));
        }

        static void ApplyBackdrop(VisualElement root, Sequence master)
        {
            var backdrop = root.Q<VisualElement>(name: "backdrop");
            if (backdrop == null)
                return;

            backdrop.style.display = DisplayStyle.Flex;

            float ba;
            if (backdrop.ClassListContains("df-backdrop-fade-in"))
            {
                backdrop.style.opacity = 0f;
                ba = 0f;
                master.Insert(0f,
                    DOTween.To(() => ba, v =>
                        {
                            ba = v;
                            backdrop.style.opacity = v;
                        }, 1f, 0.33f)
                        .SetEase(UIPopupEntranceAnimations.PanelEase));
            }
            else
            {
                backdrop.style.opacity = 1f;
            }

            if (backdrop.ClassListContains("gp-backdrop") || backdrop.ClassListContains("insp-backdrop"))
                backdrop.style.backgroundColor = new StyleColor(new Color(0f, 0f, 0f, 0.6f));
        }

        static void SetTranslateY(VisualElement el, float yPx)
        {
            el.style.translate = new Translate(new Length(0f), new Length(yPx, LengthUnit.Pixel));
        }

        static List<VisualElement> CollectStaggerTargets(VisualElement panel)
        {
            var seen = new HashSet<VisualElement>();
            // A panel with fb-skip-stagger keeps submit-btn and cancel-btn out of the stagger,
            // whether they are found by name or by the df-fx class.
            var skipGrid = panel.ClassListContains("fb-skip-stagger");

            foreach (var name in NamedStaggerElements)
            {
                if (skipGrid && (name == "submit-btn" || name == "cancel-btn"))
                    continue;
                var e = panel.Q<VisualElement>(name: name);
                if (e != null)
                    seen.Add(e);
            }

            foreach (var el in panel.Query<VisualElement>(className: "df-fx").Build())
            {
                if (skipGrid && (el.name == "submit-btn" || el.name == "cancel-btn"))
                    continue;
                // The set drops duplicates, so an element that is both named in the list and
                // carries df-fx is animated only once.
                seen.Add(el);
            }

            var list = seen.ToList();
            // Sorting by the top edge of worldBound makes the stagger run top to bottom on screen,
            // regardless of list or tree order.
            list.Sort((a, b) => a.worldBound.yMin.CompareTo(b.worldBound.yMin));
            return list;
        }

        static void InsertBorderPolishIfPresent(Sequence master, VisualElement el, float t0)
        {
            // Elements whose left border is thinner than half a pixel get no border tween. The
            // left side's width and colour stand in for all four sides.
            if (el.resolvedStyle.borderLeftWidth < 0.5f)
                return;

            var target = el.resolvedStyle.borderLeftColor;
            // The border starts at 35% of its resolved alpha and tweens back to full alpha with
            // the button timing. For example, an alpha of 0.8 starts at 0.28.
            float fromA = Mathf.Clamp01(target.a * 0.35f);

            var fromCol = new Color(target.r, target.g, target.b, fromA);
            el.style.borderLeftColor = fromCol;
            el.style.borderRightColor = fromCol;
            el.style.borderTopColor = fromCol;
            el.style.borderBottomColor = fromCol;

            float cur = fromA;
            master.Insert(t0,
                DOTween.To(() => cur, v =>
                    {
                        cur = v;
                        var c = new Color(target.r, target.g, target.b, v);
                        el.style.borderLeftColor = c;
                        el.style.borderRightColor = c;
                        el.style.borderTopColor = c;
                        el.style.borderBottomColor = c;
                    }, target.a, 0.24f)
                    .SetEase(UIPopupEntranceAnimations.ButtonEase));
        }
    }
}
