using DG.Tweening;

namespace UI.Dialogs.Internal
{
    /// <summary>
    /// Shared easing for popup entrances: the panel settles with a slight overshoot, the buttons
    /// that follow it rise without one.
    /// </summary>
    public static class UIPopupEntranceAnimations
    {
        public const Ease PanelEase = Ease.OutBack;
        public const Ease ButtonEase = Ease.OutCubic;
    }
}
