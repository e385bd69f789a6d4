/*
 * A modal feedback dialog that collects a 1–10 fun rating, an optional problem report, a feature
 * request and other free text, and posts them to the backend for one game. Open stores the
 * caller's callbacks, fixes the game id, then activates the GameObject; activation runs OnEnable,
 * which looks up the elements, wires the handlers, clears the form, plays the entrance animation
 * and takes a hold on the shared blur backdrop. Submit and Cancel each run their callback and then
 * deactivate the object, and OnDisable unhooks the auto-grow handlers and releases the blur. The
 * three multiline fields resize themselves through deferred text measurement whenever their text
 * or width changes.
 */
using UnityEngine;
using UnityEngine.UIElements;
using System;
using Cysharp.Threading.Tasks;
using UI;
using UI.ButtonFX;
using UI.Dialogs.Internal;
using Backend;

namespace Feedback
{
    public class FeedbackUI : BaseUI<FeedbackUI>
    {
        /// <summary>
        /// Static, so it outlives any one dialog for the session; Open falls back to it when no
        /// game is current.
        /// </summary>
        private static string lastPlayedGameId = null;

        protected override bool IsExclusive => true;

        /// <summary>
        /// Set by Open and run only after the backend reports success; OpenAsync routes it into its
        /// completion source.
        /// </summary>
        private Action<FeedbackData> onSubmit;
        /// <summary>
        /// Run by the cancel button or a backdrop click, just before the dialog closes.
        /// </summary>
        private Action onCancel;

        // Rating buttons
        private VisualElement[] ratingButtons;
        /// <summary>
        /// Drives whether problemsContainer carries the df-hidden class.
        /// </summary>
        private Toggle problemsToggle;
        private VisualElement problemsContainer;
        private TextField problemsText;
        private TextField featureRequestText;
        private TextField otherFeedbackText;

        // Action buttons
        private VisualElement submitBtn;
        private VisualElement cancelBtn;
        private Label statusLabel;

        /// <summary>
        /// Zero means no rating is chosen, and the submit button stays disabled; a chosen rating is
        /// 1 to 10.
        /// </summary>
        private int selectedRating = 0;
        /// <summary>
        /// Set before the backend await and cleared only on failure, so repeat clicks during a
        /// pending request do nothing.
        /// </summary>
        private bool isSubmitting = false;
        /// <summary>
        /// Fixed at Open time, so the feedback still goes to the same game if the current game
        /// changes while the dialog is up.
        /// </summary>
        private string capturedGameId = null;

        /// <summary>
        /// Handlers are kept in fields so the same delegate instances can be passed to Unregister
        /// in UnwireMultilineAutoGrow.
        /// </summary>
        private EventCallback<ChangeEvent<string>> problemsTextValueChanged;
        private EventCallback<ChangeEvent<string>> featureRequestValueChanged;
        private EventCallback<ChangeEvent<string>> otherFeedbackValueChanged;
        private EventCallback<GeometryChangedEvent> problemsTextGeometryChanged;
        private EventCallback<GeometryChangedEvent> featureRequestGeometryChanged;
        private EventCallback<GeometryChangedEvent> otherFeedbackGeometryChanged;

        /// <summary>
        /// Returns true if a game has been remembered as played in this session.
        /// </summary>
        public static bool HasPlayedGame => !string.IsNullOrEmpty(lastPlayedGameId);

        /// <summary>
        /// Remembers which game was last played.
        /// </summary>
        public static void RememberPlayedGameId(string gameId)
        {
            // A null or empty id is ignored and the earlier value is kept.
            if (!string.IsNullOrEmpty(gameId))
            {
                lastPlayedGameId = gameId;
            }
        }

