/*
 * Whether the head faces forward or backward.
 */
namespace ProfilerLib
{
    public enum HeadAlignment
    {
        Forward,
        Backward
    }
}
