/*
 * Presents a relay accessory as a switch entity backed by a CPLLCSDKDeviceRelay, optionally
 * alongside a pairedController of type q. Link and Update act on the SDK device first and then,
 * only when pairedController is set, on the controller. A configuration pass that leaves eDict
 * empty also refreshes state, starts a polling update when the device has polling, and passes one
 * received boolean to the controller.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Platform;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Platform
{
  public class CPLLCSDKPairedSwitch : CPLLCSDKPlatformExtension
  {
    private SOLNOTECRelayDevice relayDevice;
    private q pairedController;
    private CPLLCSDKDeviceRelay sdkRelay;
    private bool isPlainValue;

    private SOLNOTECRelayDevice GetDevice() => this.relayDevice;

    private void SetDevice(SOLNOTECRelayDevice b) => this.relayDevice = b;

    private CPLLCSDKDeviceRelay GetSdkDevice() => this.sdkRelay;

    private void SetSdkDevice(CPLLCSDKDeviceRelay b) => this.sdkRelay = b;

    /// <summary>
    /// A read-only view of isPlainValue, which changes only through SetPlain.
    /// </summary>
    public bool isPlain => this.isPlainValue;

    private void SetPlain(bool b) => this.isPlainValue = b;

    public override string ToString()
    {
      return ab.jt(-653397191) + GetDevice().Name;
    }

    public override void updateDevice(SOLNOTECBaseDevice device)
    {
      onConsole?.Invoke(ab.jt(-653397163) + GetDevice().Name + ab.jt(-653394398));
      this.SetDevice((SOLNOTECRelayDevice) device);
    }

    public override void Link()
    {
      onConsole?.Invoke(string.Format(ab.jt(-653506452), (object) ab.jt(-653397273), (object) GetDevice().Name, (object) this.isTesting));
      this._name = GetDevice().Name;
      this.GetSdkDevice().onConsole = this.toConsole;
      this.GetSdkDevice().onException = new Action<string, Exception>(this.onException);
      this.GetSdkDevice().Link();
      // Without a paired controller, Link ends once the SDK device is linked.
      if (this.pairedController == null)
        return;
      this.pairedController.iq(this.toConsole, new Action<string, Exception>(this.onException));
    }

    protected override ConfigurationItemErrors ApplyConfigurationItems(
      DataDrivenConfigurationController.ApplyConfigurationAction action,
      string stepId,
      IDictionary<string, DriverEntityValue?> values)
    {
      onConsole?.Invoke(string.Format(ab.jt(-653394345), (object) ab.jt(-653397273), (object) GetDevice().Name, (object) action, (object) stepId));
      if (stepId == ab.jt(-653467410))
        return (ConfigurationItemErrors) null;
      base.ApplyConfigurationItems(action, stepId, values);
      if (eDict.Count == 0)
      {
        this.GetSdkDevice().RetrieveAttributes();
        this.GetSdkDevice().establishActions();
        this.GetSdkDevice().establishEvents();
        this.GetSdkDevice().handleInitialization();
        // Unlike the shower and snow melt entities, state is refreshed here before the
        // definition-changed event is raised.
        this.GetSdkDevice().update();
        RaiseDefinitionChangedEvent();
        onEnd();
        if (GetDevice().hasPolling)
          GetDevice().pollingUpdate();
        // The controller gets a value only when it is set and the check on nd for that key passes.
        // The boolean passed on is read for the same key.
        if (this.pairedController != null && nd.wasReceived(ab.jt(-653464605)))
          this.pairedController.ir(nd.getBool(ab.jt(-653464605)));
      }
      return this.handleApplyConfigurationItemsReturn();
    }

    public override void Update()
    {
      this.GetSdkDevice().update();
      // The null-conditional means that switches without a paired controller refresh only the SDK
      // device.
      this.pairedController?.eho();
    }

    public override void onInitialize() => this.GetSdkDevice().updateUIInitialize();

    public override void onUpdate() => this.GetSdkDevice().updateUI();
  }
}
