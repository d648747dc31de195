// Stand-in for the bank's payment server, which can't be had here: a TLS server on 127.0.0.1
// with a self-signed certificate made at start. It checks each signed request with DSEVerifier
// and answers with a QuickPayABS status, signed by DSESigner.signEnveloping, built from what it found.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using GK_LANNORENSigner;

namespace QuickPayServer
{
	public class Server
	{
		public static void Main( string[] args ) {
			TcpListener listener = new TcpListener( IPAddress.Loopback, int.Parse( args[ 0 ] ) );
			listener.Start();
			Console.WriteLine( "QuickPay stand-in listening on 127.0.0.1:" + args[ 0 ] );
			Serve( listener );
		}

		public static void Serve( TcpListener listener ) {
			CertificateRequest request = new CertificateRequest( "CN=QuickPay stand-in", RSA.Create( 2048 ), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1 );
			X509Certificate2 cert = request.CreateSelfSigned( DateTimeOffset.Now.AddDays( -1 ), DateTimeOffset.Now.AddYears( 1 ) );
			while( true ) {
				using( TcpClient client = listener.AcceptTcpClient() ) {
					try {
						answer( client, cert );
					} catch( Exception e ) {
						Console.Error.WriteLine( e.Message );
					}
				}
			}
		}

		private static void answer( TcpClient client, X509Certificate2 cert ) {
			using( SslStream stream = new SslStream( client.GetStream(), false, ( sender, certificate, chain, errors ) => true ) ) {
				stream.AuthenticateAsServer( cert, true, false );
				MemoryStream received = new MemoryStream();
				byte[] buf = new byte[ 1024 ];
				int bytesRead;
				do {
					bytesRead = stream.Read( buf, 0, buf.Length );
					received.Write( buf, 0, bytesRead );
				} while( bytesRead > 0 && !endsWithCrLf( received ) );

				int code;
				string message;
				try {
					XmlDocument requestDocument = new XmlDocument();
					requestDocument.PreserveWhitespace = true;
					requestDocument.Load( new MemoryStream( received.ToArray() ) );
					if( DSEVerifier.verifySignature( requestDocument.DocumentElement, out X509Certificate signer, out XmlElement[] objects, out string[] unresolved ) ) {
						code = 0;
						message = "Accepted " + objects.Length + " signed objects from " + signer.Subject;
					} else {
						code = 10;
						message = "Signature does not match, signer " + signer.Subject;
					}
				} catch( Exception e ) {
					code = 11;
					message = e.Message;
				}

				XmlDocument response = new XmlDocument();
				response.LoadXml( "<Response><QuickPayABS><Operation><AnsConfirmation><Status><Code/><Message/></Status></AnsConfirmation></Operation></QuickPayABS></Response>" );
				response.SelectSingleNode( "//Code" ).InnerText = code.ToString();
				response.SelectSingleNode( "//Message" ).InnerText = message;
				XmlElement signed = DSESigner.signEnveloping( response.DocumentElement, cert.GetRSAPrivateKey(), cert );
				stream.Write( Encoding.UTF8.GetBytes( signed.OuterXml ) );
				stream.ShutdownAsync().Wait();
			}
		}

		private static bool endsWithCrLf( MemoryStream received ) {
			byte[] bytes = received.GetBuffer();
			long length = received.Length;
			return length >= 2 && bytes[ length - 2 ] == 0x0D && bytes[ length - 1 ] == 0x0A;
		}
	}
}
