/*
 * Holds the Zennelor MK2000B device settings, serialized through data contract members, along with
 * their defaults, copying, comparison, validation and navigation to the settings view. The
 * constructor sets identity values and builds four communication interfaces with fixed port, speed
 * and timeout values. It selects the first interface and locks termination and serial parameters,
 * then fills defaults for the finish action, the simulator and the settle conditions. Copy and
 * Equals name each added property explicitly, so a new property needs an entry in both.
 */
using System.Linq;
using System.Runtime.Serialization;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.PrismExtensions;
using MCSPlatformCommon.Settings;
using Prism.Regions;

namespace PrisaDex
{
  [DataContract(Namespace = "")]
  public sealed class ZennelorMk2000BSettings : DeviceSettings
  {
    private const string ZennelorHelpContext = "ZennelorSettings.html";
    /// <summary>
    /// Created in the constructor; Validate returns null while this field is unset.
    /// </summary>
    private readonly ZennelorMk2000BSettingsValidator validator;

    public ZennelorMk2000BSettings()
    {
      validator = new ZennelorMk2000BSettingsValidator();

      Name = "Zennelor";
      CommunicationLoggerName = "ZennelorCvsCommunicationLogger";
      // InstrumentSignature also feeds GetHashCode.
      InstrumentSignature = "Zennelor,MK2000B,";

      // Must run after CommunicationLoggerName is set above, because the interface settings copy
      // that name.
      InitializeCommunicationsInterfaces();
      InitializeDefaultSettings();

      void InitializeCommunicationsInterfaces()
      {
        var tcpip = new TcpipSocketSettings
        {
          Port = 7777,
          CommunicationLoggerName = CommunicationLoggerName,
          DisableTerminationSettingsChanges = true,
          TimeoutInMilliseconds = 15000
        };

        var serial = new SerialSettings
        {
          Port = "ASRL3",
          BaudRate = 115200,
          TimeoutInMilliseconds = 15000,
          CommunicationLoggerName = CommunicationLoggerName,
          DisableSerialSettingsChanges = true,
          RecoveryTimeInMilliseconds = 5,
          MaximumQueryStringLength = 2048
        };

        // The native interfaces wrap the serial and TCP/IP settings objects built just above.
        var nativeSerialSettings = new NativeSerialSettings(serial);
        var nativeTcpipSocketSettings = new NativeTcpipSocketSettings(tcpip);

        SupportedInterfaces.Add(nativeSerialSettings);
        SupportedInterfaces.Add(nativeTcpipSocketSettings);
        SupportedInterfaces.Add(serial);
        SupportedInterfaces.Add(tcpip);
        // The native serial interface was added first, so it becomes the default current
        // interface.
        CurrentInterface = SupportedInterfaces.First().Name;
        // Reapplies the lock flags across all supported interfaces, which also covers the native
        // wrappers that had none set in their initializers.
        UpdateInterfaceSettingsPermissions();
      }

      void InitializeDefaultSettings()
      {
        ApplyGoToTemperatureAtFinish = false;
        // The finish target defaults to 21 °C, with ApplyGoToTemperatureAtFinish off;
        // TurnOffHeatersAtFinish is left at false.
        TargetTemperatureAtFinish = Temperature.Celsius(21.0);
        SimulatorInitialTemperature = 10.0;
        // defaults for InTemp settle conditions
        SettleBandInDegrees = 0.01;
        MinimumAssertionTimeInSeconds = 3.0;
        SettleTimeoutInSeconds = 1800;
        ShowMonitorTemperature = true; 
      }
    }

    public override string HelpTarget => "ZennelorMK2000BDriverModule";
    public override string HelpContext => ZennelorHelpContext;

    [DataMember]
    public bool ApplyGoToTemperatureAtFinish
    {
      get;
      set;
    }

    [DataMember] 
    public bool TurnOffHeatersAtFinish
    {
        get; 
        set; 
    }
    
    [DataMember]
    public Temperature TargetTemperatureAtFinish
    {
      get;
      set;
    }

