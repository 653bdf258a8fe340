/*
 * Holds an automatic jump-list destination together with a timestamp; both are set once in the
 * constructor and are then only readable through the two properties, so an instance never changes.
 */
using JumpList.Automatic;
using System;

namespace Plugins.CustomTitle
{
    public class AutomaticDestinationWithTimestamp
    {
        private readonly AutomaticDestination _automaticDestination;
        private readonly DateTime _timestamp;

        public AutomaticDestination AutomaticDestination => _automaticDestination;

        public DateTime Timestamp => _timestamp;

        public AutomaticDestinationWithTimestamp(
            AutomaticDestination automaticDestination,
            DateTime timestamp)
        {
            this._automaticDestination = automaticDestination;
            this._timestamp = timestamp;
        }
    }
}
