/*
 * Enumerations for cutscene cuts, precipitation kinds and the duty under way.
 */
namespace Bars.Gameplay
{
    public enum CutsceneCut { None, Full, Short, Still }
    public enum Precipitation { None, Rain, Snow }
    public enum DutyNow { None, Meal, Rounds }
}
