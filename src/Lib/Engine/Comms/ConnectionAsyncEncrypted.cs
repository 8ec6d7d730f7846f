/*
 * Runs the connection over TLS as a client once the base class has a connected socket.
 * OnConnectComplete stops the connect timer, ends the connect and calls SetupSSLStream.
 * SetupSSLStream wraps the socket in a NetworkStream and an SslStream, starts the authentication
 * timer and begins the handshake. OnSSLAuthenticateComplete ends the handshake, stops the timer
 * and calls FinaliseComplete. After that, reads and writes go through the SslStream, and mSendLock
 * serialises EndRead, EndWrite and the closing of the stream in InternalDispose.
 */
using System;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using Lib.Core;
using Lib.Core.Logging;
using Game;

namespace Lib.Engine.Comms
{
    public sealed class ConnectionAsyncEncrypted : ConnectionAsync
    {
        private static Logger log = Log.GetLoggerForClass(typeof(ConnectionAsyncEncrypted));
        /// <summary>
        /// Built with ownsSocket set to true, so closing this stream, or the SslStream that wraps
        /// it, also closes mSocket.
        /// </summary>
        private NetworkStream mNetworkStream;
        private SslStream mSslStream;
        /// <summary>
        /// Holds the Count of the last request passed to BeginWrite. OnSendInternal returns it on
        /// every path.
        /// </summary>
        private int mSentBytes;

        /// <summary>
        /// Takes mSendLock so the close cannot interleave with EndRead in OnReceiveInternal or
        /// EndWrite in OnSendInternal, which hold the same lock.
        /// </summary>
        protected override void InternalDispose()
        {
            log.Info(mLogTag, " ConnectionAsyncEncrypted::InternalDispose");

            lock (mSendLock)
            {
                if (mSslStream != null)
                {
                    // The field is cleared before Close, so callbacks that test mSslStream for
                    // null stop instead of using a closing stream.
                    SslStream lStreamCopy = mSslStream;
                    mSslStream = null;
                    lStreamCopy.Close();
                }
            }

            // The base cleanup runs only after the TLS stream, and through it the socket, has been
            // closed.
            base.InternalDispose();
        }

        protected override void OnConnectComplete(IAsyncResult ar)
        {
            if (mIsDisposed)
            {
                return;
            }

            // Stops the connection timer so a late expiry cannot raise OnConnectFailed after the
            // connect has finished.
            if (mTimer != null)
            {
                mTimer.Stop();
            }

            log.Info(mLogTag, " OnConnectComplete. IsComplete: ", ar.IsCompleted, " | Connected: ", mSocket.Connected);

            // The result must be complete and the socket connected. Any other outcome is reported
            // as a connect failure.
            if (ar.IsCompleted && mSocket.Connected)
            {
                try
                {
                    // An exception from EndConnect is only logged. SetupSSLStream checks
                    // mSocket.Connected again before going on.
                    mSocket.EndConnect(ar);
                }
                catch (Exception e)
                {
                    log.Error(mLogTag, " Critical.Exception OnConnectComplete ", e);
                }
                SetupSSLStream();
            }
            else
            {
                OnConnectFailed();
            }
        }

        /// <summary>
        /// Returns true once the handshake has been started. It returns false when the socket is
        /// missing or not connected, in which case it disposes the connection unless already
        /// disposed, or when BeginAuthenticateAsClient throws.
        /// </summary>
        private bool SetupSSLStream()
        {
            log.Info(mLogTag, " SetupSSLStream");

            // Closes any streams left from an earlier call before new ones are built over the
            // socket.
            if (mSslStream != null)
            {
                mSslStream.Close();
            }
            if (mNetworkStream != null)
            {
                mNetworkStream.Close();
            }

            if (mSocket == null || mSocket.Connected == false)
            {
                log.Warn(mLogTag, " Cannot SetupSSLStream. Socket - ", mSocket, " is not connected. Disposed - ", mIsDisposed);
                if (mIsDisposed == false)
                {
                    Dispose();
                }
                return false;
            }

            // Create the network stream.
            mNetworkStream = new NetworkStream(mSocket, true);

            if (mNetworkStream == null)
            {
                log.Error(mLogTag, " failed to get stream from socket");
                return false;
            }

            // leaveInnerStreamOpen is false, so closing mSslStream closes mNetworkStream and the
            // socket with it. No client certificate is offered, and ValidateServerCertificate
            // decides whether the server is accepted.
            mSslStream = new SslStream(innerStream: mNetworkStream
                                     , leaveInnerStreamOpen: false
                                     , userCertificateValidationCallback: new RemoteCertificateValidationCallback(ValidateServerCertificate)
                                     , userCertificateSelectionCallback: null);
            try
            {
                log.Info(mLogTag, " Authenticating SSLStream: ", mHostName);

                // If the handshake outlasts mSocketTimeout, OnAsyncTimedOut treats the
                // Authentication timer as a connect failure. OnSSLAuthenticateComplete stops the
                // timer on success.
                StartTimer(TimerType.Authentication, mSocketTimeout);

                // Authenticate as client. None lets the OS choose the protocol: TLS 1.0 alone finds no
                // ciphers on current systems, so no handshake could succeed.
                mSslStream.BeginAuthenticateAsClient(mHostName
                                                    , clientCertificates: null
                                                    , enabledSslProtocols: SslProtocols.None
                                                    , checkCertificateRevocation: false
                                                    , asyncCallback: new AsyncCallback(OnSSLAuthenticateComplete)
                                                    , asyncState: null);
                return true;
            }
            catch (Exception e)
            {
                // A synchronous throw from BeginAuthenticateAsClient is reported remotely, and the
                // method returns false.
                log.Remote("Exception on ConnectionAsyncEncrypted::SetupSSLStream"
                          , "Exception on Authenticating SslStream: "
                           , e);
                return false;
            }
        }

