/*
 * Immutable access schedule that bundles an access type, a weekly access time and a time interval
 * into the entryUserManagement:Schedule entity data type. The constructor assigns all three
 * through private setters, so a caller changes any part by building a new instance.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace SOLNOTEC.SDK.Definitions
{
    [EntityDataTypeAttribute(Id = "entryUserManagement:Schedule")]
    public class EntryUserManagementSchedule
    {
        private EntryUserManagementAccessType _accessType;
        private EntryUserManagementWeeklyAccessTime _weeklyAccessSchedule;
        private EntryUserManagementTimeInterval _timeInterval;

        /// <summary>
        /// Each part is stored as passed with no checks, so null parts stay null and the
        /// constructor does not compare them with the access type.
        /// </summary>
        public EntryUserManagementSchedule(
            EntryUserManagementAccessType accessType,
            EntryUserManagementWeeklyAccessTime weeklyAccessSchedule,
            EntryUserManagementTimeInterval timeInterval)
        {
            AccessType = accessType;
            WeeklyAccessSchedule = weeklyAccessSchedule;
            TimeInterval = timeInterval;
        }

        [EntityPropertyAttribute]
        public EntryUserManagementAccessType AccessType
        {
            get { return _accessType; }
            private set { _accessType = value; }
        }

        [EntityPropertyAttribute]
        public EntryUserManagementWeeklyAccessTime WeeklyAccessSchedule
        {
            get { return _weeklyAccessSchedule; }
            private set { _weeklyAccessSchedule = value; }
        }

        [EntityPropertyAttribute]
        public EntryUserManagementTimeInterval TimeInterval
        {
            get { return _timeInterval; }
            private set { _timeInterval = value; }
        }
    }
}
