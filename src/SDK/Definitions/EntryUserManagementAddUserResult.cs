/*
 * Immutable result of adding a user: the constructor sets a user ID and an error code once, and
 * the SDK attributes expose both as properties of the entryUserManagement:AddUserResult entity
 * data type.
 */
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace SOLNOTEC.SDK.Definitions
{
    [EntityDataTypeAttribute(Id = "entryUserManagement:AddUserResult")]
    public class EntryUserManagementAddUserResult
    {
        private string _userId;
        private EntryUserManagementErrorCode _errorCode;

        public EntryUserManagementAddUserResult(string userId, EntryUserManagementErrorCode errorCode)
        {
            UserId = userId;
            ErrorCode = errorCode;
        }

        [EntityPropertyAttribute]
        public string UserId
        {
            get { return _userId; }
            // The private setter keeps the value fixed after construction, and a null user ID is
            // stored as given.
            private set { _userId = value; }
        }

        [EntityPropertyAttribute]
        public EntryUserManagementErrorCode ErrorCode
        {
            get { return _errorCode; }
            private set { _errorCode = value; }
        }
    }
}
