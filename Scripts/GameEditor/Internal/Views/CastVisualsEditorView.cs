/*
 * Fills an editor body with a two-button sub-tab bar and a list slot below it, rebuilding the slot
 * each time a tab is chosen. The Characters tab lists every element marked as a character. The
 * Objects tab lists non-character elements whose visual is an object visual. Each list is a
 * vertical scroll with one row per element, built from the current session's game. Hide clears the
 * body and drops every reference, so Show must run again before the view is used.
 */
using AILib;
using PelnoRo.Models;
using GameEditor.Internal;
using GameEditor.Internal.Views.Rows;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameEditor.Internal.Views
{
    /// <summary>
    /// **Cast Visuals editor view.**
    /// 
    ///  - Two sub-tabs: <b>Characters</b> (every character element) and <b>Objects</b>
    ///    (non-character elements whose visual is an object). One sub-tab is selected at a
    ///    time and only its bucket is rendered.
    ///  - Each element renders as its own row in a vertical scroll.
    /// </summary>
    internal class CastVisualsEditorView : IEditorView
    {
        /// <summary>
        /// Picks which element list ShowSubTab builds into the list slot.
        /// </summary>
        private enum SubTab { Characters, Objects }

        private VisualElement body;
        private VisualElement modalHost;
        private EditSession session;
        private VisualElement listSlot;
        /// <summary>
        /// Kept so ShowSubTab can move the selected class between the two buttons.
        /// </summary>
        private Button charsBtn, objsBtn;

        public void Show(VisualElement body, VisualElement modalHost, EditSession session)
        {
            this.body = body;
            this.modalHost = modalHost;
            this.session = session;

            var subTabBar = new VisualElement();
            subTabBar.AddToClassList("subtab-bar");
            charsBtn = MakeTabButton("Characters", SubTab.Characters);
            objsBtn = MakeTabButton("Objects", SubTab.Objects);
            subTabBar.Add(charsBtn);
            subTabBar.Add(objsBtn);

            listSlot = new VisualElement();
            listSlot.AddToClassList("subtab-body");

            body.Add(subTabBar);
            body.Add(listSlot);

            // Characters is the tab shown when the view first opens.
            ShowSubTab(SubTab.Characters);
        }

        private Button MakeTabButton(string label, SubTab tab)
        {
            // Each button captures its own tab value, so clicking it rebuilds only that tab's
            // list.
            var b = new Button(() => ShowSubTab(tab)) { text = label };
            b.AddToClassList("subtab-bar__button");
            b.AddToClassList("df-fx");
            return b;
        }

        /// <summary>
        /// Marks the matching button as selected, then replaces the list slot's contents with a
        /// freshly built list.
        /// </summary>
        private void ShowSubTab(SubTab tab)
        {
            charsBtn.EnableInClassList("subtab-bar__button--selected", tab == SubTab.Characters);
            objsBtn.EnableInClassList("subtab-bar__button--selected", tab == SubTab.Objects);
            // Clearing first removes the other tab's scroll, so only one list is ever in the slot;
            // rows are rebuilt from the session on every switch.
            listSlot.Clear();

            if (tab == SubTab.Characters)
            {
                BuildCharacterRows();
            }
            else
            {
                BuildObjectRows();
            }
        }

        // ---- Sub-tab 1: Characters ----
        private void BuildCharacterRows()
        {
            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.AddToClassList("character-rows-scroll");

            // Characters are listed whatever type of visual they have.
            foreach (var element in session.Game.AllElements.Where(e => e.IsCharacter))
            {
                var row = new CharacterRow(session, element, modalHost);
                scroll.Add(row.Root);
            }

            listSlot.Add(scroll);
        }

        // ---- Sub-tab 2: Objects ----
        private void BuildObjectRows()
        {
            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.AddToClassList("character-rows-scroll");

            // A non-character element whose visual is not an object visual appears in neither tab.
            foreach (var element in session.Game.AllElements.Where(
                e => !e.IsCharacter && e.Visual is AIVisualObject))
            {
                var row = new ObjectRow(session, element, modalHost);
                scroll.Add(row.Root);
            }

            listSlot.Add(scroll);
        }

        /// <summary>
        /// Clears the body, including the tab bar and list slot, and nulls every field, so the view
        /// holds no references to the session or UI after closing.
        /// </summary>
        public void Hide()
        {
            body?.Clear();
            body = null;
            modalHost = null;
            session = null;
            listSlot = null;
            charsBtn = null;
            objsBtn = null;
        }
    }
}
