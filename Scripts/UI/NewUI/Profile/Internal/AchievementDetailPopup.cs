using PelnoRo.Models;
using UI.NewUI.DreamScoreToast.Internal;
using UnityEngine;
using UnityEngine.UIElements;

namespace UI.NewUI.Profile.Internal
{

 /// <summary>Centered, zoomed-in toast for one achievement — shown when
 /// its row in Profile → Achievements is clicked.</summary>
 public static class AchievementDetailPopup
 {
  private const string BadgeSheetResource = "UI/Profile/AchievementBadges";

  public static void Show(VisualElement host, AchievementDefinition def, System.DateTime date)
  {
   // Without a host or definition there is nothing to attach or show, so the call is a no-op.
   if (host == null || def == null) return;

   // Fullscreen click-catcher around the toast: it IS the backdrop scrim
   // and its click dismisses the popup. The page-level blur backdrop is
   // acquired (refcounted) while the popup is shown.
   var overlay = new VisualElement
   {
    name = "achievement-detail-overlay",
    style =
    {
     position = Position.Absolute,
     top = 0,
     left = 0,
     right = 0,
     bottom = 0,
     // Normal-black frost over the blurred page.
     backgroundColor = Backdrop,
     alignItems = Align.Center,
     justifyContent = Justify.Center,
    },
   };
   overlay.RegisterCallback<ClickEvent>(_ => overlay.RemoveFromHierarchy());
   Singleton<BlurBackdropController>.Obj?.Acquire(overlay);
   // The backdrop is released on detach, so every dismissal path (scrim click, close button, host
   // teardown) returns the refcount taken just above.
   overlay.RegisterCallback<DetachFromPanelEvent>(_ => Singleton<BlurBackdropController>.Obj?.Release(overlay));

   ToastCardChrome.AttachStylesheet(overlay);

   // The same toast-ach layout, but scaled up hard and centered.
   var card = new VisualElement();
   ToastCardChrome.ApplyBackground(card, ToastCardChrome.Width.Wide);
   card.AddToClassList("toast-ach-card");
   // Drop the portal chrome's edge accent strip — a side stripe breaks the
   // clean symmetric card the popup wants — and use even padding so the
   // content actually centers.
   card.Q("toast-card-accent")?.RemoveFromHierarchy();
   card.style.flexDirection = FlexDirection.Column;
   card.style.alignItems = Align.Center;
   card.style.width = 680;
   card.style.maxWidth = Length.Percent(90);
   card.style.paddingTop = card.style.paddingBottom = 56;
   card.style.paddingLeft = card.style.paddingRight = 56;
   // Clicks inside the card must not fall through to the click-away scrim.
   card.RegisterCallback<ClickEvent>(e => e.StopPropagation());
   overlay.Add(card);

   var icon = new Image { scaleMode = ScaleMode.ScaleToFit };
   icon.AddToClassList("toast-ach-icon-image");
   // A null badge leaves the image empty and unsized, but it still keeps its spacing slot in the
   // card.
   var badge = AchievementBadgeSlicer.GetBadge(Resources.Load<Texture2D>(BadgeSheetResource), def.iconIndex);
   icon.style.marginBottom = 28;
   if (badge != null)
   {
    icon.sprite = badge;
    ApplyContainedSpriteSize(icon, badge, maxSize: 260f);
   }
   card.Add(icon);

   card.Add(Text("ACHIEVEMENT UNLOCKED", "toast-ach-header", 18));
   card.Add(Text(def.title, "toast-ach-title", 34, marginTop: 8));
   // Blank descriptions are omitted rather than leaving an empty gap.
   if (!string.IsNullOrEmpty(def.description))
    card.Add(Text(def.description, "toast-ach-desc", 22, marginTop: 18));
   // Zero or negative rewards show no reward row.
   if (def.dreamScoreReward > 0)
    card.Add(BuildReward(def.dreamScoreReward));
   // Dates are converted to local time, so a UTC value displays the player's local calendar day.
   card.Add(Text(
    $"Earned {date.ToLocalTime():MMM d, yyyy}", "toast-ach-desc", 18, marginTop: 14));

   var close = new VisualElement();
   close.AddToClassList("toast-ach-close");
   ToastCardChrome.ApplyCloseIcon(close);
   close.RegisterCallback<ClickEvent>(e =>
   {
    // Stops the click reaching the card and scrim handlers after the overlay is already removed.
    e.StopPropagation();
    overlay.RemoveFromHierarchy();
   });
   card.Add(close);

   (host.panel?.visualTree ?? host).Add(overlay);
  }

  private static Label Text(string s, string className, int size, float marginTop = 0f)
  {
   var l = new Label(s);
   l.AddToClassList(className);
   l.style.fontSize = size;
   l.style.whiteSpace = WhiteSpace.Normal;
   l.style.unityTextAlign = TextAnchor.MiddleCenter;
   if (marginTop > 0f) l.style.marginTop = marginTop;
   return l;
  }

  private static VisualElement BuildReward(int rewardAmount)
  {
   var row = new VisualElement();
   row.AddToClassList("toast-ach-reward-row");
   row.style.marginTop = 22;
   row.style.justifyContent = Justify.Center;
   var star = new VisualElement();
   star.AddToClassList("toast-ach-reward-star");
   row.Add(star);
   // N0 adds group separators and no decimals, e.g. 12500 shows "+12,500 Dream Score".
   var rewardLabel = new Label($"+{rewardAmount:N0} Dream Score");
   rewardLabel.AddToClassList("toast-ach-reward");
   rewardLabel.style.fontSize = 22;
   row.Add(rewardLabel);
   return row;
  }

  /// <summary>Fit a badge sprite inside a square box without cropping.</summary>
  private static void ApplyContainedSpriteSize(VisualElement element, Sprite sprite, float maxSize)
  {
   // A zero-height rect falls back to square so the division cannot produce infinity or NaN.
   float aspect = sprite.rect.height > 0f ? sprite.rect.width / sprite.rect.height : 1f;
   // Wide badges take the full width and shrink in height; tall ones take the full height and
   // shrink in width. Example: a 200x100 sprite at 260 gives 260x130.
   element.style.width = aspect >= 1f ? maxSize : maxSize * aspect;
   element.style.height = aspect >= 1f ? maxSize / aspect : maxSize;
  }

  // 60% black — the plain normal-black frost over the blurred page.
  private static readonly Color Backdrop = new Color(0f, 0f, 0f, 0.6f);
 }
}
