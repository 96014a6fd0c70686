// Stand-in for AMP's RCONPlugin: a Source RCON client that hands on to the CoreRCON package.
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using CoreRCON;
using ModuleShared;

namespace RCONPlugin
{
    public class SourceRconClient
    {
        private RCON rcon;

        /// <summary>True once a connection has been made and its password accepted.</summary>
        public bool StartupCheck { get; private set; }
        public bool Connected => StartupCheck;

        public async Task Connect(IPAddress address, int port, string password, CancellationToken token, string name)
        {
            Disconnect();
            var client = new RCON(address, (ushort)port, password);
            client.OnDisconnected += () => StartupCheck = false;
            rcon = client;
            try
            {
                await client.ConnectAsync().WaitAsync(token);
                StartupCheck = rcon == client;
            }
            catch (Exception ex)
            {
                Utilities.DefaultLogger?.Warning($"{name}RCON connection to {address}:{port} failed: {ex.Message}");
            }
        }

        public Task<string> SendMessage(string message)
        {
            return rcon.SendCommandAsync(message);
        }

        public void Disconnect()
        {
            StartupCheck = false;
            rcon?.Dispose();
            rcon = null;
        }
    }
}
