/*
 * Verifies an XMLDSIG signature on a received element. It finds the first Signature element in the
 * element's document, takes the first X.509 certificate from that signature's KeyInfo, checks the
 * signature value with it, and lists which signed references resolve to elements. A missing
 * Signature raises SignatureNotFoundException, a subtype of CryptographicException, so callers can
 * tell unsigned input apart from other signature errors.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System;

namespace GK_LANNORENSigner
{
    public class SignatureNotFoundException : System.Security.Cryptography.CryptographicException
    {
        public SignatureNotFoundException() : base("No signature found") { }
    }

	public class DSEVerifier 
	{

		public static bool verifySignature( XmlElement signed, out X509Certificate cert, out XmlElement[] objects, out string[] unresolvedObjects) {
		    if (signed == null)
		    {
		        throw new System.Security.Cryptography.CryptographicException("Nothing to verify");
		    }

			// The leading // searches the whole owner document, not only the subtree under signed,
			// and only the first match is verified.
			XmlNodeList signatureNodes = signed.SelectNodes( "//*[local-name()='Signature']" );
			if( signatureNodes.Count == 0 ) {
				throw new SignatureNotFoundException();
			}

			SignedXml verificationPlugin = new SignedXml();
			verificationPlugin.LoadXml( (XmlElement) signatureNodes[ 0 ] );

			cert = null;

			foreach( KeyInfoClause clause in verificationPlugin.KeyInfo )
			{
				if( clause is KeyInfoX509Data ) {
					KeyInfoX509Data cd = (KeyInfoX509Data) clause;
					cert = (X509Certificate2) cd.Certificates[ 0 ];
					break;
				}
			}

		    if (cert == null)
		    {
                throw new System.Security.Cryptography.CryptographicException("No certificate found.");
		    }

			// Passing true checks only the signature value against the certificate's public key,
			// not the certificate's chain or validity period.
			bool result = verificationPlugin.CheckSignature( (X509Certificate2) cert, true );

			List<XmlElement> objectList = new List<XmlElement>();
			List<string> unresolvedObjectList = new List<string>();
			// A #id reference is looked up by Id in the owner document of signed. Any other URI,
			// or an id that is not found, goes to the unresolved list, and a reference with no Uri
			// is skipped. The CheckSignature result is returned whatever these lookups find.
			foreach( Reference reference in verificationPlugin.SignedInfo.References ) {
				if( reference.Uri != null ) {
					if( reference.Uri.StartsWith( "#" ) ) {
						XmlElement objectElement = verificationPlugin.GetIdElement( signed.OwnerDocument, reference.Uri.Substring( 1 ) );
						if( objectElement != null ) {
							objectList.Add( objectElement );
						} else {
							unresolvedObjectList.Add( reference.Uri );
						}
					} else {
						unresolvedObjectList.Add( reference.Uri );
					}
				}
			}
			objects = objectList.ToArray();
			unresolvedObjects = unresolvedObjectList.ToArray();

			return result;
		}

	}
}
