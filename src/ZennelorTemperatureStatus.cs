using System.ComponentModel;
using PrisaDex.MLInfrastructure;

namespace PrisaDex
{
    /// <summary>
    /// Enumeration of run control status.
    /// 
    /// <remarks>
    /// These are values returned by the 4th parameter of return code of the TSWS command.
    /// </remarks> 
    /// </summary>
    [ScriptableAttribute]
    public enum ZennelorTemperatureStatus
    {
        /// <summary>
        /// Indicates that the system is stopped. The reason for stop can be revealed by the TST command.
        /// </summary>
        Stop,

        /// <summary>
        /// Indicates that the system completed the ramp and is holding the target temperature.
        /// </summary>
        [Description("Hold Run")]
        HoldRun,

        /// <summary>
        /// Indicates that the system is ramping to a temperature. Disallowed commands are RPS,XHP,XHS,FAN,RNS,PSM,PRP.
        /// </summary>
        [Description("Ramp Run")]
        RampRun,

        /// <summary>
        /// Indicates that the system is paused.
        /// </summary>
        Pause,

        /// <summary>
        /// Indicates that the system is executing a profile run. Disallowed commands are RPS,XHP,XHS,FAN,PSM,PRP.
        /// </summary>
        [Description("Profile Run")]
        ProfileRun,

        /// <summary>
        /// Indicates that the system is running at a percent power setting.
        /// </summary>
        [Description("Percent Power")]
        PercentPower,

        /// <summary>
        /// Indicates that the system is currently in purge mode.
        /// </summary>
        Purge,
    }
}
