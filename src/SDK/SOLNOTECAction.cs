using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK
{
    /// <summary>
    /// A command a paired device offers the host beside its own (a favourite, a save); the host's
    /// call runs onExecuted with the command's name and arguments.
    /// </summary>
    public class SOLNOTECAction
    {
        public Action<string, IDictionary<string, DriverEntityValue>> onExecuted;

        public string Name { get; }
        public string Caption { get; }

        private SOLNOTECAction(string name, string caption)
        {
            Name = name;
            Caption = caption;
        }

        /// <summary>Creates the action and offers it on the paired device, in place of one of that name.</summary>
        public static SOLNOTECAction Add(CPLLCSDKPlatformExtension owner, string name, string caption)
        {
            var action = new SOLNOTECAction(name, caption);
            owner.CommandHandlers[name] = a => action.onExecuted?.Invoke(name, a);
            return action;
        }

        /// <summary>Withdraws the action of that name, if the paired device offers it.</summary>
        public static void Remove(CPLLCSDKPlatformExtension owner, string name)
        {
            owner.CommandHandlers.Remove(name);
        }
    }
}
