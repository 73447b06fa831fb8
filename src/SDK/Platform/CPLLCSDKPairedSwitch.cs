/*
 * Presents a relay accessory as a switch entity backed by a CPLLCSDKDeviceRelay, optionally
 * alongside a pairedController of type Polling. Link and Update act on the SDK device first and then,
 * only when pairedController is set, on the controller. A configuration pass that leaves eDict
 * empty also refreshes state, starts a polling update when the device has polling, and passes one
 * received boolean to the controller.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Configuration;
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
    private Polling pairedController;
    private CPLLCSDKDeviceRelay sdkRelay;
    private bool isPlainValue;

    private SOLNOTECRelayDevice GetDevice() => this.relayDevice;

    private void SetDevice(SOLNOTECRelayDevice value) => this.relayDevice = value;

    private CPLLCSDKDeviceRelay GetSdkDevice() => this.sdkRelay;

    private void SetSdkDevice(CPLLCSDKDeviceRelay value) => this.sdkRelay = value;

    /// <summary>
    /// A read-only view of isPlainValue, which changes only through SetPlain.
    /// </summary>
    public bool isPlain => this.isPlainValue;

    private void SetPlain(bool value) => this.isPlainValue = value;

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
      onConsole?.Invoke(string.Format(ab.jt(-653506452), ab.jt(-653397273), GetDevice().Name, this.isTesting));
      this._name = GetDevice().Name;
      this.GetSdkDevice().onConsole = this.toConsole;
      this.GetSdkDevice().onException = this.onException;
      this.GetSdkDevice().Link();
      // Without a paired controller, Link ends once the SDK device is linked.
      if (this.pairedController == null)
        return;
      this.pairedController.Link(this.toConsole, this.onException);
    }

    protected override ConfigurationItemErrors ApplyConfigurationItems(
      DataDrivenConfigurationController.ApplyConfigurationAction action,
      string stepId,
      IDictionary<string, DriverEntityValue?> values)
    {
      onConsole?.Invoke(string.Format(ab.jt(-653394345), ab.jt(-653397273), GetDevice().Name, action, stepId));
      if (stepId == ab.jt(-653467410))
        return null;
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
        // The controller gets a value only when it is set and the form's check for that key passes.
        // The boolean passed on is read for the same key.
        if (this.pairedController != null && form.wasReceived(ab.jt(-653464605)))
          this.pairedController.setAsLight(form.getBool(ab.jt(-653464605)));
      }
      return this.handleApplyConfigurationItemsReturn();
    }

    public override void Update()
    {
      this.GetSdkDevice().update();
      // The null-conditional means that switches without a paired controller refresh only the SDK
      // device.
      this.pairedController?.update();
    }

    public override void onInitialize() => this.GetSdkDevice().updateUIInitialize();

    public override void onUpdate() => this.GetSdkDevice().updateUI();

    public CPLLCSDKPairedSwitch(
      CPLLCSDKPlatform owner,
      SOLNOTECRelayDevice device,
      bool testing = false)
      : base(owner, device.ID)
    {
      this.Device = device;
      this.SetDevice(device);
      this.Base = this;
      this.Entity = this.Base;
      this.disposeWrapper = this.DisposeSdkDevice;
      this._module = ab.jt(-653397273);
      this.isTesting = testing;
      this.Settings.isTesting = testing;
      this.UxCategory = Definitions.DeviceUxCategory.Outlet;
      this.Settings.ui = SOLNOTECSettings.defScreen;
      this.Settings.coverType = CoverType.open;
      this.Settings.uiTitle = SOLNOTECNodeS.statOpening;
      this.Settings.isDevice = true;
      this.Settings.iconClose = SOLNOTECNodeS.statClose;
      this.Settings.textClose = SOLNOTECNodeS.textClose;
      this.Settings.uiClose = SOLNOTECNodeS.actClose;
      this.Settings.uiCloseFeedback = SOLNOTECNodeS.actClose;
      this.Settings.hasClose = true;
      this.Settings.iconOpen = SOLNOTECNodeS.statOpen;
      this.Settings.textOpen = SOLNOTECNodeS.textOpen;
      this.Settings.uiOpen = SOLNOTECNodeS.actOpen;
      this.Settings.uiOpenFeedback = SOLNOTECNodeS.actOpen;
      this.Settings.hasOpen = true;
      this.Settings.promptScreen = true;
      this.Settings.promptClick = true;
      this.Settings.promptFields = true;
      this.Settings.promptPin = true;
      this.Settings.promptAuto = true;
      this.Settings.promptAutoSeconds = true;
      this.Settings.promptFeedback = false;
      this.Settings.promptTileOnly = true;
      this.Settings.promptPolling = device.hasPolling;
      this.Settings.promptIcons = true;
      this.Settings.defClick = true;
      this.Settings.defFeedback = false;
      this.Settings.defHome = false;
      this.Settings.defRoom = true;
      this.Settings.defTileOnly = true;
      this.Settings.defAuto = SOLNOTECNodeS.textOpen;
      this.Settings.useOnlyFeedback = false;
      this.Settings.forceFeedback = false;
      this.Settings.hasActions = true;
      this.Settings.hasEvents = true;
      this.SetSdkDevice(new CPLLCSDKDeviceRelay(this.Base, this.GetDevice()));
      // As in the outlet: the "as light" option and the paired controller only when owner.relaysAsLights();
      // the option is offered under the id that ApplyConfigurationItems reads.
      if (owner.relaysAsLights())
        this.GetSdkDevice().addAttributes = () => form.addBool(ab.jt(-653464605), false);
      this.GetSdkDevice().establishAttributes(this.ApplyConfigurationItems);
      this.GetSdkDevice().establishProperties();
      if (owner.relaysAsLights())
        this.pairedController = new Polling(this, device);
    }

    private void DisposeSdkDevice()
    {
      this.GetSdkDevice()?.Dispose();
      this.pairedController?.Dispose();
    }
  }
}
