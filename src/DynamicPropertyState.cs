/*
 * Change state of a dynamic property; tests expect SetValue to give Modified and ResetProperty to
 * give Unchanged.
 */
namespace Renlerio.MPC.Utilities.DynamicServiceProxy
{
    public enum DynamicPropertyState
    {
        Unchanged,
        New,
        Modified
    }
}
