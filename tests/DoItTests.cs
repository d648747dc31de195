using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using GK_LANNORENSigner;
using Xunit;

public class DoItTests
{
	static readonly int stubPort = startStub();
	static readonly string keyFile = makeKeyFile();
	static readonly string requestFile = Path.Combine( AppContext.BaseDirectory, "request.xml" );

	static int startStub() {
		TcpListener listener = new TcpListener( IPAddress.Loopback, 0 );
		listener.Start();
		new Thread( () => QuickPayServer.Server.Serve( listener ) ) { IsBackground = true }.Start();
		return ( (IPEndPoint) listener.LocalEndpoint ).Port;
	}

	static string makeKeyFile() {
		string path = Path.GetTempFileName();
		File.WriteAllBytes( path, SignerTests.makeCertificate( "CN=Test Client" ).Export( X509ContentType.Pfx, "secret" ) );
		return path;
	}

	static int freePort() {
		TcpListener listener = new TcpListener( IPAddress.Loopback, 0 );
		listener.Start();
		int port = ( (IPEndPoint) listener.LocalEndpoint ).Port;
		listener.Stop();
		return port;
	}

	static TELRETIX_LANNORENSigner signer( string request, string password, int port ) {
		TELRETIX_LANNORENSigner signer = new TELRETIX_LANNORENSigner();
		signer.inxmlname = request;
		signer.keyfilename = keyFile;
		signer.pas = password;
		signer.host = "127.0.0.1";
		signer.port = port;
		return signer;
	}

	[Fact]
	public void GoodRequestGetsStubsAnswer() {
		TELRETIX_LANNORENSigner good = signer( requestFile, "secret", stubPort );

		Assert.Equal( 0, good.DoIt() );
		Assert.Contains( "CN=Test Client", good.errmes );
	}

	[Fact]
	public void FailuresReturnOwnCodes() {
		Assert.Equal( 1, signer( "missing.xml", "secret", stubPort ).DoIt() );
		Assert.Equal( 2, signer( requestFile, "wrong", stubPort ).DoIt() );
		Assert.Equal( 5, signer( requestFile, "secret", freePort() ).DoIt() );
	}
}
