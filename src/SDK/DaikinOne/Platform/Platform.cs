using System;
using System.Linq;
using System.Threading;

using System.Collections.Generic;

using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.Devices;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.DaikinOne.Platform;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.DaikinOne.Platform
{
    /// <summary>
    /// DaikinOne Platform driver. Discovers thermostats at the configured IP addresses and creates a paired HVAC device for each.
    /// </summary>
    public class Platform : CPLLCSDKPlatform
    {
        private static SOLNOTECBaseDevice config = new SOLNOTECBaseDevice {
            Name = CPLLCSDKDevice.dlrName,
            URL = "https://im.daikinone.com"
        };

        private readonly SOLNOTECDaikinOne one = new SOLNOTECDaikinOne();
        private readonly object oneLock = new object();

        public Platform(DriverControllerCreationArgs args, DriverImplementationResources resources)
            : base(args, resources, config, CPLLCSDKDevice.dlrName, "Alerton BACnet® Controller")
        {
            try
            {
                createConfiguration();
                configureAdditionalDevices();
            }
            catch (Exception ex)
            {
                onException(CPLLCSDKDevice.dlrName, ex);
            }
        }

        #region LIFECYCLE
        /// <summary>
        /// Unclear if this is actually used but..
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke("Platform.Dispose");
            one.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Dynamically activate a debugging console 
        /// </summary>
        protected override void handleDebug()
        {
            onConsole?.Invoke("Platform.handleDebug");

            base.handleDebug();
            one.setConsole(onConsole);
        }
        #endregion
        #region CONFIGURATION
        string lastParams;
        bool hold;
        private void createConfiguration()
        {
            onConsole?.Invoke("Platform rebuilding the driver UI");

            // Configuration can be determined using either of the following approaches
            // Metadata can be built to support additional actions manually, independently ... OR ..
            // the configuration file can be json but then also directly map to a product such as SOLNOTECCrestronControl

            // the pattern: Define an Args object that governs how the configuration object is serialized to the cloud
            // 1) the main point of failure / frustration before configuration is defined to actually work is multiple places there's a reference
            // to the file and it must agree or else never show up as a setting for the driver
            cio = new CPLLCIO(_dp, _argsSettings);
            if (_is_hybrid)
            {
                form.onConsole = toConsole;
            }

            form.onException = onException;

            form.addStep("notImplemented");
            form.addLM(config.URL);
            // IM.DaikinOne.com doesnt currently offer a way to sign in.
            form.addString("ipAddresses", "ipAddresses", "placeholder", string.Empty, false, false);
            form.errorsOn(IM.DaikinOne.DEVICE_UNSUPPORTED, "ipAddresses");
            form.addPollingSeconds();
            form.addTempScale();

            CPLLCIO.fillIn(form.Args.Definition.Items);

            ConfigurationController = new DelegateDataDrivenConfigurationController(
                form.Args,
                this.ApplyConfigurationItems,
                null, null);

            form.ConfigurationController = ConfigurationController;
        }
        private void configureAdditionalDevices()
        {
            onConsole?.Invoke("Platform.configureAdditionalDevices");
            one.onException = onException;
            one.onError = onError;
            one.onInvalidIP = invalidIPAddress;
            one.onAdd = addAsPairedDevice;
            one.onUpdate = onUpdate;
            one.onBegin = begin;
            one.onEnd = end;
            one.setConsole(onConsole);
        }
        #endregion
        #region ApplyConfigurationAction
        /// <inheritdoc />
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{CPLLCSDKDevice.dlrName}.ApplyConfigurationItems({action},{stepId})");

            try
            {
                // The EntityModel does NOT offer "next" so it supplies this value even when thereis no next step
                if (stepId == CPLLCIO.STEP_PLATFORM_FINAL)
                {
                    // this step meaningful in the web configured dialog. theres nothing to do for the platform config, it just moves on
                    // and shows the hardocded devices
                    return null;
                }

                // Extact the default configuration object settings and save them to this.ConfigTemplate for APPLY
                base.ApplyConfigurationItems(action, stepId, values);

                // Refine our understanding of the concept of "showing the APPLY menu"
                // After the application succeeds once we can return the full selection of settings.
                int errorCount = currentErrors().Count;
                bool isStepCreationOrUpdation = action == DataDrivenConfigurationController.ApplyConfigurationAction.Create ||
                                            (action == DataDrivenConfigurationController.ApplyConfigurationAction.Update && stepId == "notImplemented");
                bool canDiscover = isStepCreationOrUpdation && errorCount == 0;
                if (canDiscover)
                {
                    // extract IP Address from action so we have validation
                    string userIPAddress = form.getString("ipAddresses").Trim();
                    var ips = parseCommaSeparatedIPs(userIPAddress);
                    if(ips.Any(s=>!System.Text.RegularExpressions.Regex.IsMatch(s, CPLLCSDKDevice.SOLNOTECRegExIP)))
                    {
                        invalidIPAddress();
                        return handleApplyConfigurationItemsReturn();
                    }
                    // no way to determine this just looking at the config result
                    int pollingSeconds = form.getPollingSeconds();

                    // avoid too many logins
                    string ipp = $"{userIPAddress}-{pollingSeconds}";
                    if (ipp != lastParams)
                    {
                        lastParams = ipp;
                        ThreadPool.QueueUserWorkItem(e => runOneQueue(userIPAddress, pollingSeconds));
                    }
                }
            }
            catch (Exception ex)
            {
                onException(CPLLCSDKDevice.dlrName + " problem applying configuration properties", ex);
            }

            // Always include the returned object even if we did not discover devices. Otherwise it causes
            // the configuration editor modal to fail.
            return handleApplyConfigurationItemsReturn();
        }
        private void runOneQueue(string addresses, int polling_sec)
        {
            onConsole?.Invoke($"{CPLLCSDKDevice.dlrName}.runOneQueue({addresses}, {polling_sec})");
            try
            {
                one.pollingSeconds = polling_sec;

                // Thread punt is required.. halts plugin engine if not here
                one.Link(parseCommaSeparatedIPs(addresses));
            }
            catch (Exception ex)
            {
                onException("discoverTStats FAILED a thread died", ex);
            }
        }

        private static List<string> parseCommaSeparatedIPs(string list)
        {
            return (list ?? string.Empty).Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(e => e.Trim()).ToList();
        }

        /// <summary>
        /// for the Daikin discover process singal end
        /// </summary>
        void end()
        {
            onConsole?.Invoke(C_Y + "Platform.end" + C_X);
            lock (oneLock)
            {
                hold = false;
                onEnd();
            }
        }

        private void addAsPairedDevice(SOLNOTECBaseDevice item)
        {
            onConsole?.Invoke(C_Y + "Platform.addAsPairedDevice" + item.ID + ":" + item.Name);

            try
            {
                // thread lock to serialize concerns
                lock (oneLock)
                {
                    if (filterPairedDevice(item))
                    {
                        return;
                    }

                    // what category is it? MUST be a CategorySpecificDaaikinOneType
                    if (!(item is DaikinOneThermostat tstat))
                    {
                        return;
                    }

                    CPLLCSDKPairedHVAC paired = new CPLLCSDKPairedHVAC(this, tstat, _is_hybrid);

                    establishPairedDevice(paired, item, paired.UxCategory);

                    if (!hold)
                    {
                        onEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                onException(C_Y + "Platform.addAsPairedDevice ERROR " + C_X, ex);
            }
        }

        void begin()
        {
            lock (oneLock)
            {
                hold = true;
            }
        }
        #endregion
    }
}
