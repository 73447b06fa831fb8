/*
 * Presents one snow melt accessory as a configurable entity. A CPLLCSDKDeviceSnowMelt created in
 * the constructor does the real work and receives ApplyConfigurationItems as its configuration
 * callback. Settings are fixed at construction, and Link attaches logging to the SDK device and
 * then links it. A configuration pass that leaves eDict empty triggers the building of actions,
 * events and initialization before the definition is republished. Update, onInitialize and
 * onUpdate forward unchanged.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Platform
{
  public class CPLLCSDKPairedSnowMelt : CPLLCSDKPlatformExtension
  {
    /// <summary>
    /// Replaced by updateDevice, while the SDK device was constructed with the instance passed to
    /// this class's constructor.
    /// </summary>
    private SOLNOTECSnowMeltDevice snowMeltDevice;
    private CPLLCSDKDeviceSnowMelt sdkSnowMelt;

    public override string ToString()
    {
      return ab.jt(-653397333) + GetDevice().Name;
    }

    public override void updateDevice(SOLNOTECBaseDevice device)
    {
      // The name logged comes from the device being replaced, because the swap happens afterwards.
      // Passing another device type throws InvalidCastException.
      onConsole?.Invoke(ab.jt(-653397307) + GetDevice().Name + ab.jt(-653394398));
      this.SetDevice((SOLNOTECSnowMeltDevice) device);
    }

    public override void Link()
    {
      onConsole?.Invoke(string.Format(ab.jt(-653506452), ab.jt(-653397393), GetDevice().Name, this.isTesting));
      this._name = GetDevice().Name;
      // The hooks must be in place before the SDK device's Link runs, so that messages raised
      // during linking are routed.
      this.GetSdkDevice().onConsole = this.toConsole;
      this.GetSdkDevice().onException = this.onException;
      this.GetSdkDevice().Link();
    }

    protected override ConfigurationItemErrors ApplyConfigurationItems(
      DataDrivenConfigurationController.ApplyConfigurationAction action,
      string stepId,
      IDictionary<string, DriverEntityValue?> values)
    {
      onConsole?.Invoke(string.Format(ab.jt(-653394345), ab.jt(-653397393), GetDevice().Name, action, stepId));
      // Returning null for that one step id means the base apply never runs for it.
      if (stepId == ab.jt(-653467410))
        return null;
      base.ApplyConfigurationItems(action, stepId, values);
      // Nothing is built while eDict still has entries after the base apply. The result of
      // handleApplyConfigurationItemsReturn is returned either way.
      if (eDict.Count == 0)
      {
        this.GetSdkDevice().RetrieveAttributes();
        this.GetSdkDevice().establishActions();
        this.GetSdkDevice().establishEvents();
        this.GetSdkDevice().handleInitialization();
        // Raised only after actions and events exist, so the republished definition includes them.
        RaiseDefinitionChangedEvent();
        onEnd();
      }
      return this.handleApplyConfigurationItemsReturn();
    }

    public override void Update() => this.GetSdkDevice().update();

    public override void onInitialize() => this.GetSdkDevice().updateUIInitialize();

    public override void onUpdate() => this.GetSdkDevice().updateUI();

    public CPLLCSDKPairedSnowMelt(
      CPLLCSDKPlatform owner,
      SOLNOTECSnowMeltDevice device,
      bool testing = false)
      : base(owner, device.ID)
    {
      this.Device = device;
      this.SetDevice(device);
      this.Base = this;
      this.Entity = this.Base;
      this.disposeWrapper = this.DisposeSdkDevice;
      this._module = ab.jt(-653397393);
      this.isTesting = testing;
      this.Settings.isTesting = testing;
      this.UxCategory = Definitions.DeviceUxCategory.Other;
      this.Settings.ui = ab.jt(-653397368);
      // coverType and uiTitle share one string, while ui and each of the two icons use their own.
      this.Settings.coverType = ab.jt(-653397317);
      this.Settings.uiTitle = ab.jt(-653397317);
      this.Settings.isDevice = true;
      this.Settings.iconClose = ab.jt(-653510153);
      this.Settings.iconOpen = ab.jt(-653510177);
      this.Settings.promptScreen = true;
      this.Settings.promptClick = false;
      this.Settings.promptFields = false;
      this.Settings.promptPin = true;
      this.Settings.promptAuto = false;
      this.Settings.promptAutoSeconds = false;
      this.Settings.promptFeedback = false;
      this.Settings.promptTileOnly = false;
      this.Settings.promptPolling = false;
      this.Settings.promptIcons = false;
      this.Settings.defHome = false;
      this.Settings.defRoom = true;
      this.Settings.useOnlyFeedback = false;
      this.Settings.forceFeedback = false;
      this.Settings.hasActions = true;
      this.Settings.hasEvents = true;
      // Must come before establishAttributes, which reaches the SDK device through GetSdkDevice
      // and passes ApplyConfigurationItems as the configuration callback.
      this.SetSdkDevice(new CPLLCSDKDeviceSnowMelt(this, this.GetDevice()));
      this.GetSdkDevice().establishAttributes(this.ApplyConfigurationItems);
      this.GetSdkDevice().establishProperties();
    }

    private SOLNOTECSnowMeltDevice GetDevice() => this.snowMeltDevice;

    private void SetDevice(SOLNOTECSnowMeltDevice value) => this.snowMeltDevice = value;

    private CPLLCSDKDeviceSnowMelt GetSdkDevice() => this.sdkSnowMelt;

    private void SetSdkDevice(CPLLCSDKDeviceSnowMelt value) => this.sdkSnowMelt = value;

    private void DisposeSdkDevice() => this.GetSdkDevice()?.Dispose();
  }
}
