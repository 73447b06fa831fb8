using System;
using System.Collections.Generic;
using System.Globalization;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Configuration;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK
{
    /// <summary>
    /// The base of the device wrappers: it turns a paired device's Settings into what the host sees.
    /// Each prompt* offers a configuration field (def* is its default); the state shows as a text, an
    /// icon and a screen (text*, icon*, ui*); hasActions/hasOpen/hasClose give the open and close
    /// actions, hasEvents their events; after the configured minutes or seconds in the other state,
    /// the defAuto action runs. A wrapper reports its device's state through isOpen and acts through
    /// open, close and stop.
    /// </summary>
    public class CPLLCSDKDevice : IDisposable
    {
        /// <summary>The driver's display name.</summary>
        public static string dlrName = "Daikin One";
        /// <summary>An IPv4 address with an optional :port.</summary>
        public static string SOLNOTECRegExIP = @"^((25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(25[0-5]|2[0-4]\d|1?\d?\d)(:\d{1,5})?$";

        public const string home = "home", room = "room", click = "click", fields = "fields", pin = "pin", feedback = "feedback",
            tileOnly = "tileOnly", polling = "polling", iconOpen = "iconOpen", iconClose = "iconClose", stopField = "stop", transition = "transition",
            valueArgument = "value";

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        /// <summary>Run inside establishAttributes, to offer more fields.</summary>
        public Action addAttributes;

        protected readonly CPLLCSDKPlatformExtension owner;
        protected readonly SOLNOTECBaseDevice device;
        private SOLNOTECTimer autoTimer;
        private bool? shown;

        public CPLLCSDKDevice(CPLLCSDKPlatformExtension owner, SOLNOTECBaseDevice device)
        {
            this.owner = owner;
            this.device = device;
        }

        protected SOLNOTECSettings Settings { get { return owner.Settings; } }
        protected CPLLCSDKForm form { get { return owner.form; } }

        #region DEVICE
        /// <summary>True open, false closed, null unknown (or not a two-state device).</summary>
        protected virtual bool? isOpen() { return null; }
        protected virtual void open() { onConsole?.Invoke($"{device.Name} open"); }
        protected virtual void close() { onConsole?.Invoke($"{device.Name} close"); }
        protected virtual void stop() { onConsole?.Invoke($"{device.Name} stop"); }
        #endregion

        #region HOST
        public virtual void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc apply)
        {
            onConsole?.Invoke($"{device.Name} establishAttributes");
            if (Settings.promptScreen) { form.addBool(home, Settings.defHome); form.addBool(room, Settings.defRoom); }
            if (Settings.promptClick) form.addBool(click, Settings.defClick);
            if (Settings.promptFields) form.addBool(fields, false);
            if (Settings.promptPin) form.addString(pin, pin, string.Empty, string.Empty, false, true);
            if (Settings.promptFeedback) form.addBool(feedback, Settings.defFeedback);
            if (Settings.promptTileOnly) form.addBool(tileOnly, Settings.defTileOnly);
            if (Settings.promptAuto) form.addNumber(SOLNOTECNodeS.actAutoM, 0);
            if (Settings.promptAutoSeconds) form.addNumber(SOLNOTECNodeS.actAutoS, 0);
            if (Settings.promptPolling) form.addBool(polling, true);
            if (Settings.promptIcons) { form.addString(iconOpen, iconOpen, string.Empty, Settings.iconOpen, false, false); form.addString(iconClose, iconClose, string.Empty, Settings.iconClose, false, false); }
            if (Settings.promptStop) form.addBool(stopField, true);
            if (Settings.promptTransition) form.addNumber(transition, 0);
            if (Settings.promptListName) form.addString(CPLLCSDKPlatformExtension.listNameField, CPLLCSDKPlatformExtension.listNameField, string.Empty, device.Name, false, false);
            addAttributes?.Invoke();
            CPLLCIO.fillIn(form.Args.Definition.Items);
            owner.ConfigurationController = form.ConfigurationController = new DelegateDataDrivenConfigurationController(form.Args, apply, null, null);
        }

        public virtual void establishProperties()
        {
            owner.SetPropertyValue("name", device.Name);
            owner.SetPropertyValue("online", device.isAvailable);
            if (Settings.uiTitle != null) owner.SetPropertyValue("title", Settings.uiTitle);
        }

        /// <summary>Takes the applied field values into the settings.</summary>
        public virtual void RetrieveAttributes()
        {
            if (Settings.promptIcons)
            {
                Settings.iconOpen = form.getString(iconOpen);
                Settings.iconClose = form.getString(iconClose);
            }
            if (Settings.promptFeedback) Settings.defFeedback = form.getBool(feedback);
            if (Settings.promptTileOnly) Settings.defTileOnly = form.getBool(tileOnly);
        }

        public virtual void establishActions()
        {
            if (!Settings.hasActions) return;
            if (Settings.hasOpen) owner.CommandHandlers[Settings.textOpen] = a => open();
            if (Settings.hasClose) owner.CommandHandlers[Settings.textClose] = a => close();
            if (Settings.promptStop && form.getBool(stopField) && Settings.textStop != null) owner.CommandHandlers[Settings.textStop] = a => stop();
        }

        public virtual void establishEvents()
        {
            if (!Settings.hasEvents) return;
            if (Settings.textOpen != null) owner.EventCounts[Settings.textOpen] = 0;
            if (Settings.textClose != null) owner.EventCounts[Settings.textClose] = 0;
        }

        public virtual void handleInitialization()
        {
            shown = isOpen();
            updateUIInitialize();
        }

        public virtual void Link() { onConsole?.Invoke($"{device.Name} Link"); }

        /// <summary>Reads the device: a change of state raises its event and arms the auto action.</summary>
        public virtual void update()
        {
            bool? now = isOpen();
            if (now != null && now != shown)
            {
                bool first = shown == null;
                shown = now;
                if (!first && Settings.hasEvents) owner.RaiseEvent(now.Value ? Settings.textOpen : Settings.textClose);
                armAuto(now.Value);
            }
            updateUI();
        }

        public virtual void updateUIInitialize()
        {
            establishProperties();
            updateUI();
        }

        public virtual void updateUI()
        {
            owner.SetPropertyValue("online", device.isAvailable);
            bool? now = isOpen();
            if (now == null) return;
            // A tile without actions shows its feedback screens.
            bool useFeedback = !Settings.hasActions || Settings.useOnlyFeedback || Settings.forceFeedback || Settings.defFeedback;
            owner.SetPropertyValue("state", now.Value ? Settings.textOpen : Settings.textClose);
            owner.SetPropertyValue("icon", now.Value ? Settings.iconOpen : Settings.iconClose);
            owner.SetPropertyValue("ui", now.Value ? (useFeedback ? Settings.uiOpenFeedback : Settings.uiOpen) : (useFeedback ? Settings.uiCloseFeedback : Settings.uiClose));
        }
        #endregion

        #region COMMANDS
        /// <summary>Sends a command's value as text; a command without a value is ignored.</summary>
        protected void withText(IDictionary<string, DriverEntityValue> arguments, Action<string> send)
        {
            if (arguments.TryGetValue(valueArgument, out var value) && value.Value != null)
                send(value.ToString());
        }

        /// <summary>Sends a command's value as a number; a command without a number is ignored.</summary>
        protected void withNumber(IDictionary<string, DriverEntityValue> arguments, Action<double> send)
        {
            if (arguments.TryGetValue(valueArgument, out var value) &&
                double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                send(number);
        }
        #endregion

        #region AUTO
        /// <summary>Seconds after which the defAuto action runs; 0 for never.</summary>
        protected int autoSeconds()
        {
            return form.getInt(SOLNOTECNodeS.actAutoM) * 60 + form.getInt(SOLNOTECNodeS.actAutoS);
        }

        private void armAuto(bool nowOpen)
        {
            autoTimer?.Dispose();
            autoTimer = null;
            int seconds = autoSeconds();
            string state = nowOpen ? Settings.textOpen : Settings.textClose;
            if (seconds <= 0 || Settings.defAuto == null || Settings.defAuto == state) return;
            onConsole?.Invoke($"{device.Name} {Settings.defAuto} in {seconds} s");
            autoTimer = new SOLNOTECTimer(_ => runAuto(), seconds, false, false) { onException = onException };
        }

        private void runAuto()
        {
            if (Settings.defAuto == Settings.textOpen) open();
            else if (Settings.defAuto == Settings.textClose) close();
            else stop();
        }
        #endregion

        public virtual void Dispose()
        {
            autoTimer?.Dispose();
        }
    }
}
