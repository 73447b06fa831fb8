namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A cover (a shade or blind) that may also go to a position, take a transition time and keep a
    /// favourite position. Drivers send open, close and stop, and override the other commands their
    /// hardware has.
    /// </summary>
    public abstract class SOLNOTECCoverDevice : SOLNOTECTriStateDevice
    {
        public bool hasTransition, hasFavorite, hasSaveFavorite;

        /// <summary>0 closed to 100 open.</summary>
        public int position { get; set; }

        /// <summary>Goes to a position, 0 closed to 100 open.</summary>
        public virtual void setPosition(int value)
        {
            onConsole?.Invoke($"{Name}.setPosition({value})");
        }

        /// <summary>Goes to the favourite position.</summary>
        public virtual void executeFavorite()
        {
            onConsole?.Invoke($"{Name}.executeFavorite");
        }

        /// <summary>Keeps the current position as the favourite.</summary>
        public virtual void saveFavorite()
        {
            onConsole?.Invoke($"{Name}.saveFavorite");
        }
    }
}
