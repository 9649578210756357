/*
 * Keeps a persistent TCP signalling link to a gateway host and, when the gateway asks, opens a
 * separate reverse connection whose stream is handed to the HTTP server. Start reads the gateway
 * host from the license, launches GatewayListener as a long-running task and starts a five-minute
 * watchdog timer. Stop cancels AbortSource, closes the shared TcpClient and waits for the task.
 * The listener retries every 10 seconds after any failure until cancellation. The watchdog polls
 * an HTTP endpoint and calls Reconnect, which is Stop followed by Start, on a bad response or an
 * exception.
 */
using BOSCommon;
using BOSCommon.Helpers;
using BOSCommon.Services.Http;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Log = BOSCommon.Log;

namespace RendaLia.Gateway
{
    public class GatewayClient
    {
        private enum State
        {
            Connected, Disconnected, Reconnecting
        }

        /// <summary>
        /// Casts the shared server instance on each access; it is used to read license data and to
        /// reach the HTTP server.
        /// </summary>
        public RendaLiaMain Server => (RendaLiaMain)Instance.RendaLiaInstance.Server;

        /// <summary>
        /// Gateway host captured at Start; UpdateSettings compares it with the license to decide
        /// whether to reconnect.
        /// </summary>
        private string mGatewayAddress;
        private int mSignalingPort;
        private int mReversePort;

        private System.Timers.Timer mWatchDogTimer;
        private HttpClient mWatchDogClient;
        private readonly HttpClientHandler mClientHandler = new();

        private Task mTask;

        private TcpClient mTcpClient;

        /// <summary>
        /// Each Start that finds a gateway address creates a new source, and the listener loop, its
        /// retry delay and Stop all observe that same source.
        /// </summary>
        public CancellationTokenSource AbortSource { get; set; }


        public bool Connected => GatewayState == State.Connected;

        private State GatewayState { get; set; }

