/*
 * Holds one entity's configuration form: its field definitions in Args, the values last applied to
 * them, and the refusals of the last pass. Fields are added with defaults, which also seed the
 * values. apply then overwrites the values with a host pass and refuses required fields left
 * blank. The get methods read back text, flags and whole numbers with fixed fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Configuration
{
    /// <summary>
    /// A configuration form: the fields an entity offers, the values the host applied to them and the
    /// errors of the last pass.
    /// </summary>
    public class CPLLCSDKForm
    {
        public const string pollingSeconds = "pollingSeconds";
        public const string tempScale = "tempScale";
        public const int defPollingSeconds = 60;

        public Action<string> onConsole;
        public Action<string, Exception> onException;

        public DataDrivenConfigurationControllerArgs Args { get; } = new DataDrivenConfigurationControllerArgs();
        public DataDrivenConfigurationController ConfigurationController { get; set; }

        /// <summary>Field id to error text, for the last pass.</summary>
        public readonly Dictionary<string, string> errors = new Dictionary<string, string>();

        private readonly Dictionary<string, string> errorTexts = new Dictionary<string, string>();
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        /// <summary>
        /// Ids that the last apply carried, as opposed to values still left over from defaults or
        /// earlier passes.
        /// </summary>
        private readonly HashSet<string> received = new HashSet<string>();

        #region FIELDS
        private void add(string id, string type, string label, object defaultValue, string placeholder = null, bool required = false, bool secret = false)
        {
            onConsole?.Invoke($"form add {type} {id}");
            // Adding an id again replaces its definition and resets its value to the new default
            // instead of duplicating the field.
            Args.Definition.Items.RemoveAll(i => i.Id == id);
            Args.Definition.Items.Add(new ConfigurationItem { Id = id, Type = type, Label = label, DefaultValue = defaultValue, Placeholder = placeholder, Required = required, Secret = secret });
            values[id] = defaultValue;
        }

        public void addStep(string stepId) { add(stepId, "step", stepId, null); }
        public void addLM(string url) { add("learnMore", "link", "learnMore", url); }
        public void addString(string id, string label, string placeholder, string defaultValue, bool required, bool secret) { add(id, "string", label, defaultValue, placeholder, required, secret); }
        public void addBool(string id, bool defaultValue) { add(id, "boolean", id, defaultValue); }
        public void addNumber(string id, double defaultValue) { add(id, "number", id, defaultValue); }
        /// <summary>The option to show a relay also as a light (read by Polling).</summary>
        public void addAsLight(bool defaultValue) { addBool(SOLNOTECNodeS.stateId, defaultValue); }
        public void addPollingSeconds() { add(pollingSeconds, "number", pollingSeconds, (double)defPollingSeconds); }

        public void addTempScale()
        {
            add(tempScale, "choice", tempScale, "F");
            // The item was added on the line above, so Find does not come back empty here.
            Args.Definition.Items.Find(i => i.Id == tempScale).Choices.AddRange(new[] { "F", "C" });
        }

        /// <summary>The text shown on a field when it is refused.</summary>
        public void errorsOn(string message, string fieldId) { errorTexts[fieldId] = message; }

        /// <summary>Refuses a field in this pass.</summary>
        public void invalid(string fieldId)
        {
            // Falls back to the field id when errorsOn set no text for it.
            errors[fieldId] = errorTexts.TryGetValue(fieldId, out string text) ? text : fieldId;
        }
        #endregion

        #region VALUES
        /// <summary>Takes the values of a pass; required fields left empty are refused.</summary>
        public void apply(IDictionary<string, DriverEntityValue?> applied)
        {
            // Both are cleared at each pass, so errors and wasReceived describe only this pass.
            errors.Clear();
            received.Clear();
            foreach (var value in applied ?? new Dictionary<string, DriverEntityValue?>())
            {
                received.Add(value.Key);
                // A null entry stores null; ids absent from the pass keep their earlier value.
                values[value.Key] = value.Value?.Value;
            }
            foreach (var item in Args.Definition.Items)
                if (item.Required && string.IsNullOrWhiteSpace(getString(item.Id)))
                    invalid(item.Id);
        }

        public bool wasReceived(string id) { return received.Contains(id); }

        public string getString(string id)
        {
            // An unknown id gives an empty string, as does a stored null.
            return values.TryGetValue(id, out object value) ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty : string.Empty;
        }

        public bool getBool(string id)
        {
            // A stored bool is used as is; any other value is true only if its text is "true" in
            // any case, so "1" reads false.
            return values.TryGetValue(id, out object value) && value != null && (value is bool b ? b : string.Equals(getString(id), "true", StringComparison.OrdinalIgnoreCase));
        }

        public int getInt(string id)
        {
            // The fraction is dropped toward zero: "90.7" gives 90 and "-1.5" gives -1, while text
            // that is not a number gives 0.
            return double.TryParse(getString(id), NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ? (int)number : 0;
        }

        public int getPollingSeconds() { return getInt(pollingSeconds); }
        /// <summary>
        /// The comparison is ordinal, so only an exact "C" selects Celsius; "c" or an empty value
        /// gives "F".
        /// </summary>
        public string getTempScale() { return getString(tempScale) == "C" ? "C" : "F"; }
        #endregion
    }
}
