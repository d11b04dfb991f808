/*
 * Numbers the five urgency states a decision window can be in.
 */
namespace Bars.Online;

public enum BarsDecisionWindowUrgency
{
    NORMAL = 0,
    WARNING = 1,
    CRITICAL = 2,
    EXPIRED = 3,
    ACTED = 4,
}