        protected override void Awake()
        {
            base.Awake();
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            var uiDoc = GetComponent<UIDocument>();
            var root = uiDoc.rootVisualElement;

            ButtonFXUtil.RegisterAll(root);
            ApplyResponsiveScaling(root);

            // Query UI elements
            ratingButtons = new VisualElement[10];
            // Elements are named rating-1 to rating-10; any that is absent stays null and is
            // skipped by the null checks below.
            for (int i = 0; i < 10; i++)
            {
                ratingButtons[i] = root.Q<VisualElement>($"rating-{i + 1}");
            }

            problemsToggle = root.Q<Toggle>("problems-toggle");
            problemsContainer = root.Q<VisualElement>("problems-container");
            problemsText = root.Q<TextField>("problems-text");
            featureRequestText = root.Q<TextField>("feature-request-text");
            otherFeedbackText = root.Q<TextField>("other-feedback-text");

            submitBtn = root.Q<VisualElement>("submit-btn");
            cancelBtn = root.Q<VisualElement>("cancel-btn");
            statusLabel = root.Q<Label>("status");

            // Register rating button callbacks
            for (int i = 0; i < 10; i++)
            {
                // Copies the index into a fresh local per pass, because the for variable is shared
                // by every lambda; capturing i directly would make each button pick the value i
                // has after the loop, which is 10, giving rating 11.
                int rating = i + 1;
                ratingButtons[i]?.RegisterCallback<ClickEvent>(_ => SelectRating(rating));
            }

            // Problems toggle
            problemsToggle?.RegisterCallback<ChangeEvent<bool>>(evt => OnProblemsToggleChanged(evt.newValue));

            // Action buttons
            submitBtn?.RegisterCallback<ClickEvent>(_ => Submit());
            cancelBtn?.RegisterCallback<ClickEvent>(_ => Cancel());

            // Backdrop click to close
            var backdrop = root.Q<VisualElement>("backdrop");
            backdrop?.RegisterCallback<ClickEvent>(_ => Cancel());

            // Wiring comes before ResetState, so clearing the text fields can already reach the
            // auto-grow handlers.
            WireMultilineAutoGrow();
            ResetState();
            ScheduleFeedbackFieldHeightSync(problemsText, 64f);
            ScheduleFeedbackFieldHeightSync(featureRequestText, 76f);
            ScheduleFeedbackFieldHeightSync(otherFeedbackText, 76f);
            UIToolkitModalEntrance.SchedulePlay(root, this);

            // Holds the blur with this dialog as owner; the matching Release is in OnDisable.
            Singleton<BlurBackdropController>.Obj.Acquire(this);
        }

        protected override void OnDisable()
        {
            // Handlers are unhooked while the field references are still set, since that method
            // skips any field that is null.
            UnwireMultilineAutoGrow();
            Singleton<BlurBackdropController>.Obj.Release(this);
            base.OnDisable();
        }

        /// <summary>
        /// Scale the dialog up on larger screen widths.
        /// </summary>
        private void ApplyResponsiveScaling(VisualElement root)
        {
            // Picks a scale by screen width: 1920 gives 1.4, 1000 gives 1.2, and exactly 900 gives
            // 1.1 because every test is strictly greater.
            int width = Screen.width;
            float scale;
            if (width > 1600)
            {
                scale = 1.4f;
            }
            else if (width > 1200)
            {
                scale = 1.3f;
            }
            else if (width > 900)
            {
                scale = 1.2f;
            }
            else
            {
                scale = 1.1f;
            }

            root.style.scale = new StyleScale(new Scale(new Vector3(scale, scale, 1f)));
            // A centre origin makes the scale grow the dialog evenly about its middle rather than
            // from the top-left corner.
            root.style.transformOrigin = new StyleTransformOrigin(
                new TransformOrigin(new Length(50f, LengthUnit.Percent), new Length(50f, LengthUnit.Percent), 0f));
        }

