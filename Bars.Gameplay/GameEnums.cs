/*
 * Enumerations shared by gameplay code: command outcomes, home time windows, how much daylight a
 * room gets, and the menu and room input contexts and actions.
 */
namespace Bars.Gameplay
{
    public enum CommandStatus { Applied, Duplicate, ConflictingReplay, StaleRevision, Invalid, Forbidden }

    public enum HomeWindow { None, Morning, Evening }

    public enum DaylightExposure { Open, Windowed, Interior }

    public enum BarsInputContext { Menu, Room }
    public enum BarsAction {
        MenuUp, MenuDown, MenuLeft, MenuRight, MenuActivate,
        MenuNextTab, MenuPreviousTab, MenuBack,
        RoomLeave, RoomRun, RoomCrouch, RoomRespawn,
        RoomForward, RoomBack, RoomStepLeft, RoomStepRight
    }
}
