// Stand-in for the Suprema SDK's server: the one shared object that raises the log events of all Suprema and Diris terminals.
// The terminals' "OnLogEvent <card>" lines reach it through their DeviceConnection.
namespace SupremaServer
{
    public delegate void LogEventHandler(string idDevice, string card);

    public class SupremaServer
    {
        public static readonly SupremaServer Server = new SupremaServer();

        public LogEventHandler OnLogEvent;
    }
}
