using System.Configuration;

namespace CaltaVex
{
    /// <summary>
    /// The program's settings, read from the appSettings of CaltaVex.exe.config
    /// </summary>
    public class Configuration
    {
        public string openIP, serverIP, webURL;
        public int openPort, serverPort;

        public Configuration()
        {
            openIP = setting("openIP", "127.0.0.1");
            openPort = tryParseInt(setting("openPort", "8001"));
            serverIP = setting("serverIP", "127.0.0.1");
            serverPort = tryParseInt(setting("serverPort", "8002"));
            webURL = setting("webURL", "http://127.0.0.1:8080/");
        }

        private string setting(string key, string def) => ConfigurationManager.AppSettings[key] ?? def;

        /// <summary>
        /// The number in the text, or 0 where the text is no number.
        /// </summary>
        public int tryParseInt(string t) => int.TryParse(t, out int i) ? i : 0;
    }
}
