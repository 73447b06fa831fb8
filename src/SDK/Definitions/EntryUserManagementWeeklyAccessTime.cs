/*
 * Immutable weekly access window for the entryUserManagement:WeeklyAccessTime entity data type: a
 * collection of active days plus start and stop times counted in minutes, all set once through
 * private setters.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Definitions
{
    [EntityDataTypeAttribute(Id = "entryUserManagement:WeeklyAccessTime")]
    public class EntryUserManagementWeeklyAccessTime
    {
        private ICollection<DayOfWeek> _activeDays;
        private long _startTimeInMinutes;
        private long _stopTimeInMinutes;

        /// <summary>
        /// The collection reference is kept as passed, not copied, so later changes by the caller
        /// show through ActiveDays. The times are not range-checked; a value of 90 stands for an
        /// hour and a half.
        /// </summary>
        public EntryUserManagementWeeklyAccessTime(
            ICollection<DayOfWeek> activeDays,
            long startTimeInMinutes,
            long stopTimeInMinutes)
        {
            ActiveDays = activeDays;
            StartTimeInMinutes = startTimeInMinutes;
            StopTimeInMinutes = stopTimeInMinutes;
        }

        [EntityPropertyAttribute]
        public ICollection<DayOfWeek> ActiveDays
        {
            get { return _activeDays; }
            private set { _activeDays = value; }
        }

        [EntityPropertyAttribute]
        public long StartTimeInMinutes
        {
            get { return _startTimeInMinutes; }
            private set { _startTimeInMinutes = value; }
        }

        [EntityPropertyAttribute]
        public long StopTimeInMinutes
        {
            get { return _stopTimeInMinutes; }
            private set { _stopTimeInMinutes = value; }
        }
    }
}
