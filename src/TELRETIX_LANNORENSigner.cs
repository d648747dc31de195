/*
 * Runs one signed request and response exchange. It loads a request XML file and a
 * password-protected certificate file, signs the request in detached form, sends it over TLS using
 * the same certificate as the client certificate, then verifies and parses the reply. The public
 * fields must be set before DoIt is called. DoIt returns 1 to 9 for local failures, or else the
 * status code read from the reply, and leaves a matching text in errmes.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Security.Cryptography;

namespace GK_LANNORENSigner
{
	public class TELRETIX_LANNORENSigner
	{

		public int port;
		public int kolpop;
		public String host;
		public String inxmlname;
		public String keyfilename;
		public String pas;
		/// <summary>
		/// Every return path of DoIt sets this: either a fixed text for a local failure or the
		/// reply's Status/Message text.
		/// </summary>
		public String errmes;
        public int DoIt()
        {
            XmlElement inxml = loadXmlDocument(inxmlname);
            if (inxml == null)
            {
                errmes = "Ошибка загрузки xml-файла с запросом";
                return 1;
            }
            X509Certificate2 keypair = loadCert(keyfilename, pas);
            if (keypair == null)
            {
                errmes = "Ошибка загрузки файла с подписью";
                return 2;
            }
            XmlElement signedXml = sign(inxml, keypair);
            if (signedXml == null)
            {
                errmes = "Ошибка наложения подписи на запрос";
                return 3;
            }
            byte[] msg = getUTF8Bytes(signedXml);
            if (msg == null)
            {
                errmes = "Ошибка getUTF8Bytes";
                return 4;
            }
            // The key file is loaded a second time inside transfer, where it supplies the TLS
            // client certificate.
            byte[] responseBytes = transfer(msg, host, port, keyfilename, pas);
            if (responseBytes == null)
            {
                errmes = "Ошибка transfer";
                return 5;
            }
            XmlElement response = loadXmlDocument(responseBytes);
            if (response == null)
            {
                errmes = "Ошибка загрузки файла-ответа";
                return 6;
            }
            XmlElement[] obj = null;
            X509Certificate cert;
            string[] unresolvedObjects;
            try
            {
                if (!DSEVerifier.verifySignature(response, out cert, out obj, out unresolvedObjects))
                {
                    errmes = "Ошибка в подписи файла-ответа";
                    return 7;
                }
                if (obj.Length > 0)
                {
                    // The first resolved reference is replaced by its first child element, so the
                    // content inside the referenced wrapper is what gets parsed. It becomes null
                    // if the wrapper has no child element, and the check below turns that into
                    // code 9.
                    obj[0] = (XmlElement)obj[0].SelectSingleNode("*");
                }
            }
            catch (GK_LANNORENSigner.SignatureNotFoundException)
            {
                // An unsigned reply is accepted, and the whole response element is treated as the
                // content.
                obj = new XmlElement[] { response };
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                errmes = "Ошибка при разборе подписи файла-ответа";
                return 8;
            }
            // Length 0 means no reference resolved to an element.
            if (obj.Length == 0 || obj[0] == null)
            {
                    errmes = "Отсутствует подпись на файле-ответе";
                    return 9;
            }
            try
            {
                XmlDocument xdoc = new XmlDocument();
                // InnerXml drops the content element's own tags, so its single child becomes the
                // new root, and the paths below expect that root to be QuickPayABS. More than one
                // top-level child makes LoadXml throw, which returns 6.
                xdoc.LoadXml(obj[0].InnerXml);
                XmlNode node = xdoc.SelectSingleNode("QuickPayABS/Operation/AnsConfirmation/Status/Code");
                // A missing Code or Message node throws NullReferenceException, and non-numeric
                // text throws FormatException. Both land in the catch and return 6.
                int code = Convert.ToInt32(node.InnerText);

                node = xdoc.SelectSingleNode("QuickPayABS/Operation/AnsConfirmation/Status/Message");
                errmes = node.InnerText;
                return code;
            }
            catch (Exception)
            {
                errmes = "Ошибка загрузки файла-ответа";
                return 6;
            }
        }

        /// <summary>
        /// Whitespace nodes are kept so the tree matches the signed bytes, because dropping them
        /// changes the canonical form and breaks digests. Any load or parse error returns null.
        /// </summary>
        private static XmlElement loadXmlDocument(String path)
		{
			try
			{
				XmlDocument messageDocument = new XmlDocument();
				messageDocument.PreserveWhitespace = true;
				messageDocument.Load(path);
				return messageDocument.DocumentElement;
			}
			catch (Exception)
			{
			    return null;
			}
		}

        private static XmlElement loadXmlDocument(byte[] bytes)
        {
            try
            {
                XmlDocument messageDocument = new XmlDocument();
                messageDocument.PreserveWhitespace = true;
                messageDocument.Load(new MemoryStream(bytes));
                return messageDocument.DocumentElement;
            }
            catch (Exception)
            {
                return null;
            }
        }

		/// <summary>
		/// The file may hold several certificates, and only the first is used. It must carry a
		/// private key for signing and for TLS. An import error or an empty file returns null.
		/// </summary>
		private static X509Certificate2 loadCert( String path, String pass )
		{
			try
			{
				X509Certificate2Collection kcert = new X509Certificate2Collection();
				kcert.Import( path, pass, X509KeyStorageFlags.DefaultKeySet );

				return kcert.Count > 0 ? kcert[ 0 ] : null;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// XmlWriter.Create without settings writes UTF-8 with a three-byte byte order mark, and
		/// those leading bytes are cut off. Output shorter than three bytes gives a negative array
		/// size, which throws and returns null.
		/// </summary>
		private static byte[] getUTF8Bytes( XmlElement element )
		{
			try
			{

				MemoryStream mem = new MemoryStream( 1024 );
				XmlWriter w = XmlWriter.Create( mem );
				element.WriteTo( w );
				w.Close();
				byte[] d1 = mem.ToArray();
				byte[] d2 = new byte[ d1.Length - 3 ];
				Array.Copy( d1, 3, d2, 0, d1.Length - 3 );
				return d2;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Appends the header, the raw bytes and then the footer. The header and footer are encoded
		/// as windows-1251, and errors are silently ignored.
		/// </summary>
		private static void writeTrace( String filename, String header, byte[] trace, String footer )
		{
			FileStream stream = null;
			try
			{

				stream = new FileStream( filename, FileMode.Append );
				Encoding enc = Encoding.GetEncoding( "windows-1251" );
				byte[] bytes = enc.GetBytes( header );
				stream.Write( bytes, 0, bytes.Length );
				stream.Write( trace, 0, trace.Length );
				bytes = enc.GetBytes( footer );
				stream.Write( bytes, 0, bytes.Length );
			}
			catch (Exception)
			{
			}
			finally
			{
				if( stream != null )
					stream.Close();
			}
		}

		/// <summary>
		/// Creates or overwrites the file, and returns false if opening or writing throws.
		/// </summary>
		private static bool writeToFile( String filename, byte[] bytes )
		{
			FileStream stream = null;
			try
			{
				stream = new FileStream( filename, FileMode.Create );
				stream.Write( bytes, 0, bytes.Length );
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{
				if( stream != null )
					stream.Close();
			}
			return true;
		}

        /// <summary>
        /// A certificate without a private key makes createSignedXml throw, which returns null here
        /// and code 3 from DoIt.
        /// </summary>
        private static XmlElement sign(XmlElement doc, X509Certificate2 cert)
        {
            try
            {
                // Creating signed XML container
                return DSESigner.signDetached(doc, cert.PrivateKey, cert);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static byte[] transfer(byte[] request, String hst, int prt, String keyfile, String psw)
        {

            byte[] result = null;
            TcpClient sp = new TcpClient();
            Stream stream = null;
            // The timeout is in seconds: 120 becomes 120000 ms, applied to each single read or
            // write call, not to the whole exchange.
            int timeout = 120;
            try
            {
                sp.Connect(hst, prt);
                stream = initProtocol(sp, "tcp", keyfile, psw);
                if (stream == null)
                {
                    return null;
                }

                stream.WriteTimeout = timeout * 1000;
                stream.ReadTimeout = timeout * 1000;

                stream.Write(request, 0, request.Length);
                // CR LF is sent after the request bytes.
                stream.WriteByte(0x0D);
                stream.WriteByte(0x0A);

                byte[] buf = new byte[1024];
                int bytesRead = 0;
                MemoryStream mem = new MemoryStream(1024);
                // The reply is read until Read returns 0, which happens when the server closes the
                // connection. If the server stays open, a read times out after 120 s, the
                // exception is swallowed, result stays null and DoIt returns 5.
                do
                {
                    bytesRead = stream.Read(buf, 0, buf.Length);
                    mem.Write(buf, 0, bytesRead);
                } while (bytesRead > 0);
                result = mem.ToArray();
            }
            catch (Exception)
            {
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
                if (sp.Connected)
                {
                    sp.Close();
                }
            }
            return result;
        }

		/// <summary>
		/// Only "tcp" wraps the socket in an SslStream, and transfer always passes "tcp". A
		/// certificate load or handshake failure returns null, which transfer turns into a null
		/// reply.
		/// </summary>
		private static Stream initProtocol( TcpClient client, String protocol, String sslcertpath, String sslcertpass ) {
			if( protocol == "tcp" ) {
				X509Certificate2 sslcert = loadCert( sslcertpath, sslcertpass );
				if( sslcert == null ) {
					return null;
				} else {
					SSLHelper sslh = new SSLHelper( sslcert );
					SslStream stream = new SslStream( client.GetStream(), false, new RemoteCertificateValidationCallback( sslh.ValidateServerCertificate ), new LocalCertificateSelectionCallback( sslh.selectCertificate ) );
					try {
						// The server is authenticated against this fixed host name, not the host
						// that was connected to. Acceptance of the server certificate is decided
						// by SSLHelper.ValidateServerCertificate.
						stream.AuthenticateAsClient( "Test Server Certificate" );
					} catch (Exception) {
						return null;
					}
					return stream;
				}
			} else {
				return client.GetStream();
			}
		}

        /// <summary>
        /// Holds the loaded certificate so the SslStream callbacks can reach it. selectCertificate
        /// offers that certificate whatever issuers the server lists.
        /// </summary>
        private class SSLHelper
        {
            private X509Certificate2 cert;

            public SSLHelper(X509Certificate2 cert)
            {
                this.cert = cert;
            }

            public bool ValidateServerCertificate(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
            {
                return true;
            }

            public X509Certificate selectCertificate(object sender, string targetHost, X509CertificateCollection localCertificates, X509Certificate remoteCertificate, string[] acceptableIssuers)
            {
                return cert;
            }
        }

		private static void exit( int code ) {
			System.Environment.Exit( code );
		}
		
	}

}