        /// <summary>
        /// Completion callback for the handshake. A null mSslStream means InternalDispose closed
        /// the stream while the handshake was pending.
        /// </summary>
        private void OnSSLAuthenticateComplete(IAsyncResult ar)
        {
            log.Info(mLogTag, " OnSSLAuthenticateComplete");

            if (mSslStream == null)
            {
                log.Info(mLogTag, " OnSSLAuthenticateComplete - mSslStream is null");
                return;
            }

            try
            {
                // EndAuthenticateAsClient rethrows any handshake failure, including a certificate
                // that ValidateServerCertificate rejected. That failure reaches OnConnectFailed
                // before the disposed check below.
                mSslStream.EndAuthenticateAsClient(ar);
            }
            catch (Exception e)
            {
                log.Error(mLogTag, " Error on mSslStream.EndAuthenticateAsClient ", e);
                OnConnectFailed();
                return;
            }

            if (mIsDisposed)
            {
                return;
            }

            if (mTimer != null)
            {
                mTimer.Stop();
            }

            log.Info(mLogTag, " OnSSLAuthenticateComplete: ", ar.IsCompleted);
            // The handshake succeeded and the authentication timer has stopped. Control returns to
            // the base class to finish the connect.
            FinaliseComplete();
        }

        /// <summary>
        /// Accepts the certificate when there are no policy errors, and accepts any certificate
        /// when BUILD_ENV is "sandbox". Otherwise it reports the errors remotely, logs the
        /// certificate and chain details, and returns false, which makes the handshake fail.
        /// </summary>
        public bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            log.Info(mLogTag, " ValidateServerCertificate");

            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;

            if (Config.Inst.BUILD_ENV == "sandbox")
            {
                log.Warn(mLogTag, " Sandbox build. Skipping ServerCertificate Validation");
                return true;
            }

            log.Remote("ConnectionAsyncEncrypted::Certificate Error", sslPolicyErrors);
            log.Info(mLogTag, " Is Authenticated: ", mSslStream.IsAuthenticated);

            if (mSslStream.RemoteCertificate != null)
            {
                log.Info(mSslStream.RemoteCertificate.Subject, " | ", mSslStream.RemoteCertificate.Issuer);
            }

            if (certificate == null)
            {
                log.Error("Certificate is null");
            }
            else
            {
                log.Info(
                    "Cert Data: "
                    , certificate.Issuer, " | "
                    , certificate.Subject, " | "
                    , certificate.GetFormat(), " | "
                    , certificate.GetEffectiveDateString(), " | "
                    , certificate.GetExpirationDateString()
                );
            }

            // Do not allow this client to communicate with unauthenticated servers.
            foreach (X509ChainStatus chainStatus in chain.ChainStatus)
            {
                // The status entries are logged only. They do not change the result, which is
                // false for every path that reaches this loop.
                log.Info(mLogTag, " Chain Status Element: ", chainStatus.StatusInformation);
            }

            return false;
        }

