using System.Threading.Tasks;

namespace Zenronor
{
    public abstract partial class Main
    {
        /// <summary>
        /// Opens a new connection to the chat server named in the configuration. The ping timer
        /// runs afterwards even if this fails, so a later tick tries again.
        /// </summary>
        private async Task Connect()
        {
            try
            {
                SSLClient client = await SSLClient.Connect(config.chatServer, config.chatServer, config.chatPort);
                reader = new Reader(client, AsyncDispatcher, HandleConnectionError);
                ServerReachable = true;
            }
            finally
            {
                reconnect.Start();
            }
        }
    }
}
