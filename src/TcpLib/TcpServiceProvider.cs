using System;

namespace TcpLib
{
    /// <summary>
    /// What a TcpServer does with its connections. The server keeps one provider as a pattern and
    /// gives each accepted connection its own Clone, so per-connection fields are never shared.
    /// </summary>
    public abstract class TcpServiceProvider
    {
        /// <summary>
        /// Seconds a connection may stay silent before the server drops it; 0 means never.
        /// </summary>
        public virtual int get_timeout()
        {
            return 0;
        }

        public virtual object Clone()
        {
            return MemberwiseClone();
        }

        /// <summary>
        /// Called once on the connection's own thread, before any data is read.
        /// </summary>
        public abstract void OnAcceptConnection(ConnectionState state);

        /// <summary>
        /// Called on the connection's own thread each time data is waiting; read it with state.Read.
        /// </summary>
        public abstract void OnReceiveData(ConnectionState state);

        /// <summary>
        /// Called when the peer closes or resets the connection, or it times out. Not called when
        /// this side ends it with EndConnection.
        /// </summary>
        public abstract void OnDropConnection(ConnectionState state);
    }
}
