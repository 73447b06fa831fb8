/*
 * Presents one shower accessory as a configurable entity. Nearly all the work is forwarded to a
 * CPLLCSDKDeviceShower built in the constructor, and the constructor also hands it
 * ApplyConfigurationItems so configuration steps come back here. Link wires console and exception
 * callbacks into that SDK device. Once a configuration pass leaves eDict empty, actions, events
 * and initialization are built and the definition is republished. Update and the two UI refresh
 * methods just forward.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.SDK.Platform;

namespace SOLNOTEC.SDK.Platform
{
  public class CPLLCSDKPairedShower : CPLLCSDKPlatformExtension
  {
    private SOLNOTECShowerDevice    showerDevice;
    private CPLLCSDKDeviceShower sdkShower;

    public override string ToString()
    {
      return ab.jt(-653397417) + GetDevice().Name;
    }

    /// <summary>
    /// The logged name belongs to the outgoing device, because it is read before the field is
    /// swapped. The cast throws InvalidCastException for a non-shower device, and this method does
    /// not give the new instance to the SDK device.
    /// </summary>
    public override void updateDevice(SOLNOTECBaseDevice device)
    {
      onConsole?.Invoke(ab.jt(-653397389) + GetDevice().Name + ab.jt(-653394398));
      this.SetDevice((SOLNOTECShowerDevice) device);
    }

    /// <summary>
    /// The callbacks are set before the SDK device's Link runs, so anything it reports while
    /// linking reaches this entity's handlers.
    /// </summary>
    public override void Link()
    {
      onConsole?.Invoke(string.Format(ab.jt(-653506452), ab.jt(-653397501), GetDevice().Name, this.isTesting));
      this._name = GetDevice().Name;
      this.GetSdkDevice().onConsole = this.toConsole;
      this.GetSdkDevice().onException = this.onException;
      this.GetSdkDevice().Link();
    }

    protected override ConfigurationItemErrors ApplyConfigurationItems(
      DataDrivenConfigurationController.ApplyConfigurationAction action,
      string stepId,
      IDictionary<string, DriverEntityValue?> values)
    {
      onConsole?.Invoke(string.Format(ab.jt(-653394345), ab.jt(-653397501), GetDevice().Name, action, stepId));
      // One fixed step id returns null at once, which skips both the base apply and the
      // finalization below.
      if (stepId == ab.jt(-653467410))
        return null;
      base.ApplyConfigurationItems(action, stepId, values);
      // Finalization runs only when the base apply leaves eDict empty. Attributes are retrieved
      // first so that actions, events and initialization are built from them, and the
      // definition-changed event follows once they exist.
      if (eDict.Count == 0)
      {
        this.GetSdkDevice().RetrieveAttributes();
        this.GetSdkDevice().establishActions();
        this.GetSdkDevice().establishEvents();
        this.GetSdkDevice().handleInitialization();
        RaiseDefinitionChangedEvent();
        onEnd();
      }
      return this.handleApplyConfigurationItemsReturn();
    }

    public override void Update() => this.GetSdkDevice().update();

    public override void onInitialize() => this.GetSdkDevice().updateUIInitialize();

    public override void onUpdate() => this.GetSdkDevice().updateUI();

    public CPLLCSDKPairedShower(
      CPLLCSDKPlatform owner,
      SOLNOTECShowerDevice device,
      bool testing = false)
      : base(owner, device.ID)
    {
      this.Device = device;
      this.SetDevice(device);
      this.Base = this;
      this.Entity = this.Base;
      this.disposeWrapper = this.DisposeSdkDevice;
      this._module = ab.jt(-653397501);
      this.isTesting = testing;
      this.Settings.isTesting = testing;
      this.UxCategory = Definitions.DeviceUxCategory.Other;
      // The owner's temperature scale is copied once, at construction.
      this.Settings.tempScale = owner.tempScale;
      // ui, coverType and uiTitle share one string, as iconClose and iconOpen do.
      this.Settings.ui = ab.jt(-653397442);
      this.Settings.coverType = ab.jt(-653397442);
      this.Settings.uiTitle = ab.jt(-653397442);
      this.Settings.isDevice = true;
      this.Settings.iconClose = ab.jt(-653397461);
      this.Settings.iconOpen = ab.jt(-653397461);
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
      // The SDK device must be stored before the two establish calls, because both reach it
      // through GetSdkDevice and a null field would throw.
      this.SetSdkDevice(new CPLLCSDKDeviceShower(this, this.GetDevice()));
      this.GetSdkDevice().establishAttributes(this.ApplyConfigurationItems);
      this.GetSdkDevice().establishProperties();
    }

    private SOLNOTECShowerDevice GetDevice() => this.showerDevice;

    private void SetDevice(SOLNOTECShowerDevice value) => this.showerDevice = value;

    private CPLLCSDKDeviceShower GetSdkDevice() => this.sdkShower;

    private void SetSdkDevice(CPLLCSDKDeviceShower value) => this.sdkShower = value;

    /// <summary>
    /// Does nothing when no SDK device was ever stored.
    /// </summary>
    private void DisposeSdkDevice() => this.GetSdkDevice()?.Dispose();
  }
}
