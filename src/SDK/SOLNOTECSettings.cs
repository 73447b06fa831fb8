namespace SOLNOTEC.SDK
{
    /// <summary>
    /// How a paired device shows itself: which configuration fields it offers (prompt*) and their
    /// defaults (def*), its state texts, icons and screens, and its actions and events.
    /// </summary>
    public class SOLNOTECSettings
    {
        public const string defScreen = "ICON";
        public const string defShade = "SHADE";

        public bool isTesting, isDevice, isSerial;
        public bool hasOpen, hasClose, hasActions, hasEvents, hasAuto, hasUi, hasClick, hasTileOnly, hasPin, hasFeedbackActions;
        public bool eatClick, useOnlyFeedback, forceFeedback, useSaveState;
        public bool promptScreen, promptClick, promptFields, promptPin, promptAuto, promptAutoSeconds, promptFeedback,
            promptTileOnly, promptPolling, promptIcons, promptStop, promptTransition, promptListName;
        public bool defClick, defFeedback, defHome, defRoom, defTileOnly;

        public string ui, coverType, uiTitle;
        public string iconClose, iconOpen, iconStop;
        public string textClose, textOpen, textStop;
        public string uiClose, uiOpen, uiStop, uiCloseFeedback, uiOpenFeedback, uiClosing, uiOpening, uiAutoMinutes, uiAutoSeconds;
        public string defAuto, eventItem, listName;
        /// <summary>"F" or "C"</summary>
        public string tempScale;
    }

    /// <summary>
    /// The state texts, icons, screens and field ids the framework tiles share.
    /// </summary>
    public static class SOLNOTECNodeS
    {
        public const string statOpening = "STATE";
        public const string statClose = "ON";
        public const string statOpen = "OFF";
        public const string statStop = "STOPPED";
        public const string textClose = "CLOSE";
        public const string textOpen = "OPEN";
        public const string textStop = "STOP";
        public const string textBusy = "BUSY";
        public const string actClose = "SHOW_CLOSE";
        public const string actOpen = "SHOW_OPEN";
        public const string actStop = "SHOW_STOP";
        public const string actAutoM = "autoMinutes";
        public const string actAutoS = "autoSeconds";
        public const string favAct = "favorite";
        public const string saveAct = "save";
        public const string stateId = "asLight";
    }

    /// <summary>
    /// The kinds of tile a paired device is shown as.
    /// </summary>
    public static class CoverType
    {
        public const string open = "OPEN_CLOSE";
        public const string feedback = "FEEDBACK";
        public const string triState = "TRI_STATE";
        public const string device = "DEVICE";
    }
}
