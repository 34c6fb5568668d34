/*
 * Settings model for logging levels and the company files to sync, with every value preset so a
 * partial configuration still yields usable values.
 */
namespace velveLin.Settings
{
    public class AppSettings
    {
        public LoggingSection Logging { get; set; } = new LoggingSection();
        public Company[] Companies { get; set; } = System.Array.Empty<Company>();
    }

    public class Company
    {
        public string FileName { get; set; }
        public string Name { get; set; }
    }

    public class LoggingSection
    {
        public LogLevelSection LogLevel { get; set; } = new LogLevelSection();
    }

    public class LogLevelSection
    {
        public string Default { get; set; } = "Information";
        public string Microsoft { get; set; } = "Warning";

        /// <summary>
        /// The JSON key contains dots, which a C# property name cannot.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Microsoft.Hosting.Lifetime")]
        public string Lifetime { get; set; } = "Information";
    }
}
