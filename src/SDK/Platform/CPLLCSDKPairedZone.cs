/*
 * Presents a relay accessory as a zone sensor entity. The constructor assigns the sensor category
 * and the open and closed feedback text and icons, and enables events but no actions. It then
 * builds a CPLLCSDKDeviceRelay and registers ApplyConfigurationItems with it, and Link attaches
 * logging and links the SDK device. A configuration pass that leaves eDict empty builds actions,
 * events and initialization, refreshes state, republishes the definition, and then starts a
 * polling update if the device has polling.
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
  public class CPLLCSDKPairedZone : CPLLCSDKPlatformExtension
  {
    private SOLNOTECRelayDevice relayDevice;
    private CPLLCSDKDeviceRelay sdkRelay;

    public override string ToString() => ab.jt(-653397072) + GetDevice().Name;

    public override void updateDevice(SOLNOTECBaseDevice device)
    {
      // Logs the outgoing device's name before the swap. A non-relay device throws
      // InvalidCastException, and this method does not hand the replacement to the SDK device.
      onConsole?.Invoke(ab.jt(-653397074) + GetDevice().Name + ab.jt(-653394398));
      this.SetDevice((SOLNOTECRelayDevice) device);
    }

    public override void Link()
    {
      onConsole?.Invoke(string.Format(ab.jt(-653506452), ab.jt(-653397135), GetDevice().Name, this.isTesting));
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
      onConsole?.Invoke(string.Format(ab.jt(-653394345), ab.jt(-653397135), GetDevice().Name, action, stepId));
      // That one step id short-circuits with null, so neither the base apply nor finalization
      // happens for it.
      if (stepId == ab.jt(-653467410))
        return null;
      base.ApplyConfigurationItems(action, stepId, values);
      // The steps run in a fixed order: attributes are retrieved before actions and events are
      // built from them, state is refreshed before RaiseDefinitionChangedEvent, and polling starts
      // only after onEnd.
      if (eDict.Count == 0)
      {
        this.GetSdkDevice().RetrieveAttributes();
        this.GetSdkDevice().establishActions();
        this.GetSdkDevice().establishEvents();
        this.GetSdkDevice().handleInitialization();
        this.GetSdkDevice().update();
        RaiseDefinitionChangedEvent();
        onEnd();
        // hasPolling is checked on each finalizing pass, so a device without polling gets no
        // immediate poll.
        if (GetDevice().hasPolling)
          GetDevice().pollingUpdate();
      }
      return this.handleApplyConfigurationItemsReturn();
    }

    public override void Update() => this.GetSdkDevice().update();

    public override void onInitialize() => this.GetSdkDevice().updateUIInitialize();

    public override void onUpdate() => this.GetSdkDevice().updateUI();

    public CPLLCSDKPairedZone(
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
      this._module = ab.jt(-653397135);
      this.isTesting = testing;
      this.Settings.isTesting = testing;
      // Sensor category. Below, hasActions and hasFeedbackActions are switched off while hasEvents
      // is switched on.
      this.UxCategory = Definitions.DeviceUxCategory.Sensor;
      this.Settings.ui = ab.jt(-653394250);
      this.Settings.hasAuto = false;
      this.Settings.coverType = ab.jt(-653397138);
      this.Settings.uiTitle = ab.jt(-653397138);
      this.Settings.iconClose = ab.jt(-653396958);
      this.Settings.textClose = ab.jt(-653397099);
      // uiClose and uiOpen stay empty, while their feedback variants carry the same strings as
      // textClose and textOpen.
      this.Settings.uiClose = string.Empty;
      this.Settings.uiCloseFeedback = ab.jt(-653397099);
      this.Settings.iconOpen = ab.jt(-653396899);
      this.Settings.textOpen = ab.jt(-653397116);
      this.Settings.uiOpen = string.Empty;
      this.Settings.uiOpenFeedback = ab.jt(-653397116);
      this.Settings.promptScreen = true;
      this.Settings.promptClick = false;
      this.Settings.promptFields = true;
      this.Settings.promptPin = false;
      this.Settings.promptAuto = false;
      this.Settings.promptAutoSeconds = false;
      this.Settings.promptFeedback = false;
      this.Settings.promptTileOnly = false;
      this.Settings.promptPolling = false;
      this.Settings.promptIcons = true;
      this.Settings.defClick = false;
      this.Settings.defFeedback = false;
      this.Settings.defHome = false;
      this.Settings.defRoom = true;
      this.Settings.defTileOnly = true;
      // defAuto is given a fixed string even though hasAuto and promptAuto are false.
      this.Settings.defAuto = ab.jt(-653470411);
      this.Settings.hasEvents = true;
      this.Settings.hasActions = false;
      this.Settings.hasFeedbackActions = false;
      this.Settings.eatClick = true;
      // Stored before the establish calls, which reach it through GetSdkDevice.
      // establishAttributes also receives ApplyConfigurationItems as the callback for
      // configuration steps.
      this.SetSdkDevice(new CPLLCSDKDeviceRelay(this, this.GetDevice()));
      this.GetSdkDevice().establishAttributes(this.ApplyConfigurationItems);
      this.GetSdkDevice().establishProperties();
    }

    private SOLNOTECRelayDevice GetDevice() => this.relayDevice;

    private void SetDevice(SOLNOTECRelayDevice value) => this.relayDevice = value;

    private CPLLCSDKDeviceRelay GetSdkDevice() => this.sdkRelay;

    private void SetSdkDevice(CPLLCSDKDeviceRelay value) => this.sdkRelay = value;

    /// <summary>
    /// The null-conditional turns disposal into a no-op if no SDK device was stored.
    /// </summary>
    private void DisposeSdkDevice() => this.GetSdkDevice()?.Dispose();
  }
}