        private void WireMultilineAutoGrow()
        {
            // Unhooks first so that a second call does not stack a second copy of every handler.
            UnwireMultilineAutoGrow();

            if (problemsText != null)
            {
                problemsTextValueChanged = evt => ScheduleFeedbackFieldHeightSync(problemsText, 64f);
                problemsText.RegisterValueChangedCallback(problemsTextValueChanged);

                problemsTextGeometryChanged = evt =>
                {
                    // Only a width change can alter line wrapping; a height-only change, including
                    // the one the sync itself causes, is ignored so the sync does not keep
                    // retriggering itself.
                    if (!Mathf.Approximately(evt.oldRect.width, evt.newRect.width))
                        ScheduleFeedbackFieldHeightSync(problemsText, 64f);
                };
                problemsText.RegisterCallback(problemsTextGeometryChanged);
            }

            if (featureRequestText != null)
            {
                featureRequestValueChanged = evt => ScheduleFeedbackFieldHeightSync(featureRequestText, 76f);
                featureRequestText.RegisterValueChangedCallback(featureRequestValueChanged);

                featureRequestGeometryChanged = evt =>
                {
                    if (!Mathf.Approximately(evt.oldRect.width, evt.newRect.width))
                        ScheduleFeedbackFieldHeightSync(featureRequestText, 76f);
                };
                featureRequestText.RegisterCallback(featureRequestGeometryChanged);
            }

            if (otherFeedbackText != null)
            {
                otherFeedbackValueChanged = evt => ScheduleFeedbackFieldHeightSync(otherFeedbackText, 76f);
                otherFeedbackText.RegisterValueChangedCallback(otherFeedbackValueChanged);

                otherFeedbackGeometryChanged = evt =>
                {
                    if (!Mathf.Approximately(evt.oldRect.width, evt.newRect.width))
                        ScheduleFeedbackFieldHeightSync(otherFeedbackText, 76f);
                };
                otherFeedbackText.RegisterCallback(otherFeedbackGeometryChanged);
            }
        }

        private void UnwireMultilineAutoGrow()
        {
            if (problemsText != null)
            {
                if (problemsTextValueChanged != null)
                {
                    problemsText.UnregisterValueChangedCallback(problemsTextValueChanged);
                    problemsTextValueChanged = null;
                }

                if (problemsTextGeometryChanged != null)
                {
                    problemsText.UnregisterCallback(problemsTextGeometryChanged);
                    problemsTextGeometryChanged = null;
                }
            }

            if (featureRequestText != null)
            {
                if (featureRequestValueChanged != null)
                {
                    featureRequestText.UnregisterValueChangedCallback(featureRequestValueChanged);
                    featureRequestValueChanged = null;
                }

                if (featureRequestGeometryChanged != null)
                {
                    featureRequestText.UnregisterCallback(featureRequestGeometryChanged);
                    featureRequestGeometryChanged = null;
                }
            }

            if (otherFeedbackText != null)
            {
                if (otherFeedbackValueChanged != null)
                {
                    otherFeedbackText.UnregisterValueChangedCallback(otherFeedbackValueChanged);
                    otherFeedbackValueChanged = null;
                }

                if (otherFeedbackGeometryChanged != null)
                {
                    otherFeedbackText.UnregisterCallback(otherFeedbackGeometryChanged);
                    otherFeedbackGeometryChanged = null;
                }
            }
        }

        /// <summary>
        /// Schedules a multiline TextField height sync after the engine has had a chance
        /// to lay out the glyph width within the current popup scale.
        /// </summary>
        private void ScheduleFeedbackFieldHeightSync(TextField field, float wrapBaseMinHeight)
        {
            if (field == null)
                return;

            // ExecuteLater(0) defers the work to a later scheduler tick, so layout can resolve
            // widths before the text is measured.
            field.schedule.Execute(() => SyncFeedbackMultilineHeight(field, wrapBaseMinHeight)).ExecuteLater(0);
        }

