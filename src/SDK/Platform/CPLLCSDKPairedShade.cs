/*
 * Pairs a tri-state device as a shade in one of two modes. When native is requested and the device
 * is a SOLNOTECCoverDevice, a CPLLCSDKDeviceShade handles everything and actions, events and UI
 * are turned off. Otherwise a CPLLCSDKDeviceTriState drives open, stop and close with auto timers.
 * Exactly one of the two SDK objects exists, and every later method picks its path by checking
 * whether the shade is null. Favorite and save actions are rebuilt for cover devices after each
 * completed configuration pass, and license changes go straight to the native shade.
 */
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedShade : CPLLCSDKPlatformExtension
    {
        private SOLNOTECTriStateDevice _triStateDevice;
        private CPLLCSDKDeviceTriState _sdkTriState;
        /// <summary>
        /// Set only in native mode, where _sdkTriState stays null; in tri-state mode this field
        /// stays null instead.
        /// </summary>
        private CPLLCSDKDeviceShade _sdkShade;
        public CPLLCSDKPairedShade(CPLLCSDKPlatform owner, SOLNOTECTriStateDevice device, bool testing = false, bool native = false, bool position = false) : base(owner, device.ID)
        {
            Device = device;
            triStateDevice(device);
            Base = this;
            Entity   =  this;
            disposeWrapper  =  disposeSdk;
            _module  =nameof(CPLLCSDKPairedShade);
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Shade;
            // Both conditions are needed: native with a plain tri-state device, or a cover device
            // without native, both fall through to tri-state mode.
            if (native && device is SOLNOTECCoverDevice coverDevice)
            {
                shade(coverDevice, position);
                // Returning here skips the tri-state settings below and leaves _sdkTriState unset.
                return;
            }
            Settings.ui = SOLNOTECSettings.defShade;
            Settings.hasAuto = true;
            Settings.coverType = CoverType.triState;
            Settings.uiTitle = SOLNOTECNodeS.statOpening;
            Settings.isDevice = true;
            Settings.iconClose = SOLNOTECNodeS.statClose;
            Settings.textClose = SOLNOTECNodeS.textClose;
            Settings.uiClose = SOLNOTECNodeS.actClose;
            Settings.uiCloseFeedback = SOLNOTECNodeS.actClose;
            Settings.uiClosing = SOLNOTECNodeS.textBusy;
            Settings.hasClose = true;
            Settings.iconStop = SOLNOTECNodeS.statStop;
            Settings.textStop = SOLNOTECNodeS.textStop;
            Settings.uiStop = SOLNOTECNodeS.actStop;
            Settings.uiOpening = SOLNOTECNodeS.textBusy;
            Settings.iconOpen = SOLNOTECNodeS.statOpen;
            Settings.textOpen = SOLNOTECNodeS.textOpen;
            Settings.uiOpen = SOLNOTECNodeS.actOpen;
            Settings.uiOpenFeedback = SOLNOTECNodeS.actOpen;
            Settings.hasOpen = true;

            Settings.uiAutoMinutes = SOLNOTECNodeS.actAutoM;
            Settings.uiAutoSeconds = SOLNOTECNodeS.actAutoS;

            Settings.promptScreen = true;
            Settings.promptFields = true;
            Settings.promptAuto = true;
            Settings.promptAutoSeconds = true;
            // The stop prompt appears only for devices with hasStop.
            Settings.promptStop = device.hasStop;
            Settings.promptTransition = true;
            Settings.promptIcons = true;
            // The automatic action defaults to closing.
            Settings.defAuto = SOLNOTECNodeS.textClose;
            sdkTriState(new CPLLCSDKDeviceTriState(Base, triStateDevice()));
            sdkTriState().establishAttributes(ApplyConfigurationItems);
            sdkTriState().establishProperties();
        }
        private SOLNOTECTriStateDevice triStateDevice() { return _triStateDevice; }
        private void triStateDevice(SOLNOTECTriStateDevice value) { _triStateDevice = value; }
        private CPLLCSDKDeviceTriState sdkTriState() { return _sdkTriState; }
        private void sdkTriState(CPLLCSDKDeviceTriState value) { _sdkTriState = value; }
        private CPLLCSDKDeviceShade sdkShade() { return _sdkShade; }
        private void sdkShade(CPLLCSDKDeviceShade value) { _sdkShade = value; }

        public override string ToString()
        {
            return $"{nameof(CPLLCSDKPairedShade)}[{triStateDevice().Name}]";
        }

        private void shade(SOLNOTECCoverDevice device, bool hasPosition)
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKPairedShade)}[{device.Name}].{nameof(shade)};{hasPosition};{device.hasTransition}");
            // Native mode turns off isSerial, actions, events, UI, click, tile-only and pin, and
            // clears all defaults; only the transition prompt follows the device.
            Settings.isSerial = false;
            Settings.isDevice      = true;
            Settings.coverType = CoverType.device;
            Settings.hasActions = false;
            Settings.hasEvents = false;
            Settings.hasUi         = false;
            Settings.hasClick      = false;
            Settings.hasTileOnly   = false;
            Settings.hasPin        = false;
            Settings.defHome       = false;
            Settings.defRoom       = false;
            Settings.defClick      = false;
            Settings.defFeedback   = false;
            Settings.defTileOnly   = false;
            Settings.promptTransition = device.hasTransition;
            removePropertiesUI();

            // Unlike tri-state mode, only attributes are established here; establishProperties is
            // not called.
            sdkShade(new CPLLCSDKDeviceShade(this, device));
            // hasPosition is set before establishAttributes so it is in place for that call.
            sdkShade().hasPosition  = hasPosition;
            sdkShade().establishAttributes(this.ApplyConfigurationItems);
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKPairedShade)}[{triStateDevice().Name}].{nameof(updateDevice)}");
            // The cast throws InvalidCastException for other devices; neither SDK object is
            // rebuilt, so the mode chosen at construction stays.
            triStateDevice((SOLNOTECTriStateDevice)device);
        }

        public override void Link()
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKPairedShade)}.Link[{triStateDevice().Name}];{isTesting};{sdkShade() != null}");
            _name =triStateDevice().Name;
            // A failure while linking either SDK object is reported through onException instead of
            // propagating.
            try
            {
                if (sdkShade() != null)
                {
                    sdkShade().onConsole   =  toConsole;
                    sdkShade().onException =  onException;
                    sdkShade().Link();
                    return;
                }
                sdkTriState().onConsole   =  toConsole;
                sdkTriState().onException =  onException;
                sdkTriState().Link();
            }
            catch (System.Exception e)
            {
                onException($"{nameof(CPLLCSDKPairedShade)}.{nameof(Link)};failed",e);
            }
        }

        public override void onLicenseExpired()
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKPairedShade)}[{triStateDevice().Name}].{nameof(onLicenseExpired)}");
            // In native mode only the shade receives the license loss and the base handling is
            // skipped; in tri-state mode only the base runs. onIsLicensed mirrors this with true.
            if (sdkShade() != null)
            {
                sdkShade().licenseStateChanged(false);
                return;
            }
            base.onLicenseExpired();
        }

        public override void onIsLicensed()
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKPairedShade)}[{triStateDevice().Name}].{nameof(onIsLicensed)}");
            if (sdkShade() != null)
            {
                sdkShade().licenseStateChanged(true);
                return;
            }

            base.onIsLicensed();
        }

        private void establishFavoriteActions()
        {
            // cover is null for non-cover devices, which then end with no favorite actions; a
            // cover device in tri-state mode still gets them.
            var cover = triStateDevice() as SOLNOTECCoverDevice;
            onConsole?.Invoke($"{nameof(CPLLCSDKPairedShade)}[{triStateDevice().Name}].establishActionsUIConfiguration;{cover?.hasFavorite};{cover?.hasSaveFavorite}");
            // Both actions are removed first, so each pass re-adds only what the cover currently
            // supports; a cover that lost hasFavorite loses the action.
            SOLNOTECAction.Remove(this, SOLNOTECNodeS.favAct);
            SOLNOTECAction.Remove(this, SOLNOTECNodeS.saveAct);
            if (cover == null)
                return;
            if (cover.hasFavorite)
            {
                var actFav            =  SOLNOTECAction.Add(this, SOLNOTECNodeS.favAct, "Favorite");
                // The lambda captures this cover; after updateDevice it keeps calling the old
                // object until the next completed pass rebuilds the action.
                actFav.onExecuted     =  (name, config) => cover.executeFavorite();
            }

            if (cover.hasSaveFavorite)
            {
                var actSetFav         =  SOLNOTECAction.Add(this, SOLNOTECNodeS.saveAct, "Save");
                actSetFav.onExecuted  =  (name, config) => cover.saveFavorite();
            }
        }
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKPairedShade)}.{nameof(ApplyConfigurationItems)}[{triStateDevice().Name}];{action};{stepId}");
            // The attribute-request step returns null before any mode-specific work.
            if (stepId == "Request.Attributes")
                return null;

            base.ApplyConfigurationItems(action, stepId, values);

            // Favorite actions are rebuilt in both modes before the mode-specific setup.
            if (eDict.Count == 0)
                establishFavoriteActions();

            // Native completion only initializes the shade and re-raises the definition; it skips
            // attributes, actions, events and onEnd, and returns before the tri-state block.
            if (eDict.Count == 0 && sdkShade() != null)
            {
                sdkShade().handleInitialization();
                RaiseDefinitionChangedEvent();
                if (triStateDevice().hasPolling)
                    triStateDevice().pollingUpdate();
                return handleApplyConfigurationItemsReturn();
            }

            if (eDict.Count == 0)
            {
                sdkTriState().RetrieveAttributes();
                sdkTriState().establishActions();
                sdkTriState().establishEvents();
                sdkTriState().handleInitialization();
                RaiseDefinitionChangedEvent();
                onEnd();
                if (triStateDevice().hasPolling)
                    triStateDevice().pollingUpdate();
            }

            return handleApplyConfigurationItemsReturn();
        }

        public override void Update()
        {
            if (sdkShade() != null)
            {
                onConsole?.Invoke($"{nameof(CPLLCSDKPairedShade)}[{triStateDevice().Name}].{nameof(Update)};{isLicensed};{triStateDevice().state};{triStateDevice().isAvailable}");
                // In native mode Update reaches the shade only while licensed, though onInitialize
                // and onUpdate call it regardless.
                if (isLicensed)
                    sdkShade().Update();
                return;
            }
            sdkTriState().update();
        }

        public override void onInitialize()
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKPairedShade)}[{triStateDevice().Name}].{nameof(onInitialize)}");
            if (sdkShade() != null)
            {
                sdkShade().Update();
                return;
            }
            sdkTriState().updateUIInitialize();
        }

        public override void onUpdate()
        {
            onConsole?.Invoke($"{nameof(CPLLCSDKPairedShade)}[{triStateDevice().Name}].{nameof(onUpdate)}");
            if (sdkShade() != null)
            {
                sdkShade().Update();
                return;
            }
            sdkTriState().updateUI();
        }

        private void disposeSdk()
        {
            // Only one of the two exists, so both calls are null-conditional.
            sdkTriState()?.Dispose();
            sdkShade()?.Dispose();
        }
    }
}
