/*
 * Tracks WebRTC sessions by SessionId and forwards signalling calls (connect, ICE candidates,
 * start, stop) to the matching session. Every access to the session list happens under
 * mSessionsLock. A session leaves the list when the client stops it, when it raises
 * OnSessionFailed, or when Stop clears everything.
 */
using System.Collections.Generic;
using System.Linq;
using RendaLia.Http.Session;
using BOSCommon.Log.Data;
using BOSCommon.Services.WebRTC;
using BOSCommon;

namespace RendaLia.Http
{
    public class WebRTCServer
    {
        public BOSCommon.Interfaces.IServer Server;

        private readonly object mSessionsLock = new object();

        private List<IWebRTCSession> mSessions = new List<IWebRTCSession>();

        public WebRTCServer(BOSCommon.Interfaces.IServer server)
        {
            this.Server = server;
        }

        /// <summary>
        /// Does nothing; sessions are created by callers and registered through ClientConnect.
        /// </summary>
        public void Start()
        {
        }

        public void Stop()
        {
            lock (this.mSessionsLock)
            {
                foreach (IWebRTCSession session in this.mSessions)
                {
                    session.Stop();
                }
                this.mSessions.Clear();
            }
        }

        /// <summary>
        /// Registers the session only if no listed session has obj.SessionId, then subscribes to
        /// its failure event and passes obj on. A duplicate id returns null and leaves the given
        /// session unregistered and untouched. The id of the session instance itself is not
        /// compared.
        /// </summary>
        public ServerConnect ClientConnect(ServerConnect obj, IWebRTCSession session)
        {
            lock (this.mSessionsLock)
            {
                if (this.mSessions.FirstOrDefault(x => x.SessionId == obj.SessionId) == null)
                {
                    this.mSessions.Add(session);
                    session.OnSessionFailed += OnSessionFailed;
                    session.ClientConnect(obj);
                    return obj;
                }
            }
            return null;
        }

        public void OnIceCandidate(IceCandidateData hub)
        {
            lock (this.mSessionsLock)
            {
                // Candidates for an unknown SessionId are dropped without logging.
                IWebRTCSession session = this.mSessions.FirstOrDefault(x => x.SessionId == hub.SessionId);
                if (session != null)
                {
                    LogMessage("OnIceCandidate: " + hub.Candidate, session);
                    session?.OnIceCandidate(hub);
                }
            }
        }

        public void ClientStart(ServerConnect hub)
        {
            lock (this.mSessionsLock)
            {
                IWebRTCSession session = this.mSessions.FirstOrDefault(x => x.SessionId == hub.SessionId);
                if (session != null)
                {
                    LogMessage("ClientStart", session);
                    session?.Start();
                }
            }
        }

        public void ClientStop(ServerConnect obj)
        {
            lock (this.mSessionsLock)
            {
                IWebRTCSession session = this.mSessions.FirstOrDefault(x => x.SessionId == obj.SessionId);
                if (session != null)
                {
                    LogMessage("ClientStop", session);
                    session.Stop();
                    // Because the session is removed after Stop, a later call with the same id
                    // finds nothing and does nothing.
                    this.mSessions.Remove(session);
                }
            }
        }

        /// <summary>
        /// Takes the same lock as the other callers, so a failure event cannot remove a session
        /// while another locked call is updating the list.
        /// </summary>
        private void OnSessionFailed(IWebRTCSession session)
        {
            lock (this.mSessionsLock)
            {
                LogMessage("SessionFailed", session);
                session.Stop();
                this.mSessions.Remove(session);
            }
        }

        /// <summary>
        /// Writes out the provided message.
        /// </summary>
        /// <param name="message">The message to log.</param>
        public void LogMessage(string message, IWebRTCSession session)
        {
            // The session is formatted with its ToString.
            Server.Debug($"{message} {session}");
        }

        public List<IWebRTCSession> GetSessions()
        {
            lock (mSessionsLock)
            {
                // Returns a copy taken under the lock, so callers can enumerate it while sessions
                // are added or removed.
                return mSessions.ToList();
            }
        }
    }
}
