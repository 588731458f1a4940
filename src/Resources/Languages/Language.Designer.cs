using System.Globalization;
using System.Resources;

namespace Manager.Resources.Languages
{
    /// <summary>
    /// The strings of Language.resx.
    /// </summary>
    public class Language
    {
        public static ResourceManager ResourceManager { get; } = new ResourceManager("Manager.Resources.Languages.Language", typeof(Language).Assembly);

        public static CultureInfo Culture { get; set; }

        public static string Measurements => ResourceManager.GetString("Measurements", Culture);
        public static string Connect => ResourceManager.GetString("Connect", Culture);
        public static string Disconnect => ResourceManager.GetString("Disconnect", Culture);
        public static string Communicating => ResourceManager.GetString("Communicating", Culture);
        public static string Odd => ResourceManager.GetString("Odd", Culture);
        public static string Even => ResourceManager.GetString("Even", Culture);
        public static string None => ResourceManager.GetString("None", Culture);
        public static string User => ResourceManager.GetString("User", Culture);
        public static string Engineer => ResourceManager.GetString("Engineer", Culture);
        public static string Admin => ResourceManager.GetString("Admin", Culture);
        public static string Service => ResourceManager.GetString("Service", Culture);
        public static string Production => ResourceManager.GetString("Production", Culture);
        public static string Hardware => ResourceManager.GetString("Hardware", Culture);
        public static string Unit => ResourceManager.GetString("Unit", Culture);
        public static string Configuration => ResourceManager.GetString("Configuration", Culture);
        public static string Voltage => ResourceManager.GetString("Voltage", Culture);
        public static string Temperature => ResourceManager.GetString("Temperature", Culture);
        public static string SignalQuality => ResourceManager.GetString("SignalQuality", Culture);
        public static string Velocity => ResourceManager.GetString("Velocity", Culture);
        public static string Time => ResourceManager.GetString("Time", Culture);
        public static string MAMS_Off => ResourceManager.GetString("MAMS_Off", Culture);
        public static string HighLimit => ResourceManager.GetString("HighLimit", Culture);
        public static string MediumLimit => ResourceManager.GetString("MediumLimit", Culture);
        public static string LowLimit => ResourceManager.GetString("LowLimit", Culture);
        public static string Off => ResourceManager.GetString("Off", Culture);
        public static string OnDemand => ResourceManager.GetString("OnDemand", Culture);
        public static string UoM_Second => ResourceManager.GetString("UoM_Second", Culture);
        public static string UoM_Seconds => ResourceManager.GetString("UoM_Seconds", Culture);
        public static string UoM_Minute => ResourceManager.GetString("UoM_Minute", Culture);
        public static string UoM_Minutes => ResourceManager.GetString("UoM_Minutes", Culture);
    }
}
