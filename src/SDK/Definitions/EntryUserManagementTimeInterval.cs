/*
 * Immutable start and stop time pair, held as plain strings and exposed as the
 * entryUserManagement:TimeInterval entity data type.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace SOLNOTEC.SDK.Definitions
{
    [EntityDataTypeAttribute(Id = "entryUserManagement:TimeInterval")]
    public class EntryUserManagementTimeInterval
    {
        private string _startTime;
        private string _stopTime;

        /// <summary>
        /// Both strings are stored unparsed, so no format is checked and a stop earlier than the
        /// start is not rejected here.
        /// </summary>
        public EntryUserManagementTimeInterval(string startTime, string stopTime)
        {
            StartTime = startTime;
            StopTime = stopTime;
        }

        [EntityPropertyAttribute]
        public string StartTime
        {
            get { return _startTime; }
            private set { _startTime = value; }
        }

        [EntityPropertyAttribute]
        public string StopTime
        {
            get { return _stopTime; }
            private set { _stopTime = value; }
        }
    }
}
