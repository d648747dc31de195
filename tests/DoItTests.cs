using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using GK_LANNORENSigner;
using Xunit;

public class DoItTests
{
	static readonly int stubPort = listen( QuickPayServer.Server.Serve );
	static readonly string keyFile = makeKeyFile();
	static readonly string requestFile = Path.Combine( AppContext.BaseDirectory, "request.xml" );

	/// <summary>
	/// Port 0 lets the OS pick a free port. The listener is started before the thread, so
	/// connections queue even if serve has not yet called Accept, and the chosen port can be read
	/// at once.
	/// </summary>
	static int listen( Action<TcpListener> serve ) {
		TcpListener listener = new TcpListener( IPAddress.Loopback, 0 );
		listener.Start();
		new Thread( () => serve( listener ) ) { IsBackground = true }.Start();
		return ( (IPEndPoint) listener.LocalEndpoint ).Port;
	}

	/// <summary>
	/// Stands in for a server whose reply is unsigned: it accepts a single connection and writes
	/// the fixed answer without checking the request.
	/// </summary>
	static void answerOnce( TcpListener listener, string answer ) {
		using( TcpClient client = listener.AcceptTcpClient() )
		using( SslStream stream = new SslStream( client.GetStream() ) ) {
			stream.AuthenticateAsServer( SignerTests.makeCertificate( "CN=Test Server" ) );
			for( int last = 0, b; ( b = stream.ReadByte() ) >= 0 && !( last == 0x0D && b == 0x0A ); last = b ) { }
			stream.Write( Encoding.UTF8.GetBytes( answer ) );
			stream.ShutdownAsync().Wait();
		}
	}

	static string makeKeyFile() {
		string path = Path.GetTempFileName();
		// The PFX password is "secret", which is what the tests pass as pas; passing "wrong" is
		// expected to give code 2.
		File.WriteAllBytes( path, SignerTests.makeCertificate( "CN=Test Client" ).Export( X509ContentType.Pfx, "secret" ) );
		return path;
	}

	/// <summary>
	/// Opens and closes a listener to get a port that should then refuse connections, which DoIt is
	/// expected to report as code 5.
	/// </summary>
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
		// The reply has no signature at all, and DoIt is expected to return 6 for it.
		Assert.Equal( 6, signer( requestFile, "secret", listen( l => answerOnce( l, "<Response><QuickPayABS/></Response>" ) ) ).DoIt() );
	}
}
