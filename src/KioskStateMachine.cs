/*
 * Names the kiosk's five screen states and ten input or timer events as two enums, each member
 * pinned to an explicit integer value.
 */
using System.Windows.Threading;

namespace BellaDex
{
    public enum KioskState
    {
        AttractLoop = 0,
        AttractPaused = 1,
        CategoryHome = 2,
        ProductBrowse = 3,
        ScreenSleep = 4
    }

    public enum KioskEvent
    {
        MouseMove = 0,
        TouchOrClick = 1,
        CtaActivated = 2,
        ProductSlideClicked = 3,
        AttractPauseElapsed = 4,
        BrowseInactivityElapsed = 5,
        HomeClicked = 6,
        CategoryChosen = 7,
        ScreenSleepStart = 8,
        ScreenSleepEnd = 9
    }
}