        public GatewayClient()
        {
            // A server certificate is accepted only when validation reported no policy errors at
            // all.
            mClientHandler.ServerCertificateCustomValidationCallback = (sender, cert, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
            // The 10 second timeout bounds each watchdog poll, so a gateway that never answers
            // surfaces as an exception and triggers Reconnect.
            mWatchDogClient = new(mClientHandler) { Timeout = TimeSpan.FromSeconds(10.0) };
        }

        public void Start()
        {
            mGatewayAddress = Server.License.GatewayServer;

            // Both ports are fixed, so the signalling link and every reverse connection go to the
            // same host on these two ports.
            mSignalingPort = 16500;
            mReversePort = 16501;

            // With no gateway configured, no task is started and no new timer is created; Stop's
            // null checks still allow it to be called.
            if (string.IsNullOrEmpty(mGatewayAddress))
            {
                return;
            }

            AbortSource = new CancellationTokenSource();

            // LongRunning hints the scheduler to give the blocking read loop a dedicated thread
            // instead of a pool thread.
            mTask = Task.Factory.StartNew(GatewayListener, AbortSource.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);

            // 300000 ms is five minutes, and AutoReset repeats the check at that interval.
            mWatchDogTimer = new System.Timers.Timer(300000.0)
            {
                AutoReset = true,
            };
            mWatchDogTimer.Elapsed += CheckConnection;
            mWatchDogTimer.Start();
        }

        public void Stop()
        {
            if (mWatchDogTimer != null)
            {
                mWatchDogTimer.Elapsed -= CheckConnection;
                mWatchDogTimer.Stop();
                mWatchDogTimer.Dispose();
            }

            // Clearing the flag lets the next watchdog tick run again after a Reconnect triggered
            // by a failed check.
            mCheckingConnetion = false;
            AbortSource?.Cancel();

            // Closing the socket unblocks the listener's pending Read, so the Wait below does not
            // have to sit out the 60 second read timeout.
            mTcpClient?.Close();

            // Blocks until GatewayListener exits; a cancellation during its 10 second retry delay
            // ends the listener through its outer catch.
            mTask?.Wait();
        }

        public void Reconnect()
        {
            // When the listener exits during Stop, it sets the state back to Disconnected.
            GatewayState = State.Reconnecting;
            Instance.RendaLiaInstance.Server.LogDebugMessage(new Log.Data.DebugLog(Log.Data.DebugLogSourceType.Network, "Gateway", "Connection", "Gateway reconnecting."));
            Stop();
            Start();
        }


        /// <summary>
        /// Bridges the timer's synchronous Elapsed event to the asynchronous check.
        /// </summary>
        private async void CheckConnection(object sender, System.Timers.ElapsedEventArgs e)
        {
            await CheckConnectionProcedure();
        }

        private bool mCheckingConnetion = false;
        /// <summary>
        /// Tests whether connection exist or no. Gateway does not provide information about disconnections,
        /// so this class has to manage it by itself.
        /// </summary>
        private async Task CheckConnectionProcedure()
        {
            // Guards against overlapping ticks: the flag stays set until a successful response
            // arrives, or until Stop clears it during Reconnect.
            if (mCheckingConnetion) return;
            mCheckingConnetion = true;
            string adr = Server.License.GatewayAddress;
            if (!adr.StartsWith("http")) adr = "https://" + adr;
            if (!adr.EndsWith("/")) adr += "/";

            try
            {
                var response = await mWatchDogClient.GetAsync(adr + "GetAccessID/");

                // Any non-success status counts as a lost connection and forces a full Stop and
                // Start.
                if (response.IsSuccessStatusCode == false)
                {
                    Instance.RendaLiaInstance.Server.LogDebugMessage(new Log.Data.DebugLog((Log.Data.DebugLogSourceType)2, "Gateway", "Watchdog", "Bad Response"));
                    Reconnect();
                }
                else
                    mCheckingConnetion = false;

            }
            catch (Exception ex)
            {
                // Timeouts and network errors land here, and the inner exception message is also
                // logged when one is present.
                Instance.RendaLiaInstance.Server.LogDebugMessage(new Log.Data.DebugLog(Log.Data.DebugLogSourceType.Network, "Gateway", "Watchdog.", ex.Message));
                if (ex.InnerException != null)
                {
                    Instance.RendaLiaInstance.Server.LogDebugMessage(new Log.Data.DebugLog(Log.Data.DebugLogSourceType.Network, "Gateway", "Watchdog", $"{ex.InnerException.Message}"));
                }
                Reconnect();
            }
        }

        public void UpdateSettings()
        {
            // Only a changed gateway host causes a reconnect; the ports are constants and other
            // license fields are not compared.
            if (mGatewayAddress != Server.License.GatewayServer)
            {
                Reconnect();
            }
        }

        /// <summary>
        /// Runs on the long-running task. Each outer pass opens one signalling connection, sends
        /// the AccessID, then reads single bytes until the stream ends, a read fails or
        /// cancellation is requested. After that it waits 10 seconds and tries again.
        /// </summary>
        private void GatewayListener()
        {
            try
            {
                while (!AbortSource.IsCancellationRequested)
                {
                    //attempt to reconnect.
                    try
                    {
                        // Assigned to the field so that Stop can close this socket from another
                        // thread.
                        using (mTcpClient = new TcpClient
                        {
                            SendBufferSize = HttpCommandBase.BufferSize,
                            ReceiveBufferSize = HttpCommandBase.BufferSize,
                            NoDelay = true
                        })
                        {
                            mTcpClient.Connect(mGatewayAddress, mSignalingPort);
                            using (NetworkStream networkStream = mTcpClient.GetStream())
                            {
                                // If no byte arrives within 60 seconds, Read throws and the inner
                                // catch treats it as a disconnect, so the link is rebuilt whenever
                                // the gateway stays silent that long.
                                networkStream.ReadTimeout = 60000; //1 min

                                //write my AccessID
                                byte[] accessId = Encoding.ASCII.GetBytes(Server.License.AccessID);
                                // The AccessID is written as raw ASCII bytes, with no length
                                // prefix or terminator.
                                networkStream.Write(accessId, 0, accessId.Length);

                                while (networkStream.CanRead && !AbortSource.IsCancellationRequested)
                                {
                                    // The state becomes Connected as soon as the AccessID write
                                    // succeeded, before any byte has arrived. The "connected"
                                    // message is logged only when the previous state was
                                    // Disconnected.
                                    if (GatewayState != State.Connected)
                                    {
                                        if (GatewayState == State.Disconnected)
                                        {
                                            Instance.RendaLiaInstance.Server.LogDebugMessage(new Log.Data.DebugLog(Log.Data.DebugLogSourceType.Network, "Gateway", "Connection", "Gateway connected."));
                                        }
                                        GatewayState = State.Connected;
                                    }
                                    //read data
                                    byte[] ReadBuffer = new byte[1];
                                    try
                                    {
                                        int numberOfBytesRead = networkStream.Read(ReadBuffer, 0, ReadBuffer.Length);
                                        // Zero bytes means the gateway closed the connection
                                        // gracefully.
                                        if (numberOfBytesRead == 0)
                                        {
                                            GatewayState = State.Disconnected;
                                            Instance.RendaLiaInstance.Server.LogDebugMessage(new Log.Data.DebugLog(Log.Data.DebugLogSourceType.Network, "Gateway", "Connection", "Gateway connection lost."));
                                            break;
                                        }
                                        else if (numberOfBytesRead > 0)
                                        {
                                            // A byte of 1 starts ConnectReverse on a pool thread,
                                            // so the signalling read continues meanwhile; any
                                            // other byte is ignored.
                                            if (ReadBuffer[0] == 1)
                                            {
                                                Task.Run(ConnectReverse);
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Instance.RendaLiaInstance.Server.LogDebugMessage(new Log.Data.DebugLog(Log.Data.DebugLogSourceType.Network, "Gateway", "Debug", ex.Message));
                                        break; // break, because probably was - disconnected.
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Covers connect failures such as an unreachable host; the loop still
                        // retries after the delay.
                        GatewayState = State.Disconnected;
                        Instance.RendaLiaInstance.Server.LogDebugMessage(new Log.Data.DebugLog(Log.Data.DebugLogSourceType.Network, "Gateway", "Debug", "Gateway connection lost 1: " + ex.Message));
                    }
                    GatewayState = State.Disconnected;
                    if (!AbortSource.IsCancellationRequested)
                    {
                        // If Stop cancels during this delay, Wait throws and the outer catch ends
                        // the loop.
                        Task.Delay(10000, AbortSource.Token).Wait();
                    }
                }

            }
            catch (Exception ex)
            {
                GatewayState = State.Disconnected;
                Instance.RendaLiaInstance.Server.LogDebugMessage(new Log.Data.DebugLog(Log.Data.DebugLogSourceType.Network, "Server Gateway", "Debug", "Gateway connection lost 2: " + ex.Message));
            }
            GatewayState = State.Disconnected;
        }

        /// <summary>
        /// Opens a second TCP connection to the reverse port and identifies itself with the same
        /// AccessID. It then passes the stream and the gateway's remote address to the HTTP server.
        /// Failures are only logged.
        /// </summary>
        private void ConnectReverse()
        {
            try
            {
                if (string.IsNullOrEmpty(mGatewayAddress))
                {
                    return;
                }
                using (TcpClient reverseClient = new()
                {
                    SendBufferSize = HttpCommandBase.BufferSize,
                    ReceiveBufferSize = HttpCommandBase.BufferSize,
                    NoDelay = true
                })
                {
                    reverseClient.Connect(mGatewayAddress, mReversePort);
                    NetworkStream networkStream = reverseClient.GetStream();

                    //write my AccessID
                    byte[] accessId = Encoding.ASCII.GetBytes(Server.License.AccessID);
                    networkStream.Write(accessId, 0, accessId.Length);

                    // The using block disposes the client when BeginRec returns, so the reverse
                    // connection lasts only as long as that call.
                    BeginRec(networkStream, ((IPEndPoint)reverseClient.Client.RemoteEndPoint).Address);
                }
            }
            catch (Exception ex)
            {
                Instance.RendaLiaInstance.Server.Debug($"Gateway ConnectReverse: {ex}");
            }
        }

        private void BeginRec(System.IO.Stream stream, IPAddress address)
        {
            Server.HttpServer.BeginRec(stream, address);
        }
    }
}
