using System;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK
{
    /// <summary>
    /// A type definition as the host keeps it, with the C# class it stands for (or null).
    /// </summary>
    public class CPLLCSDKEntityTypeInstance : EntityTypeInstance
    {
        public CPLLCSDKEntityTypeInstance(DriverEntityTypeDefinition definition, Type type) : base(definition, type) { }
    }
}
