using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace SOLNOTEC.SDK.Definitions
{
    /// <summary>
    /// Reported event in the specified lock event log.
    /// </summary>
    [EntityDataTypeAttribute(Id = "lock:Event")]
    public class LockEvent
    {
        private LockEventType _eventType;
        private string _associatedUserId;

        public LockEvent(LockEventType eventType, string associatedUserId)
        {
            EventType = eventType;
            AssociatedUserId = associatedUserId;
        }

        /// <summary>
        /// Gets the event type that has occurred on the device.
        /// </summary>
        [EntityPropertyAttribute]
        public LockEventType EventType
        {
            get { return _eventType; }
            private set { _eventType = value; }
        }

        /// <summary>
        /// Gets the ID of the user that generated the event.
        /// </summary>
        /// <remarks>
        /// If the event was not triggered by any user and cannot be associated with a user ID, the AssociatedUserId
        /// property must be set to either an empty string or null.
        /// </remarks>
        [EntityPropertyAttribute]
        public string AssociatedUserId
        {
            get { return _associatedUserId; }
            private set { _associatedUserId = value; }
        }
    }
}
