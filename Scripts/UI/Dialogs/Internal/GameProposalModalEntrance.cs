/*
 * Drives the staged entrance of the game-proposal modal. ApplyInitialState hides the panel and
 * each content section, and SchedulePlay then slides the panel in and reveals the same sections
 * top to bottom, each one step later. Both methods look up the same named elements and the
 * "gp-entry" class, so a section added to one method must also be added to the other, or it will
 * stay hidden or never be hidden. Call ApplyInitialState first so sections start hidden before
 * their reveals are scheduled.
 */
using UnityEngine.UIElements;

namespace UI.Dialogs.Internal
{
    public static class GameProposalModalEntrance
    {
        public static void ApplyInitialState(VisualElement uiRoot)
        {
            // Without a root or its "panel" element nothing is hidden, and SchedulePlay likewise
            // does nothing.
            if (uiRoot == null)
                return;

            var panel = uiRoot.Q<VisualElement>("panel");
            if (panel == null)
                return;

            ModalStackedScreenEntrance.ApplyRootInitial(panel);
            ModalStackedScreenEntrance.HideSection(uiRoot.Q<VisualElement>("gp-entrance-idea-banner"));
            ModalStackedScreenEntrance.HideSection(uiRoot.Q<VisualElement>("gp-entrance-idea-title-desc"));
            foreach (var entry in uiRoot.Query<VisualElement>(className: "gp-entry").Build())
                ModalStackedScreenEntrance.HideSection(entry);
            ModalStackedScreenEntrance.HideSection(uiRoot.Q<Label>("game-genre"));
            ModalStackedScreenEntrance.HideSection(uiRoot.Q<VisualElement>("gp-entrance-quality-block"));
            ModalStackedScreenEntrance.HideSection(uiRoot.Q<VisualElement>("gp-entrance-footer-block"));
        }

        public static void SchedulePlay(VisualElement uiRoot)
        {
            if (uiRoot == null)
                return;

            var panel = uiRoot.Q<VisualElement>("panel");
            if (panel == null)
                return;

            ModalStackedScreenEntrance.ScheduleRootSlide(uiRoot, panel);

            // Step indexes follow layout order: with three gp-entry elements, the banner gets 0,
            // the title 1, the entries 2–4, the genre 5, the quality block 6 and the footer 7.
            int step = 0;
            ModalStackedScreenEntrance.ScheduleReveal(uiRoot, uiRoot.Q<VisualElement>("gp-entrance-idea-banner"), ModalStackedScreenEntrance.SectionDelayMs(step++));
            ModalStackedScreenEntrance.ScheduleReveal(uiRoot, uiRoot.Q<VisualElement>("gp-entrance-idea-title-desc"), ModalStackedScreenEntrance.SectionDelayMs(step++));
            foreach (var entry in uiRoot.Query<VisualElement>(className: "gp-entry").Build())
            {
                ModalStackedScreenEntrance.ScheduleReveal(uiRoot, entry, ModalStackedScreenEntrance.SectionDelayMs(step++));
            }
            ModalStackedScreenEntrance.ScheduleReveal(uiRoot, uiRoot.Q<Label>("game-genre"), ModalStackedScreenEntrance.SectionDelayMs(step++));
            ModalStackedScreenEntrance.ScheduleReveal(uiRoot, uiRoot.Q<VisualElement>("gp-entrance-quality-block"), ModalStackedScreenEntrance.SectionDelayMs(step++));
            ModalStackedScreenEntrance.ScheduleReveal(uiRoot, uiRoot.Q<VisualElement>("gp-entrance-footer-block"), ModalStackedScreenEntrance.SectionDelayMs(step));
        }
    }
}
