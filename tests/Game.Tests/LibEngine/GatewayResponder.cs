/*
 * Stands in for the game gateway on a loopback port that the system picks. It accepts one client
 * and completes a TLS 1.2 server handshake with a self-signed certificate made in the constructor.
 * It then exchanges length-delimited Action messages. Call it in this order: construct, read Port,
 * Accept, then Read and Write. Frame and Encode only build bytes, so they need no connection. Read
 * appends incoming bytes to a shared buffer and returns once a whole message decodes.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using com.belvora.net.proto;
using Lib.Core.Utils;
using ProtoAction = com.belvora.net.proto.Action;

namespace Game.Tests.LibEngine;

/// <summary>
/// Test helper: plays the game's gateway on 127.0.0.1. It takes one TLS connection (a self-signed
/// certificate, as a sandbox gateway has) and reads and writes length-delimited Action messages.
/// </summary>
public sealed class GatewayResponder : IDisposable
{
	/// <summary>
	/// Port 0 asks the system for any free port, and Port reads the real one back after Start.
	/// </summary>
	private readonly TcpListener mListener = new TcpListener(IPAddress.Loopback, 0);
	private readonly X509Certificate2 mCertificate;
	private readonly VCProto mModel = new VCProto();
	private TcpClient mClient;
	private SslStream mStream;
	private MemoryStream mBuffer = new MemoryStream();

	public GatewayResponder()
	{
		using RSA rsa = RSA.Create(2048);
		CertificateRequest request = new CertificateRequest("CN=gateway", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
		using X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
		// Exports the certificate and reloads it as PKCS#12 so it carries its private key in a
		// form SslStream can use as a server certificate. The temporary certificate is disposed
		// when the constructor ends.
		mCertificate = X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
		mListener.Start();
	}

	public int Port { get { return ((IPEndPoint)mListener.LocalEndpoint).Port; } }

	public void Accept()
	{
		mClient = mListener.AcceptTcpClient();
		// With a 5000 ms receive timeout, a Read that waits for data that never comes fails
		// instead of hanging the test.
		mClient.ReceiveTimeout = 5000;
		mStream = new SslStream(mClient.GetStream());
		// No client certificate is asked for and revocation is not checked.
		mStream.AuthenticateAsServer(mCertificate, false, SslProtocols.Tls12, false);
	}

	public ProtoAction Read()
	{
		byte[] chunk = new byte[4096];
		// Each pass first tries to decode from the buffered bytes and only reads from the socket
		// when no complete message is there yet.
		while (true)
		{
			mBuffer.Position = mBuffer.Length;
			ProtoAction action = ProtoBufferUtils.DecodeDelimited<ProtoAction>(mModel, ref mBuffer, false);
			if (action != null) return action;
			int n = mStream.Read(chunk, 0, chunk.Length);
			// A zero-byte read means the client closed the connection, so the caller gets null.
			if (n <= 0) return null;
			mBuffer.Position = mBuffer.Length;
			mBuffer.Write(chunk, 0, n);
		}
	}

	public byte[] Frame(ActionHandler handler, int actionId, byte[] payload, ulong? timestamp = null)
	{
		ProtoAction action = new ProtoAction { handler = handler, actionId = actionId, payload = payload };
		// The timestamp field is set only when one is given, so a frame without it keeps the
		// message default.
		if (timestamp.HasValue) action.timestamp = timestamp.Value;
		using MemoryStream ms = new MemoryStream();
		ProtoBufferUtils.EncodeDelimited(mModel, ms, action);
		return ms.ToArray();
	}

	public byte[] Encode<T>(T payload) where T : class
	{
		return ProtoBufferUtils.Encode(mModel, payload);
	}

	public void Write(byte[] bytes)
	{
		mStream.Write(bytes);
		// Flushes so the bytes leave immediately, which matters when a test times a split write.
		mStream.Flush();
	}

	public void Close()
	{
		mClient?.Close();
	}

	public void Dispose()
	{
		Close();
		// Closes the client before stopping the listener and freeing the certificate.
		mListener.Stop();
		mCertificate.Dispose();
	}
}