        /// <summary>
        /// Grows the multiline TextField to fit its measured line wraps so all typed
        /// content stays readable; expands the parent label container in tandem.
        /// </summary>
        private static void SyncFeedbackMultilineHeight(TextField field, float wrapBaseMinHeight)
        {
            if (field == null)
                return;

            // Uses the content container's width, falling back to the field's width minus its
            // horizontal padding when that is not yet resolved.
            float inputWidth = field.contentContainer.resolvedStyle.width;
            if (inputWidth < 4f)
                inputWidth = field.resolvedStyle.width - field.resolvedStyle.paddingLeft - field.resolvedStyle.paddingRight;

            // Under 4 pixels means the field is not laid out or is hidden; the method gives up,
            // and a later value or width change runs it again.
            if (inputWidth < 4f)
                return;

            // An empty field is measured as one space, so it still gets a single line's height.
            string sample = string.IsNullOrEmpty(field.value) ? " " : field.value;
            var inputTextElement = field.Q<TextElement>();
            // Measures with the inner TextElement when one is found, else with the field itself;
            // width is capped at the input width so the text wraps, and height at 4096.
            Vector2 measured = inputTextElement != null
                ? inputTextElement.MeasureTextSize(sample, inputWidth, VisualElement.MeasureMode.AtMost, 4096f, VisualElement.MeasureMode.AtMost)
                : field.MeasureTextSize(sample, inputWidth, VisualElement.MeasureMode.AtMost, 4096f, VisualElement.MeasureMode.AtMost);
            // Adds 10 pixels to the measured height with a floor of 48: a measured 60 gives 70,
            // while a measured 20 gives 48.
            float required = Mathf.Max(48f, measured.y + 10f);

            field.style.minHeight = required;
            // With height set to auto, minHeight alone decides how tall the field grows.
            field.style.height = StyleKeyword.Auto;

            VisualElement labelContainer = field.parent;
            if (labelContainer == null)
                return;

            float padY = labelContainer.resolvedStyle.paddingTop + labelContainer.resolvedStyle.paddingBottom;
            // The parent grows to the field plus its own vertical padding, but never below the
            // given base: required 70 with padding 12 gives 82, while required 48 with padding 12
            // gives the base of 76.
            labelContainer.style.minHeight = Mathf.Max(wrapBaseMinHeight, required + padY);
        }

        /// <summary>
        /// Opens the feedback UI for the current game (async version).
        /// </summary>
        public async UniTask<FeedbackData> OpenAsync()
        {
            // TrySetResult ignores any later attempt once the task is resolved; a cancel resolves
            // it with null, so callers test the result for null.
            var tcs = new UniTaskCompletionSource<FeedbackData>();
            Open(
                onSubmit: data => tcs.TrySetResult(data),
                onCancel: () => tcs.TrySetResult(null)
            );
            return await tcs.Task;
        }

        /// <summary>
        /// Opens the feedback UI for the current game.
        /// </summary>
        /// <param name="onSubmit">Callback when feedback is submitted</param>
        /// <param name="onCancel">Callback when user cancels</param>
        public void Open(Action<FeedbackData> onSubmit = null, Action onCancel = null)
        {
            this.onSubmit = onSubmit;
            this.onCancel = onCancel;

            // Capture the game ID at open time so we submit the correct game's feedback
            string currentGameId = AIGameDefinition.CurrentGameId;
            // An empty current id falls back to the remembered one; if both are empty the id stays
            // empty and SubmitAsync refuses to send.
            capturedGameId = string.IsNullOrEmpty(currentGameId) ? lastPlayedGameId : currentGameId;

            // Activation runs OnEnable, which resets the form; if the object is already active
            // Unity runs no OnEnable, so the fields keep their contents and only the callbacks and
            // game id change.
            gameObject.SetActive(true);
        }

        private void ResetState()
        {
            // Clears the rating and the in-flight flag before refreshing the button visuals that
            // depend on them.
            selectedRating = 0;
            isSubmitting = false;
            UpdateRatingButtons();
            if (problemsToggle != null)
                problemsToggle.value = false;
            if (problemsContainer != null)
                problemsContainer.AddToClassList("df-hidden");
            if (problemsText != null)
                problemsText.value = "";
            if (featureRequestText != null)
                featureRequestText.value = "";
            if (otherFeedbackText != null)
                otherFeedbackText.value = "";
            if (statusLabel != null)
                statusLabel.text = "";
            UpdateSubmitButton();
            ScheduleFeedbackFieldHeightSync(problemsText, 64f);
            ScheduleFeedbackFieldHeightSync(featureRequestText, 76f);
            ScheduleFeedbackFieldHeightSync(otherFeedbackText, 76f);
        }

        private void SelectRating(int rating)
        {
            selectedRating = rating;
            UpdateRatingButtons();
            UpdateSubmitButton();
        }

