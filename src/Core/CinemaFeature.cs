/*
 * Bit flags for optional cinema features; All (1023) sets all ten bits.
 */
namespace REPOCinema.Core;

using System;

[Flags]
public enum CinemaFeature : int
{
    None = 0,
    Countdown = 1,
    NowPlaying = 2,
    Intermission = 4,
    Vote = 8,
    Quiz = 16,
    Reactions = 32,
    EmojiRain = 64,
    Announcements = 128,
    Spotlight = 256,
    Stats = 512,
    All = 1023,
}
