using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace SOLNOTEC.SDK.Definitions
{
    /// <summary>
    /// Defines a smooth transition to a target in a specific amount of time.
    /// <br />
    /// Smooth transitions own one or more connected shadow documents. These shadows must be updated
    /// while the transition is active.
    /// </summary>
    [EntityDataTypeAttribute(Id = "crestron:LevelTransition")]
    public class LevelTransition
    {
        private double _target;
        private long _duration;
        private double? _start;

        public LevelTransition(double target, long duration, double? start)
        {
            Target = target;
            Duration = duration;
            Start = start;
        }

        /// <summary>
        /// Gets the shadows target value.
        /// </summary>
        [EntityPropertyAttribute]
        public double Target
        {
            get { return _target; }
            private set { _target = value; }
        }

        /// <summary>
        /// Gets the total transition time (in milliseconds).
        /// </summary>
        [EntityPropertyAttribute]
        public long Duration
        {
            get { return _duration; }
            private set { _duration = value; }
        }

        /// <summary>
        /// Gets the initial shadow value when a transition was created.
        /// This must be the reported value. The transition shadow will be adjusted according to this value.
        /// <br />
        /// If null, default shadow value will be used instead.
        /// </summary>
        [EntityPropertyAttribute]
        public double? Start
        {
            get { return _start; }
            private set { _start = value; }
        }
    }
}
