/*
 * Byte-sized playback states: stopped, playing or paused.
 */
namespace REPOCinema.Core;

public enum PlaybackStatus : byte
{
    Stopped = 0,
    Playing = 1,
    Paused = 2,
}