        private void UpdateRatingButtons()
        {
            for (int i = 0; i < 10; i++)
            {
                if (ratingButtons[i] != null)
                {
                    // Only the button whose number equals selectedRating is highlighted; a rating
                    // of 0 clears them all.
                    if (i + 1 == selectedRating)
                    {
                        ratingButtons[i].AddToClassList("fb-rating-selected");
                    }
                    else
                    {
                        ratingButtons[i].RemoveFromClassList("fb-rating-selected");
                    }
                }
            }
        }

        private void OnProblemsToggleChanged(bool hasProblems)
        {
            if (problemsContainer == null)
                return;

            if (hasProblems)
            {
                problemsContainer.RemoveFromClassList("df-hidden");
                // The field measured nothing while it was hidden, so it is resized once it is
                // shown.
                ScheduleFeedbackFieldHeightSync(problemsText, 64f);
            }
            else
                problemsContainer.AddToClassList("df-hidden");
        }

        private void UpdateSubmitButton()
        {
            if (submitBtn == null)
                return;

            // Submission is enabled only with a rating chosen and no request in flight.
            bool canSubmit = selectedRating > 0 && !isSubmitting;
            // Ignore stops the button from receiving pointer events, so the disabled class is not
            // just a look.
            submitBtn.pickingMode = canSubmit ? PickingMode.Position : PickingMode.Ignore;
            if (canSubmit)
                submitBtn.RemoveFromClassList("fb-btn-disabled");
            else
                submitBtn.AddToClassList("fb-btn-disabled");
        }

        private void Submit()
        {
            SubmitAsync().Forget();
        }

        private async UniTaskVoid SubmitAsync()
        {
            // Checks run in order: a missing rating first, then a missing game id, each with its
            // own message, and an in-flight request is dropped silently.
            if (selectedRating <= 0)
            {
                SetStatus("Please select a rating before submitting.", isError: true);
                return;
            }

            string gameId = capturedGameId;
            if (string.IsNullOrEmpty(gameId))
            {
                SetStatus("No game loaded — feedback requires an active game.", isError: true);
                return;
            }

            if (isSubmitting)
                return;

            // The flag is set before the await so a second click cannot start a second request.
            isSubmitting = true;
            UpdateSubmitButton();
            SetStatus("Submitting feedback...");

            var feedbackData = new FeedbackData
            {
                FunRating = selectedRating,
                HadProblems = problemsToggle?.value ?? false,
                ProblemsDescription = problemsText?.value ?? "",
                FeatureRequest = featureRequestText?.value ?? "",
                OtherFeedback = otherFeedbackText?.value ?? ""
            };

            // On success the caller's callback runs and the dialog closes; on failure the form
            // keeps its entries, the button comes back and an error shows.
            bool success = await FeedbackClient.SubmitFeedbackAsync(gameId, feedbackData);

            if (success)
            {
                Debug.Log($"[FeedbackUI] Submitted: Rating={feedbackData.FunRating}, Problems={feedbackData.HadProblems}");
                onSubmit?.Invoke(feedbackData);
                Close();
            }
            else
            {
                isSubmitting = false;
                UpdateSubmitButton();
                SetStatus("Failed to submit feedback. Please try again.", isError: true);
            }
        }

        private void Cancel()
        {
            // The callback runs before deactivation, so OnDisable cleanup happens after the caller
            // has been told.
            onCancel?.Invoke();
            Close();
        }

        private void Close()
        {
            gameObject.SetActive(false);
        }

        private void SetStatus(string text, bool isError = false)
        {
            if (statusLabel == null)
                return;
            statusLabel.text = text;
            // Errors use the error colour; every other status uses the neutral one.
            statusLabel.style.color = isError ? ColorUtils.StatusError : ColorUtils.StatusNeutral;
        }

        protected override void OnTesting()
        {
            // Opens the dialog with callbacks that only log, so it can be driven by hand without a
            // caller.
            Open(
                onSubmit: data => Debug.Log($"[FeedbackUI Test] Feedback submitted: Rating={data.FunRating}"),
                onCancel: () => Debug.Log($"[FeedbackUI Test] Feedback cancelled")
            );
        }
    }
}