        /// <summary>
        /// Starts one asynchronous read of up to RECV_BUFFER_SIZE bytes into mRecvBuffer, completed
        /// by the base class's OnReceive. Nothing is read when the connection is disposed or has no
        /// stream.
        /// </summary>
        protected override void BeginReceiveInternal()
        {
            if (mIsDisposed || mSslStream == null)
            {
                log.Warn(mLogTag, " BeginReceiveInternal:: Is Disposed - ", mIsDisposed, " or mSslStream is null - ", mSslStream);
                return;
            }

            // IsReceiving is set before BeginRead so the flag covers the pending read.
            // OnReceiveInternal clears it.
            IsReceiving = true;

            try
            {
                mSslStream.BeginRead(mRecvBuffer, 0, RECV_BUFFER_SIZE, new AsyncCallback(OnReceive), null);
            }
            catch (Exception e)
            {
                log.Error(mLogTag, " BeginReceiveInternal::Exception: ", e.Message);
                // A synchronous failure of BeginRead goes to the base error path instead of
                // leaving a read that will never complete.
                OnError(e);
            }
        }

        /// <summary>
        /// Returns the byte count from EndRead, which is 0 at end of stream, or -1 when the stream
        /// was already closed or EndRead threw. Exceptions are logged and not rethrown.
        /// </summary>
        protected override int OnReceiveInternal(IAsyncResult ar)
        {
            IsReceiving = false;

            int lBytesRecieved = -1;
            try
            {
                // Holding the lock stops InternalDispose from closing the stream between the null
                // test and EndRead.
                lock (mSendLock)
                {
                    if (mSslStream != null)
                        lBytesRecieved = mSslStream.EndRead(ar);
                }
            }
            catch (SocketException e)
            {
                log.Error(mLogTag, " OnReceiveInternal::SocketException on SSLStream EndRead:", e.Message);
            }
            catch (System.IO.IOException e)
            {
                log.Error(mLogTag, " OnReceiveInternal::IOException on SSLStream EndRead:", e.Message);
            }
            catch (InvalidOperationException e)
            {
                log.Error(mLogTag, " OnReceiveInternal::InvalidOperation on SSLStream EndRead:", e.Message);
            }
            catch (Exception e)
            {
                log.Error(mLogTag, " mSocket connected - ", mSocket.Connected);
                log.Error(mLogTag, " OnReceiveInternal:: exception: ", e.Message);
            }

            return lBytesRecieved;
        }

        protected override void InternalSend(SendRequest head)
        {
            if (mIsDisposed)
            {
                return;
            }

            // Stored for OnSendInternal, which reports this count as the result of the write.
            mSentBytes = head.Count;

            // The write completes in the base class's OnSend, and mNetworkStream is passed as its
            // state object.
            if (mSslStream != null)
                mSslStream.BeginWrite(head.Buffer, head.Offset, head.Count, new AsyncCallback(OnSend), mNetworkStream);
            else
                log.Error(mLogTag, " InternalSend:: ConnectionAsyncEncrpted Error", "socket - ", mSslStream, " is not connected");
        }

        /// <summary>
        /// Completes the pending write and flushes it under mSendLock. It returns mSentBytes in
        /// every case, including disposal, a missing or unwritable stream, or an exception, which
        /// is only logged.
        /// </summary>
        protected override int OnSendInternal(IAsyncResult result)
        {
            if (mIsDisposed)
            {
                return mSentBytes;
            }

            if (mSslStream == null || !mSslStream.CanWrite)
            {
                log.Error(mLogTag, " OnSendInternal::SSLStream isn't ready. sslstream = ", mSslStream, "\n", Environment.StackTrace);
                return mSentBytes;
            }

            try
            {
                lock (mSendLock)
                {
                    mSslStream.EndWrite(result);
                    mSslStream.Flush();
                }
            }
            catch (SocketException e)
            {
                log.Error(mLogTag, " OnSendInternal::SocketException on SSLStream EndWrite: ", e.Message);
            }
            catch (System.IO.IOException e)
            {
                log.Error(mLogTag, " OnSendInternal::IOException ", (e.InnerException ?? e).Message);
            }
            catch (Exception e)
            {
                log.Error(mLogTag, " OnSendInternal::Exception ", e.Message);
            }
            return mSentBytes;
        }

        /// <summary>
        /// Sets mHasTimedOut and then maps the timer phase to an outcome. Expiry during Connection
        /// or Authentication is a connect failure, and any other type is reported remotely and
        /// passed to OnError with no exception.
        /// </summary>
        protected override void OnAsyncTimedOut(System.Object sender, System.Timers.ElapsedEventArgs args)
        {
            log.Error(mLogTag, " OnAsyncTimedOut: ", mTimerType);
            mHasTimedOut = true;

            if (mTimerType == TimerType.Connection)
            {
                OnConnectFailed();
            }
            else if (mTimerType == TimerType.Authentication)
            {
                OnConnectFailed();
            }
            else
            {
                log.Remote("Invalid Timeout Type", "ConnectionAsync::OnAsyncTimeout timer type not handled: ", mTimerType);
                OnError(null);
            }
        }
    }
}
