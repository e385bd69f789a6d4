/*
 * Runs the "Research prompts" panel, which scans recent games for missing splat coverage and lists
 * prompts written by the editor LLM. The scan button goes through Run, which blocks re-entry and
 * disables the controls. RunInner then awaits ScanAsync, which calls the researcher's
 * FindGamesNeedingSplatsAsync and then SuggestPromptsAsync, stores the results and builds one row
 * per suggestion. Any failure ends up in the status label, and the controls are re-enabled
 * afterward. Build must run before SetBackendReady, because SetBackendReady writes statusLabel
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Cysharp.Threading.Tasks;
using Color=UnityEngine.Color;

namespace Splats.Internal
{
    /// <summary>
    /// The "Research prompts" flow.
    ///
    /// Scans the most recent games, finds the ones whose splat background is
    /// missing or with no close library match, then has the editor LLM write a fresh,
    /// general environment-panorama prompt for each. The resulting prompts show up ready to
    /// copy, so they drop straight into the Batch tab as new world ideas.
    /// </summary>
    internal class SplatResearchPanel
    {
        private readonly SplatPromptResearcher researcher = new SplatPromptResearcher();
        /// <summary>
        /// Set by Configure and passed to both researcher calls; if Configure is never called this
        /// is the default token, which never cancels.
        /// </summary>
        private System.Threading.CancellationToken token;

        private IntegerField countField;
        private Button scanButton;
        private Button copyAllButton;
        private Label statusLabel;
        private ScrollView results;

        /// <summary>
        /// backendReady and running together gate the scan button and count field, and running also
        /// stops a second scan from starting while one is in flight.
        /// </summary>
        private bool backendReady;
        private bool running;
        /// <summary>
        /// Replaced wholesale after each scan; CopyAll reads whatever the last scan produced.
        /// </summary>
        private List<SplatPromptSuggestion> suggestions = new List<SplatPromptSuggestion>();

        public void Configure(System.Threading.CancellationToken ct)
        {
            token = ct;
        }

        public void SetBackendReady(bool ready)
        {
            backendReady = ready;
            UpdateInteractable();
            // When ready, only an empty or login message is overwritten, so a finished scan's
            // result message stays visible.
            if (!ready)
                statusLabel.text = "Log in to scan games for missing splats.";
            else if (string.IsNullOrEmpty(statusLabel.text) || statusLabel.text.StartsWith("Log in"))
                statusLabel.text = "Ready.";
        }

        public void Build(VisualElement parent)
        {
            parent.Add(SplatStyles.SectionHeader("Research prompts"));
            parent.Add(SplatStyles.Label(
                "Scan recent games for ones with no good splat in the library, then suggest prompts to fill the gaps.",
                11, FontStyle.Normal, SplatStyles.Muted).Wrap());

            var controls = SplatStyles.Row(4);
            // The default of 50 is only a starting value; ScanAsync clamps whatever is entered to
            // at least 1.
            countField = SplatStyles.StyleField(new IntegerField("Games to scan") { value = 50 }, 110);
            countField.style.width = 200;
            controls.Add(countField);
            // Routed through Run so the running/backendReady guard applies to every click.
            scanButton = SplatStyles.Button("Scan games", () => Run(ScanAsync), SplatStyles.Accent, Color.white, 26);
            scanButton.style.marginLeft = 8;
            scanButton.style.width = 130;
            controls.Add(scanButton);
            parent.Add(controls);

            statusLabel = SplatStyles.Label("Ready.", 11, FontStyle.Italic, SplatStyles.Muted);
            statusLabel.style.marginTop = 6;
            statusLabel.style.whiteSpace = WhiteSpace.Normal;
            parent.Add(statusLabel);

            copyAllButton = SplatStyles.Button("Copy all prompts", CopyAll, SplatStyles.Neutral, SplatStyles.Text, 26);
            copyAllButton.style.marginTop = 6;
            // Stays disabled until a scan yields at least one suggestion.
            copyAllButton.SetEnabled(false);
            parent.Add(copyAllButton);

            results = new ScrollView(ScrollViewMode.Vertical);
            results.style.flexGrow = 1;
            results.style.marginTop = 6;
            parent.Add(results);
        }

        void UpdateInteractable()
        {
            // The null-conditionals let this run before Build has created the controls.
            scanButton?.SetEnabled(backendReady && !running);
            countField?.SetEnabled(backendReady && !running);
        }

        async UniTask ScanAsync()
        {
            // Old rows and suggestions are cleared first so Copy all never mixes results from two
            // scans.
            results.Clear();
            suggestions.Clear();
            copyAllButton.SetEnabled(false);
            statusLabel.text = "Scanning games…";

            // Mathf.Max turns 0 or -5 into 1; the callback rewrites the status after each chunk,
            // e.g. "6/50", "12/50".
            var needy = await researcher.FindGamesNeedingSplatsAsync(
                Mathf.Max(1, countField.value),
                (done, total) => statusLabel.text = $"Scanning games… {done}/{total}",
                token);

            // Returning here leaves suggestions empty, so Copy all stays disabled.
            if (needy.Count == 0)
            {
                statusLabel.text = "All scanned games already have splat coverage.";
                return;
            }

            statusLabel.text = $"{needy.Count} game(s) need splats — writing prompts…";
            var written = await researcher.SuggestPromptsAsync(needy, token);
            // Only suggestions whose gameId matched a scanned game come back, so this count can be
            // lower than needy.Count.
            suggestions = written;

            foreach (var suggestion in suggestions)
                results.Add(BuildRow(suggestion));

            copyAllButton.SetEnabled(suggestions.Count > 0);
            statusLabel.text = $"{suggestions.Count} prompt(s) ready — copy them into the Batch tab.";
        }

        VisualElement BuildRow(SplatPromptSuggestion s)
        {
            var row = new VisualElement();
            row.style.backgroundColor = SplatStyles.PaneBg;
            SplatStyles.SetPadding(row, 8);
            SplatStyles.SetRadius(row, 4);
            row.style.marginBottom = 6;

            row.Add(SplatStyles.Label(s.Title + "  —  " + s.Reason, 12, FontStyle.Bold, SplatStyles.Text).Wrap());

            var body = new TextField { multiline = true, value = s.Prompt, isReadOnly = true };
            SplatStyles.StyleField(body, 130);
            // Looks up the inner input element by its USS class to give the multiline field a
            // minimum height; it is skipped if that element is not found.
            var input = body.Q(null, "unity-base-field__input");
            if (input != null) input.style.minHeight = 44;
            row.Add(body);

            if (s.Keywords.Count > 0)
                row.Add(SplatStyles.Label("Keywords: " + string.Join(", ", s.Keywords), 10, FontStyle.Italic, SplatStyles.Muted).Wrap());

            // The lambda captures this row's suggestion, so each button copies only its own
            // prompt.
            var copyBtn = SplatStyles.Button("Copy prompt", () => GUIUtility.systemCopyBuffer = s.Prompt,
                SplatStyles.Neutral, SplatStyles.Text, 26);
            copyBtn.style.marginTop = 4;
            row.Add(copyBtn);

            return row;
        }

        private void CopyAll()
        {
            // Puts one prompt per line, in the same order as the rows.
            GUIUtility.systemCopyBuffer = string.Join("\n", suggestions.Select(s => s.Prompt));
        }

        private void Run(Func<UniTask> action)
        {
            // Clicks that arrive while a scan is running or before login are ignored.
            if (running || !backendReady) return;
            running = true;
            UpdateInteractable();
            // Fire-and-forget; RunInner catches its own exceptions, so nothing escapes here.
            RunInner(action).Forget();
        }

        private async UniTaskVoid RunInner(Func<UniTask> action)
        {
            try
            {
                await action();
            }
            catch (OperationCanceledException)
            {
                // Cancelled.
            }
            catch (Exception e)
            {
                // On cancellation the status keeps its last progress text; any other error is
                // shown here and logged in full.
                statusLabel.text = "Failed: " + e.Message;
                Debug.LogError($"[SplatResearch] {e}");
            }
            finally
            {
                // Runs on every outcome, so the controls are always unlocked again.
                running = false;
                UpdateInteractable();
            }
        } 
    }

    /// <summary>Display helpers for the research panel.</summary>
    static class SplatLabelExtensions
    {
        /// <summary>
        /// Returns the same label so it can be chained straight after SplatStyles.Label.
        /// </summary>
        public static Label Wrap(this Label label)
        {
            label.style.whiteSpace = WhiteSpace.Normal;
            return label;
        }
    }
}
