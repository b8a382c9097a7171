using System.ComponentModel;
using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
    /// <summary>
    /// Zennelor Error Code.
    /// </summary>
    /// <remarks>
    /// These are values returned by the 3th parameter of return code of the RTR command.
    /// </remarks>
    [ScriptableAttribute]
    public enum ZennelorError
    {
        /// <summary>
        /// No error.
        /// </summary>
        None = 0,

        /// <summary>
        /// Stage/plate/chuck over temperature
        /// </summary>
        [Description("Stage/plate/chuck over temperature")]
        OutOfStageRange = 1,

        /// <summary>
        /// Sample over temperature.
        /// </summary>
        [Description("Sample over temperature.")]
        SampleOutOfRange = 2,

        /// <summary>
        /// Monitor temperature range.
        /// </summary>
        [Description("Monitor temperature range.")]
        MonitorOutOfRange = 3,

        /// <summary>
        /// Setpoint out of range.
        /// </summary>
        [Description("Setpoint out of range.")]
        SetpointOutOfRange = 4,

        /// <summary>
        /// Temperature difference exceeds permitted range.
        /// </summary>
        [Description("Temperature difference exceeds permitted range.")]
        DeltaOutOfRange = 5,

        /// <summary>
        /// Frame over temperature.
        /// </summary>
        [Description("Frame over temperature.")]
        FrameLimitExceeded = 8,
    }
}
