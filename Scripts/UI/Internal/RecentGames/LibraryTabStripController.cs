/*
 * Drives the library's two-tab strip. It marks the active tab button, places an absolutely
 * positioned selection pill over it, slides the pill between tabs, and then grows the pill's four
 * corner pieces from 0.82 scale as a burst. Click callbacks only report the choice to
 * onTabSelected, and the owner must call SetActiveTab to move the pill. Geometry callbacks measure
 * tab positions in container space, and until a measurement succeeds SetActiveTab only updates
 * label classes. Animations tick every 16 ms against realtime, and Dispose pauses them and removes
 * the geometry callbacks.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using Utils;

namespace UI.Internal.RecentGames
{
    /// <summary>
    /// Library tab strip behavior: selection slide, snap layout, corner burst.
    /// </summary>
    internal sealed class LibraryTabStripController : IDisposable
    {
        /// <summary>
        /// The slide's progress is elapsed realtime divided by this length.
        /// </summary>
        public const float PillSlideDurationSec = 0.28f;

        /// <summary>
        /// Insets shrink the pill inside the tab, 0 horizontally and 8px top and bottom, so a 60px
        /// tall tab gets a 44px tall pill.
        /// </summary>
        const float PillInsetHorizontalPx = 0f;
        const float PillInsetVerticalPx = 8f;
        /// <summary>
        /// The burst starts 60 ms after the slide ends and raises scale and opacity from the two
        /// start values to 1 over 0.23 s.
        /// </summary>
        const float CornerExpandDurationSec = 0.23f;
        const int CornerExpandDelayAfterSlideMs = 60;
        const float CornerExpandScaleStart = 0.82f;
        const float CornerExpandOpacityStart = 0.88f;

        readonly Button myGamesTab;
        readonly Button publicGamesTab;
        readonly VisualElement container;
        readonly VisualElement pill;
        /// <summary>
        /// Slots hold top-left, top-right, bottom-left and bottom-right, and any slot may be null
        /// when that element is absent.
        /// </summary>
        readonly VisualElement[] pillCorners = new VisualElement[4];
        /// <summary>
        /// Each item is non-null only while its animation runs; pausing it and setting it to null
        /// cancels it.
        /// </summary>
        IVisualElementScheduledItem animSchedule;
        IVisualElementScheduledItem cornerExpandSchedule;

        // All in tab-container local space
        float pillAnchorLeftMy;
        float pillAnchorLeftPublic;
        /// <summary>Top of the tabs within the tab container.</summary>
        float pillTabTop;
        float pillTabHeight;
        float tabWidthMy;
        float tabWidthPublic;
        /// <summary>
        /// This is the horizontal distance from the My Games anchor to the Public anchor, and it is
        /// negative if Public sits to the left.
        /// </summary>
        float slideSpan;
        bool myGamesSelected = true;
        /// <summary>Display offset from "My Games" pill position toward "Public" (0..slideSpan).</summary>
        float displaySlideX;
        /// <summary>
        /// These are the endpoints of the slide in progress, in displaySlideX units.
        /// </summary>
        float animFromSlide;
        float animToSlide;
        /// <summary>
        /// Until this is set, SetActiveTab does no pill work.
        /// </summary>
        bool hasLayout;
        /// <summary>
        /// This counts failed snaps after a resize; rescheduling stops after 100 failures, roughly
        /// 3.2 s at 32 ms apart.
        /// </summary>
        int layoutRetryCount;
        /// <summary>
        /// This is set when a tab change starts a slide, so that the burst waits for the slide's
        /// last tick.
        /// </summary>
        bool pendingCornerExpandAfterTabChange;

        /// <summary>
        /// The constructor wires lookups and callbacks but measures nothing; the pill is first
        /// placed when a geometry event fires.
        /// </summary>
        public LibraryTabStripController( VisualElement root, Action<bool> onTabSelected, bool initialMyGames )
        {
            myGamesSelected = initialMyGames;
            container = root.Q<VisualElement>( "tab-container" );
            pill = root.Q<VisualElement>( "tab-selection-pill" );

            if ( pill != null )
            {
                pillCorners[0] = pill.Q<VisualElement>( "pill-corner-tl" );
                pillCorners[1] = pill.Q<VisualElement>( "pill-corner-tr" );
                pillCorners[2] = pill.Q<VisualElement>( "pill-corner-bl" );
                pillCorners[3] = pill.Q<VisualElement>( "pill-corner-br" );
            }
            myGamesTab = root.Q<Button>( "my-games-tab" );
            publicGamesTab = root.Q<Button>( "public-games-tab" );

            // The pill and its corners ignore pointer input so they don't take clicks from the
            // tabs.
            if ( pill != null )
                pill.pickingMode = PickingMode.Ignore;
            ApplyCornerTransformOrigins();
            foreach ( var corner in pillCorners )
                if ( corner != null )
                    corner.pickingMode = PickingMode.Ignore;

            // A click only reports which tab was chosen; the pill moves only when SetActiveTab is
            // called.
            myGamesTab?.RegisterCallback<ClickEvent>( _ => onTabSelected( true ) );
            publicGamesTab?.RegisterCallback<ClickEvent>( _ => onTabSelected( false ) );

            if ( container != null )
                container.RegisterCallback<GeometryChangedEvent>( OnContainerGeometryChanged );
            myGamesTab?.RegisterCallback<GeometryChangedEvent>( OnTabOrRowGeometryChanged );
            publicGamesTab?.RegisterCallback<GeometryChangedEvent>( OnTabOrRowGeometryChanged );

            ApplyLabelStyles();
        }

        /// <summary>
        /// Each piece scales about its own outer corner, so it stays anchored at the pill's
        /// matching corner while it grows.
        /// </summary>
        void ApplyCornerTransformOrigins()
        {
            if ( pillCorners[0] != null )
                pillCorners[0].style.transformOrigin = new TransformOrigin( Length.Percent( 0f ), Length.Percent( 0f ) );
            if ( pillCorners[1] != null )
                pillCorners[1].style.transformOrigin = new TransformOrigin( Length.Percent( 100f ), Length.Percent( 0f ) );
            if ( pillCorners[2] != null )
                pillCorners[2].style.transformOrigin = new TransformOrigin( Length.Percent( 0f ), Length.Percent( 100f ) );
            if ( pillCorners[3] != null )
                pillCorners[3].style.transformOrigin = new TransformOrigin( Length.Percent( 100f ), Length.Percent( 100f ) );
        }

        public void Dispose()
        {
            animSchedule?.Pause();
            animSchedule = null;
            CancelCornerExpandAnimation();
            if ( container != null )
                container.UnregisterCallback<GeometryChangedEvent>( OnContainerGeometryChanged );
            myGamesTab?.UnregisterCallback<GeometryChangedEvent>( OnTabOrRowGeometryChanged );
            publicGamesTab?.UnregisterCallback<GeometryChangedEvent>( OnTabOrRowGeometryChanged );
        }

        /// <summary>
        /// Label classes update even before layout, so the active style is already correct when the
        /// strip is first measured.
        /// </summary>
        public void SetActiveTab( bool myGames, bool instant = false )
        {
            bool selectionChanged = myGamesSelected != myGames;
            myGamesSelected = myGames;
            ApplyLabelStyles();

            if ( !hasLayout )
                return;

            // Any burst in progress is cancelled before a new move, so an old burst never overlaps
            // the new one.
            CancelCornerExpandAnimation();
            pendingCornerExpandAfterTabChange = false;

            if ( !RefreshPillGeometryFromTabs() )
                return;

            // Switching tabs: collapse corners before the slide; burst again when the pill reaches the new tab.
            // Tapping the already-selected tab keeps the corners fully expanded without a burst.
            if ( selectionChanged )
                ApplyCornerExpandVisual( CornerExpandScaleStart, CornerExpandOpacityStart );
            else
                ApplyCornerExpandVisual( 1f, 1f );

            // An instant move jumps straight to the target, and a changed selection still gets its
            // burst 60 ms later.
            float target = TargetSlideX();

            if ( instant )
            {
                animSchedule?.Pause();
                animSchedule = null;
                displaySlideX = target;
                ApplyPillVisual();
                if ( selectionChanged )
                    QueueCornerExpand();
                return;
            }

            animFromSlide = displaySlideX;
            animToSlide = target;
            // If the pill already sits at the target, for example when the span is 0, no slide
            // runs and the burst is queued directly.
            if ( Mathf.Approximately( animFromSlide, animToSlide ) )
            {
                if ( selectionChanged )
                    QueueCornerExpand();
                return;
            }

            // StartSlideAnimation reads this flag on its final tick to decide whether to queue the
            // burst.
            pendingCornerExpandAfterTabChange = selectionChanged;
            StartSlideAnimation();
        }

        float TargetSlideX()
        {
            return myGamesSelected ? 0f : slideSpan;
        }

        /// <summary>
        /// A container under 2px wide isn't laid out yet, so the event is ignored.
        /// </summary>
        void OnContainerGeometryChanged( GeometryChangedEvent evt )
        {
            if ( container == null || container.layout.width < 2f )
                return;

            bool firstLayout = !hasLayout;
            // Only sizes are compared, so a move at the same size counts as unchanged unless
            // tabWidthMy is below 0.5, which means the last measurement failed and must be redone.
            bool sizeChanged = evt.oldRect.size != evt.newRect.size;

            // Ignore position-only notifications once geometry is measured.
            if ( !firstLayout && !sizeChanged && tabWidthMy >= 0.5f )
                return;

            // Re-snap to actual tabs.
            animSchedule?.Pause();
            // A running slide is dropped because its endpoints came from the old geometry, and the
            // pill snaps instead.
            animSchedule = null;
            CancelCornerExpandAnimation();

            // Tabs may not be measurable yet when the container first lays out, so a retry chain
            // then polls every 32 ms.
            if ( !RefreshPillGeometryFromTabs() )
            {
                if ( firstLayout || sizeChanged )
                {
                    layoutRetryCount = 0;
                    container.schedule.Execute( RetryLayoutSnap ).ExecuteLater( 32 );
                }
                return;
            }

            // Snapping to the target with the corners at full size means that a resize mid-slide
            // ends on the selected tab with no burst.
            layoutRetryCount = 0;
            hasLayout = true;
            displaySlideX = TargetSlideX();
            ApplyPillVisual();
            // Instant snap on (re)layout must never look like the move-in corner burst.
            ApplyCornerExpandVisual( 1f, 1f );
        }

        /// <summary>
        /// After 100 failed retries this stops without a snap, but a later geometry event can still
        /// start one.
        /// </summary>
        void RetryLayoutSnap()
        {
            if ( container == null || pill == null )
                return;

            if ( !RefreshPillGeometryFromTabs() )
            {
                if ( layoutRetryCount++ < 100 )
                    container.schedule.Execute( RetryLayoutSnap ).ExecuteLater( 32 );
                return;
            }

            layoutRetryCount = 0;
            hasLayout = true;
            displaySlideX = TargetSlideX();
            ApplyPillVisual();
            ApplyCornerExpandVisual( 1f, 1f );
        }

        void ApplyLabelStyles()
        {
            myGamesTab?.EnableInClassList( "tab-button--active", myGamesSelected );
            publicGamesTab?.EnableInClassList( "tab-button--active", !myGamesSelected );
        }

        /// <summary>
        /// This repositions the pill from the current displaySlideX without cancelling a slide, so
        /// a tab resize during a slide keeps animating on the new bounds.
        /// </summary>
        void OnTabOrRowGeometryChanged( GeometryChangedEvent evt )
        {
            if ( container == null || pill == null )
                return;

            // Only update if we actually can resolve tab bounds.
            if ( !RefreshPillGeometryFromTabs() )
                return;

            hasLayout = true;
            ApplyPillVisual();
        }

        /// <summary>
        /// All geometry fields are zeroed first, so a failed measurement leaves zeros rather than
        /// stale values; a span of 0 then makes TabSlideBlend01 fall back to the selection.
        /// </summary>
        bool RefreshPillGeometryFromTabs()
        {
            pillAnchorLeftMy = pillAnchorLeftPublic = pillTabTop = pillTabHeight = 0f;
            tabWidthMy = tabWidthPublic = 0f;
            slideSpan = 0f;

            if ( myGamesTab == null || publicGamesTab == null || container == null )
                return false;
            var tabParent = myGamesTab.parent;
            if ( tabParent == null )
                return false;

            Rect myLayout = myGamesTab.layout;
            Rect pubLayout = publicGamesTab.layout;
            Rect parentLayout = tabParent.layout;

            // Layout rects are relative to their parent, so adding the row's offset gives
            // container coordinates when the row sits directly in the container. For example, a
            // row at x = 10 with tabs at 0 and 150 gives anchors of 10 and 160 and a slideSpan of
            // 150.
            if ( myLayout.width >= 0.5f && pubLayout.width >= 0.5f )
            {
                pillAnchorLeftMy = parentLayout.x + myLayout.x;
                pillAnchorLeftPublic = parentLayout.x + pubLayout.x;
                pillTabTop = parentLayout.y + myLayout.y;
                pillTabHeight = myLayout.height;
                tabWidthMy = ResolveTabWidth( myGamesTab, myLayout.width );
                tabWidthPublic = ResolveTabWidth( publicGamesTab, pubLayout.width );
            }
            else
            {
                // Before layout widths resolve, world bounds measured relative to the container
                // are used instead, and only the My Games width is required here.
                Rect myWorld = myGamesTab.worldBound;
                Rect pubWorld = publicGamesTab.worldBound;
                Rect containerWorld = container.worldBound;
                if ( myWorld.width < 0.5f )
                    return false;

                pillAnchorLeftMy = myWorld.xMin - containerWorld.xMin;
                pillAnchorLeftPublic = pubWorld.xMin - containerWorld.xMin;
                pillTabTop = myWorld.yMin - containerWorld.yMin;
                pillTabHeight = myWorld.height;
                tabWidthMy = ResolveTabWidth( myGamesTab, myWorld.width );
                tabWidthPublic = ResolveTabWidth( publicGamesTab, pubWorld.width );
            }

            slideSpan = pillAnchorLeftPublic - pillAnchorLeftMy;
            return true;
        }

        /// <summary>
        /// The resolved style width is used when it is over 0.5px; otherwise the measured width
        /// passed in is used.
        /// </summary>
        static float ResolveTabWidth( VisualElement tab, float layoutWidth )
        {
            float resolved = tab.resolvedStyle.width;
            if ( resolved > 0.5f )
                return resolved;
            return layoutWidth;
        }

        /// <summary>
        /// This maps displaySlideX to the range 0 to 1, so 75 of a 150 span gives 0.5; with no span
        /// the blend jumps to the selected end.
        /// </summary>
        float TabSlideBlend01()
        {
            if ( slideSpan > 0.001f )
                return Mathf.Clamp01( displaySlideX / slideSpan );
            return myGamesSelected ? 0f : 1f;
        }

        /// <summary>
        /// Position and width share one blend, so tabs of different widths morph the pill while it
        /// slides; halfway between tabs 120 and 160 wide, the pill is 140 wide.
        /// </summary>
        void ApplyPillVisual()
        {
            if ( pill == null )
                return;

            float insetX = PillInsetHorizontalPx;
            float insetY = PillInsetVerticalPx;
            float blend = TabSlideBlend01();
            float anchorLeft = Mathf.Lerp( pillAnchorLeftMy, pillAnchorLeftPublic, blend );
            float tabW = Mathf.Lerp( tabWidthMy, tabWidthPublic, blend );

            float pillW = Mathf.Max( 0f, tabW - 2f * insetX );
            float pillH = Mathf.Max( 0f, pillTabHeight - 2f * insetY );

            pill.style.position = Position.Absolute;
            pill.style.left = anchorLeft + insetX;
            pill.style.top = pillTabTop + insetY;
            pill.style.width = pillW;
            pill.style.height = pillH;
            // Translate is cleared because the position comes entirely from left and top.
            pill.style.translate = new Translate( new Length( 0f ), new Length( 0f ) );
        }

        void StartSlideAnimation()
        {
            animSchedule?.Pause();
            if ( container == null )
                return;

            // Progress uses realtime rather than a tick count, so the slide lasts 0.28 s whatever
            // the tick rate; at 0.14 s, t is 0.5 and EaseInOutCubic also returns 0.5.
            double t0 = Time.realtimeSinceStartupAsDouble;
            animSchedule = container.schedule.Execute( () =>
            {
                float t = Mathf.Clamp01( (float)( ( Time.realtimeSinceStartupAsDouble - t0 ) / PillSlideDurationSec ) );
                float eased = EaseInOutCubic( t );
                displaySlideX = Mathf.Lerp( animFromSlide, animToSlide, eased );
                ApplyPillVisual();
                if ( t >= 1f )
                {
                    // The final tick pins the exact end value, and only then queues the burst if a
                    // tab change is pending.
                    animSchedule.Pause();
                    animSchedule = null;
                    displaySlideX = animToSlide;
                    ApplyPillVisual();
                    if ( pendingCornerExpandAfterTabChange )
                    {
                        pendingCornerExpandAfterTabChange = false;
                        QueueCornerExpand();
                    }
                }
            } ).Every( 16 );
        }

        /// <summary>
        /// Every present corner gets the same uniform x and y scale and the same opacity.
        /// </summary>
        void ApplyCornerExpandVisual( float scale, float opacity )
        {
            var scaleVal = new Scale( new Vector3( scale, scale, 1f ) );
            foreach ( var corner in pillCorners )
            {
                if ( corner == null )
                    continue;
                corner.style.scale = scaleVal;
                corner.style.opacity = opacity;
            }
        }

        void CancelCornerExpandAnimation()
        {
            cornerExpandSchedule?.Pause();
            cornerExpandSchedule = null;
        }

        bool HasAnyCorner()
        {
            return pillCorners[0] != null || pillCorners[1] != null || pillCorners[2] != null || pillCorners[3] != null;
        }

        /// <summary>
        /// Only the running burst is tracked, not the 60 ms delay; RunCornerExpandAnimation cancels
        /// any earlier burst when it starts.
        /// </summary>
        void QueueCornerExpand()
        {
            if ( pill == null || !HasAnyCorner() )
                return;

            pill.schedule.Execute( RunCornerExpandAnimation ).ExecuteLater( CornerExpandDelayAfterSlideMs );
        }

        void RunCornerExpandAnimation()
        {
            CancelCornerExpandAnimation();
            if ( pill == null || !HasAnyCorner() )
                return;

            // The burst always starts from the collapsed values, even if SetActiveTab set them
            // already.
            ApplyCornerExpandVisual( CornerExpandScaleStart, CornerExpandOpacityStart );
            double t0 = Time.realtimeSinceStartupAsDouble;
            cornerExpandSchedule = pill.schedule.Execute( () =>
            {
                float t = Mathf.Clamp01( (float)( ( Time.realtimeSinceStartupAsDouble - t0 ) / CornerExpandDurationSec ) );
                // The ease front-loads the growth: at t = 0.5 it returns 0.875, so the scale is
                // 0.82 + 0.18 × 0.875 ≈ 0.98.
                float eased = EaseOutCubic( t );
                float s = Mathf.Lerp( CornerExpandScaleStart, 1f, eased );
                float o = Mathf.Lerp( CornerExpandOpacityStart, 1f, eased );
                ApplyCornerExpandVisual( s, o );
                if ( t >= 1f )
                {
                    cornerExpandSchedule.Pause();
                    cornerExpandSchedule = null;
                    ApplyCornerExpandVisual( 1f, 1f );
                }
            } ).Every( 16 );
        }

        static float EaseOutCubic( float t )
        {
            return 1f - Mathf.Pow( 1f - t, 3f );
        }

        /// <summary>
        /// This ease is symmetric: t = 0.25 gives 4 × 0.015625 = 0.0625, and t = 0.75 gives 1 −
        /// 0.5³ / 2 = 0.9375.
        /// </summary>
        static float EaseInOutCubic( float t )
        {
            if ( t < 0.5f )
                return 4f * t * t * t;
            return 1f - Mathf.Pow( -2f * t + 2f, 3f ) / 2f;
        }
    }
}
