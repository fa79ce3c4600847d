/*
 * Integer codes saying whether an incoming state change was accepted, or why not.
 */
namespace REPOCinema.Core;

public enum ApplyResult : int
{
    Accepted = 0,
    RejectedNotHost = 1,
    RejectedStale = 2,
    RejectedInvalid = 3,
}
