using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using UnityEngine;

public class CompanionCamera : MonoBehaviour, ISubscriber
{
  [SerializeField]
  private Camera                cam;
  [SerializeField]
  public  List<CameraSetting>   cameraSettings;
  [SerializeField]
  private Ease                  cameraEase;
  [SerializeField]
  private int                   setting;
  
  List<Action> ISubscriber.UnsubscribeActions { get; set; }
  void Start()
  {
    AdjustCameraPosition();
    SubscriptionTracker.Subscribe<AILib.InspirationEntry>(this, AILib.Inspiration.InspirationUpdatedEvent, OnInspirationUpdated);
    // Also subscribe to InspirationClearedEvent (no parameters)
    SubscriptionTracker.Subscribe(this, AILib.Inspiration.InspirationClearedEvent, AdjustCameraPosition);

    //once the companion data is loaded, grab the initial inspiration and adjust the level of the camera
    CompanionData.Initializer.RunIfOrWhenInitialized(this, AdjustCameraPosition);
    // A static event, so it is removed in OnDestroy to stop a destroyed camera from being called
    // back.
    MobileKeyboardDetector.OnKeyboardStateChanged += OnKeyboardStateChanged;
  }

  private void OnDestroy()
  {
    SubscriptionTracker.UnsubscribeAll(this);
    MobileKeyboardDetector.OnKeyboardStateChanged -= OnKeyboardStateChanged;
  }
  [SerializeField]
  private float cameraAnimationDuration;
  private bool isKeyboardVisible;

  void OnInspirationUpdated(AILib.InspirationEntry a)
  {
    AdjustCameraPosition();
  }

  private void OnKeyboardStateChanged(bool isKeyboardVisible)
  {
    this.isKeyboardVisible = isKeyboardVisible;
    AdjustCameraPosition();
  }

  void AdjustCameraPosition()
  {
    // Generation framing wins; ExitGenerationMode reapplies the right framing from the latest
    // keyboard and inspiration state.
    if (isInGenerationMode)
      return;

    // A missing manager, data or inspiration counts as no inspiration, so the default framing is
    // used.
    bool hasInspiration = Singleton<CompanionManager>.Obj?.CompanionData?.Inspiration?.Any() ?? false;
    
    if (isKeyboardVisible && hasInspiration)
    {
      SetCameraSettings(cameraSettings[3], cameraAnimationDuration);
    }
    else
    {
      if (isKeyboardVisible)
      {
        SetCameraSettings(cameraSettings[2], cameraAnimationDuration);
      }
      else
      {
        if (hasInspiration)
        {
          SetCameraSettings(cameraSettings[1], cameraAnimationDuration);
        }
        else
        {
          SetCameraSettings(cameraSettings[0], cameraAnimationDuration);
        }
      }
    }
  }

  /// <summary>
  /// Moves the camera to the dedicated generation framing, which overrides
  /// whatever keyboard / inspiration state would otherwise drive. The
  /// keyboard / inspiration callbacks are no-ops while this mode is active
  /// so generating doesn't fight with mobile keyboard popups.
  /// </summary>
  public void AdjustCameraForGeneration(float duration = 0)
  {
    isInGenerationMode = true;
    SetCameraSettings(cameraSettings[4], duration);
  }

  /// <summary>
  /// Exits generation mode and re-applies the standard
  /// keyboard / inspiration framing.
  /// </summary>
  public void ExitGenerationMode(float duration = 0)
  {
    isInGenerationMode = false;
    AdjustCameraPosition();
  }

  private bool isInGenerationMode;

  private void SetCameraSettings(CameraSetting setting, float duration = 0)
  {
    // Kills running transform and field-of-view tweens first so a quick state change retargets
    // rather than running two tweens at once.
    cam.transform.DOKill(false);
    cam.DOKill(false);
    // Sets local rotation from the setting's world rotation; these match only while the camera has
    // no rotated parent.
    cam.transform.DOLocalRotateQuaternion(setting.Transform.rotation, duration).SetEase(cameraEase);
    cam.transform.DOMove(setting.Transform.position, duration).SetEase(cameraEase);
    DOTween.To(() => cam.fieldOfView, x => cam.fieldOfView = x, setting.FieldOfView, duration).SetTarget(cam).SetEase(
      cameraEase);
  }

  void OnValidate()
  {
    // Guards edit-time validation, where references may still be unassigned or the index out of
    // range.
    if (cam == null || cameraSettings == null || setting >= cameraSettings.Count)
      return;
    
    //Sets camera in edit mode to one of the default settings for pleasing image
    SetCameraSettings(cameraSettings[setting], cameraAnimationDuration);
  }
}
