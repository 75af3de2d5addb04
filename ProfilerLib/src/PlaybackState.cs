/*
 * Playback modes: playing, paused, fast-forwarding or rewinding.
 */
namespace ProfilerLib
{
    public enum PlaybackState
    {
        Playing,
        Paused,
        FastForward,
        Rewind
    }
}
