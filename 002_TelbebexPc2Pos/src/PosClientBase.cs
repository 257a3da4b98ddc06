using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Runtime.InteropServices;
using Infrastructure;
using RenmeRen;
using Telbebex.Pc2Pos.Infrastructure;

namespace Telbebex.Pc2Pos
{
    /// <summary>
    /// The COM face: Init sets up a serial or a LAN client, WaitForPos and SendAmount go to it,
    /// and its events are raised again here for the COM sink. The authorization id is the
    /// AuthorizationId app setting of RenmeRen's config file. The account type follows from the
    /// amounts sent, so Init does not keep it.
    /// </summary>
    [ComVisible(true)]
    [Guid("6C1F4E2B-8D3A-4B57-9E61-2A7D5C0B9F34")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IPosClientEventBase))]
    public class PosClientBase : IPosClientBase
    {
        private IPCPOS _client;

        public event CardSwipedDelegate CardSwiped;
        public event ErrorReceivedDelegate ErrorReceived;
        public event PosResultReceivedDelegate PosResultReceived;

        /// <summary>
        /// Returns false when the port is not one of this system's serial ports.
        /// </summary>
        public bool Init(AccountType accountType, ClientLanguage language, string comPort)
        {
            try
            {
                DisposeClient();
                var client = new PosClient(GetAuthorizationId()) { Language = language };
                client.PortName = comPort;
                SetClient(client);
                return true;
            }
            catch (Exception e)
            {
                LogHelper.ErrorLog.InfoFormat("Method : Init . Error occured. comPort: \"{0}\" message: \"{1}\"", comPort, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns false when PosClientLan refused the port or the IP; it then sets no ListenPort.
        /// </summary>
        public bool Init(AccountType accountType, ClientLanguage language, int ListenPort, string IP)
        {
            DisposeClient();
            var client = new PosClientLan(ListenPort, IP, GetAuthorizationId()) { Language = language };
            SetClient(client);
            return client.ListenPort != 0;
        }

        public bool WaitForPos(int timeout)
        {
            return _client.WaitForPos(timeout);
        }

        public bool SendAmount(List<string> amount, string authorizationId, List<PrintItemResult> printList, int timeout)
        {
            return _client.SendAmount(amount, authorizationId, printList, timeout);
        }

        /// <summary>
        /// A second Init ends the first client, its timer and the shared listener, before the new
        /// one is made.
        /// </summary>
        private void DisposeClient()
        {
            if (_client != null)
            {
                _client.Dispose();
                _client = null;
            }
        }

        private void SetClient(IPCPOS client)
        {
            _client = client;
            _client.CardSwiped += (sender, e) => { if (CardSwiped != null) CardSwiped(sender, e); };
            _client.ErrorReceived += (sender, e) => { if (ErrorReceived != null) ErrorReceived(sender, e); };
            _client.PosResultReceived += (sender, e) => { if (PosResultReceived != null) PosResultReceived(sender, e); };
        }

        /// <summary>
        /// The log line comes first: it makes RenmeRen write its config file when it is missing.
        /// </summary>
        private static string GetAuthorizationId()
        {
            LogHelper.DebugLog.InfoFormat("Method : GetAuthorizationId called.");
            var fileMap = new ExeConfigurationFileMap
            {
                ExeConfigFilename = Path.GetFullPath(string.IsNullOrEmpty(TelbebexLogManager.ConfigFileName) ? "TelbebexConfig.config" : TelbebexLogManager.ConfigFileName)
            };
            var config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
            return config.AppSettings.Settings["AuthorizationId"].Value;
        }
    }
}
