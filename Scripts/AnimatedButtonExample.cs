using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;

/// <summary>
/// Example script demonstrating how to use the AnimatedButtonController.
/// This is just a reference for how to use the button controller - not part of the actual system.
/// </summary>
public class AnimatedButtonExample : MonoBehaviour
{
    /// <summary>
    /// Each button reference is optional; a missing one is skipped wherever it is used.
    /// </summary>
    [Header("Button References")]
    [SerializeField] private AnimatedButtonController primaryButton;
    [SerializeField] private AnimatedButtonController secondaryButton;
    [SerializeField] private AnimatedButtonController tertiaryButton;
    
    [Header("Demo Settings")]
    [SerializeField] private bool cycleThroughStates = false;
    [SerializeField] private float stateCycleDuration = 2f;
    
    private float stateTimer = 0f;
    private int currentDemoState = 0;
    
    private void Start()
    {
        // Example: Initialize buttons with different states
        if (primaryButton != null)
        {
            primaryButton.SetState(AnimatedButtonController.ButtonState.Medium, false, true);
        }
        
        if (secondaryButton != null)
        {
            // Example of custom color override - this would change the line color to teal
            Color tealLine = new Color(0f, 1f, 1f);
            Color magentaBorder = new Color(1f, 0f, 1f);
            Color yellowGlow = new Color(1f, 1f, 0f);
            
            secondaryButton.SetStateColors(
                AnimatedButtonController.ButtonState.Strong,
                tealLine,
                magentaBorder,
                yellowGlow
            );
        }
        
        if (tertiaryButton != null)
        {
            // Example of custom line speed override
            tertiaryButton.SetLineSpeed(3f);
            
            // Example of custom glow intensity override
            tertiaryButton.SetGlowIntensity(2f);
        }
    }
    
    private void Update()
    {
        // Demo cycling through states
        if (cycleThroughStates && primaryButton != null)
        {
            stateTimer += Time.deltaTime;
            // With a duration of zero or less, the state advances every frame.
            if (stateTimer >= stateCycleDuration)
            {
                // Resetting to zero instead of subtracting the duration drops each frame's
                // overshoot, so cycles run slightly longer than stateCycleDuration.
                stateTimer = 0;
                // Wraps 4 back to 0. This assumes ButtonState values 0 to 4 are all valid, so the
                // 5 must change with the enum.
                currentDemoState = (currentDemoState + 1) % 5; // Cycle through 0-4
                primaryButton.SetState((AnimatedButtonController.ButtonState)currentDemoState, true, true);
                
                Debug.Log($"Button state changed to: {(AnimatedButtonController.ButtonState)currentDemoState}");
            }
        }
    }
    
    /// <summary>
    /// Example method to handle button selection
    /// </summary>
    public void ActivateButton(AnimatedButtonController button)
    {
        // Null is ignored, so a handler wired up with no button does nothing.
        if (button != null)
        {
            button.SetSelected(true);
        }
    }
    
    /// <summary>
    /// Example method to handle button deselection
    /// </summary>
    public void DeactivateButton(AnimatedButtonController button)
    {
        if (button != null)
        {
            button.SetSelected(false);
        }
    }
    
    /// <summary>
    /// Example method to toggle a button on/off
    /// </summary>
    public void ToggleButton(AnimatedButtonController button)
    {
        if (button != null)
        {
            // Always sets Maximum whatever the current state, so repeated calls change nothing.
            button.SetState(AnimatedButtonController.ButtonState.Maximum, true, true);
        }
    }
    
    /// <summary>
    /// Example method to change a button's state by index
    /// </summary>
    public void SetButtonState(AnimatedButtonController button, int stateIndex)
    {
        // Indices outside 0 to 4 are ignored silently, matching the range the cast below relies
        // on.
        if (button != null && stateIndex >= 0 && stateIndex <= 4)
        {
            button.SetState((AnimatedButtonController.ButtonState)stateIndex, true, true);
        }
    }
    
    /// <summary>
    /// Example method showing how to animate a button with multiple state changes
    /// </summary>
    public void PulseButton(AnimatedButtonController button)
    {
        if (button != null)
        {
            // The coroutine runs on this component, not on the button. Deactivating or destroying
            // this GameObject stops it midway and leaves the button in whatever state it reached.
            // Overlapping sequences on one button interleave their changes.
            StartCoroutine(PulseButtonCoroutine(button));
        }
    }
    
    /// <summary>
    /// Always ends on Medium, whatever state the button had before the pulse. The whole pulse takes
    /// 0.5 s.
    /// </summary>
    private IEnumerator PulseButtonCoroutine(AnimatedButtonController button)
    {
        // State to return to afterwards
        AnimatedButtonController.ButtonState originalState = AnimatedButtonController.ButtonState.Medium;
        
        // Force intense state
        button.SetState(AnimatedButtonController.ButtonState.Maximum, true, true);
        yield return new WaitForSeconds(0.5f);
        
        // Return to original state
        button.SetState(originalState, true, true);
    }
    
    /// <summary>
    /// Example method to play a win/unlock animation sequence
    /// </summary>
    public void PlayUnlockAnimation(AnimatedButtonController button)
    {
        if (button != null)
        {
            StartCoroutine(UnlockAnimationSequence(button));
        }
    }
    
    /// <summary>
    /// Takes 0.7 s (0.1 + 0.2 + 0.2 + 0.2) before Maximum is set.
    /// </summary>
    private IEnumerator UnlockAnimationSequence(AnimatedButtonController button)
    {
        // Start with locked/disabled look
        button.SetState(AnimatedButtonController.ButtonState.None, false, true);
        yield return new WaitForSeconds(0.1f);
        
        // Show initial unlock effect
        button.SetState(AnimatedButtonController.ButtonState.Subtle, true, true);
        yield return new WaitForSeconds(0.2f);
        
        // Sequence through increasing states
        button.SetState(AnimatedButtonController.ButtonState.Medium, true, true);
        yield return new WaitForSeconds(0.2f);
        
        button.SetState(AnimatedButtonController.ButtonState.Strong, true, true);
        yield return new WaitForSeconds(0.2f);
        
        // Finish with maximum effect
        button.SetState(AnimatedButtonController.ButtonState.Maximum, true, true);
        
        Debug.Log("Button unlocked!");
    }
    
    /// <summary>
    /// Example method to draw attention to a button (e.g., a tutorial highlight)
    /// </summary>
    public void DrawAttentionTo(AnimatedButtonController button)
    {
        if (button != null)
        {
            StartCoroutine(AttentionSequence(button));
        }
    }
    
    /// <summary>
    /// Three Strong/Subtle cycles at 0.3 s each take 1.8 s. The loop already ends on Subtle, so the
    /// final call repeats it.
    /// </summary>
    private IEnumerator AttentionSequence(AnimatedButtonController button)
    {
        // State to return to afterwards
        AnimatedButtonController.ButtonState originalState = AnimatedButtonController.ButtonState.Subtle;
        
        // Pulse a few times to get attention
        for (int i = 0; i < 3; i++)
        {
            button.SetState(AnimatedButtonController.ButtonState.Strong, true, true);
            yield return new WaitForSeconds(0.3f);
            
            button.SetState(AnimatedButtonController.ButtonState.Subtle, true, true);
            yield return new WaitForSeconds(0.3f);
        }
        
        // Return to original state
        button.SetState(originalState, true, true);
    }
}