    [DataMember]
    public double SettleBandInDegrees
    {
      get; 
      set;
    }

    [DataMember]
    public double MinimumAssertionTimeInSeconds
    {
      get; 
      set; 
    }

    [DataMember]
    public double SettleTimeoutInSeconds
    {
      get; 
      set;
    }

    [DataMember] public double SimulatorInitialTemperature
    {
        get; 
        set;
    }
    
    [DataMember]
    public bool ShowMonitorTemperature
    {
      get;
      set;
    }

    public override DeviceSettings Copy()
    {
        // Every property declared by this class is copied by hand after base.Copy.
        var copy = (ZennelorMk2000BSettings)base.Copy();

        copy.SettleBandInDegrees = SettleBandInDegrees;
        copy.MinimumAssertionTimeInSeconds = MinimumAssertionTimeInSeconds;
        copy.SettleTimeoutInSeconds = SettleTimeoutInSeconds;
        copy.SimulatorInitialTemperature = SimulatorInitialTemperature;
        copy.ApplyGoToTemperatureAtFinish = ApplyGoToTemperatureAtFinish;
        copy.TargetTemperatureAtFinish = TargetTemperatureAtFinish;
        copy.TurnOffHeatersAtFinish = TurnOffHeatersAtFinish;
        copy.ShowMonitorTemperature = ShowMonitorTemperature;

        return copy;
    }

    public override bool Equals(object other)
    {
      // Null or any other type compares unequal.
      if (!(other is ZennelorMk2000BSettings otherSettings))
        return false;

      // The non-short-circuit & evaluates every comparison; the doubles are compared through
      // AreEqual rather than ==.
      return base.Equals(other) &
             SettleBandInDegrees.AreEqual(otherSettings.SettleBandInDegrees) &
             MinimumAssertionTimeInSeconds.AreEqual(otherSettings.MinimumAssertionTimeInSeconds) &
             SettleTimeoutInSeconds.AreEqual(otherSettings.SettleTimeoutInSeconds) &
             SimulatorInitialTemperature.AreEqual(otherSettings.SimulatorInitialTemperature) &
             ApplyGoToTemperatureAtFinish == otherSettings.ApplyGoToTemperatureAtFinish &
             TargetTemperatureAtFinish.Equals(otherSettings.TargetTemperatureAtFinish) &
             TurnOffHeatersAtFinish == otherSettings.TurnOffHeatersAtFinish &
             ShowMonitorTemperature == otherSettings.ShowMonitorTemperature;
    }

    public override int GetHashCode()
    {
      // Uses only the base hash and InstrumentSignature, so settings that differ only in this
      // class's properties share a hash code.
      return base.GetHashCode() ^ InstrumentSignature.GetHashCode();
    }

    public override void ShowProperties(IRegionManager regionManager, DeviceSettings deviceSettings)
    {
      // Passes the settings under the key "DeviceSettings" to the view that the module registers
      // for navigation.
      var parameters = new NavigationParameters { { "DeviceSettings", deviceSettings } };
      regionManager.RequestNavigate("DeviceSettingsTabRegion", "ZennelorMk2000BSettingsView",
        NavigationUtility.Callback, parameters);
    }

    protected override DeviceSettings CreateNewSettings()
    {
      return new ZennelorMk2000BSettings();
    }

    protected override FluentValidation.Results.ValidationResult Validate()
    {
      return validator?.Validate(this);
    }

    /// <summary>
    /// Each type check is independent, so an interface object matching more than one type gets
    /// every matching flag set.
    /// </summary>
    private void UpdateInterfaceSettingsPermissions()
    {
      foreach (var supportedInterface in SupportedInterfaces)
      {
        if (supportedInterface is RealInterfaceSettings realCommunicationSettings)
          realCommunicationSettings.DisableTerminationSettingsChanges = true;

        if (supportedInterface is SerialSettings serialSettings)
          serialSettings.DisableSerialSettingsChanges = true;

        if (supportedInterface is NativeSerialSettings nativeSerialSettings)
          nativeSerialSettings.DisableSerialSettingsChanges = true;
      }
    }
  }
}
