/*
 * Two failure policies with explicit values: Debug 0 and ReleaseLike 1.
 */
namespace GarriZo
{
    public enum FailurePolicy
    {
        Debug = 0,
        ReleaseLike = 1
    }
}
