/*
 * Direction of a track, with an explicit value for unknown.
 */
namespace NATViewer;

public enum TrackDirection
{
    Eastbound = 0,
    Westbound = 1,
    Unknown = 2,
}
