/*
 * Four processing lifecycle states, from Stoped through Stopping; Stoped is the default.
 */
namespace BelleNex
{
    public enum ProcessingState
    {
        Stoped,
        Starting,
        Working,
        Stopping,
    }

}
