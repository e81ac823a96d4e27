/*
 * Holds a jump list automatic destination together with a timestamp; both values are set once by
 * the constructor and cannot change afterwards.
 */
using JumpList.Automatic;
using System;

namespace Plugins.CustomTitle;

public class AutomaticDestinationWithTimestamp
{   
    public AutomaticDestination AutomaticDestination { get; }
    public DateTime Timestamp { get; }

    public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
    {
        this.AutomaticDestination = automaticDestination;
        this.Timestamp = timestamp;
    }
}
