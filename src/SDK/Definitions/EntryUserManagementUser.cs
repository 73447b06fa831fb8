/*
 * Mutable user record for the entryUserManagement:User entity data type, holding an ID, name,
 * enabled flag and access schedule. Unlike the other records here, its setters are public, and the
 * constructor writes the backing fields directly.
 */
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace SOLNOTEC.SDK.Definitions
{
    [EntityDataTypeAttribute(Id = "entryUserManagement:User")]
    public class EntryUserManagementUser
    {
        private string _userId;
        private string _name;
        /// <summary>
        /// The PIN is not a constructor argument, so it stays null until set through _Pin.
        /// </summary>
        private string _pin;
        private bool? _enabled;
        private EntryUserManagementSchedule _accessSchedule;

        public EntryUserManagementUser(string userId, string name, bool? enabled, EntryUserManagementSchedule accessSchedule)
        {
            _userId = userId;
            _name = name;
            _enabled = enabled;
            _accessSchedule = accessSchedule;
        }

        [EntityPropertyAttribute]
        public string UserId
        {
            get { return _userId; }
            set { _userId = value; }
        }

        [EntityPropertyAttribute]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Without an entity attribute, this member is not exposed as an entity property, and only
        /// code in the same assembly can read or set it.
        /// </summary>
        internal string _Pin
        {
            get { return _pin; }
            set { _pin = value; }
        }

        [EntityPropertyAttribute]
        public bool? Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        [EntityPropertyAttribute]
        public EntryUserManagementSchedule AccessSchedule
        {
            get { return _accessSchedule; }
            set { _accessSchedule = value; }
        }
    }
}
