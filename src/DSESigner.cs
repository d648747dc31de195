using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace GK_LANNORENSigner
{
	/// <summary>
	/// Builds and checks the signature document that wraps a payload in an Object with Id "Ref0",
	/// next to a SignatureProperties object with Id "Ref1".
	/// </summary>
	public class DSESigner
	{

		/// <summary>
		/// Create XML of SignatureProperties (unstructure like original java version)
		/// </summary>
		/// <param name="xmlDocument">XmlDocument - ONLY for CreateElement method sake, no modifications would takes </param>
		/// <returns>SignatureProperties as XMLNodeList</returns>
		internal static XmlNodeList createSignatureProperties( XmlDocument xmlDocument ) {
			// The nodes are created through the document but never attached to it. The result is
			// meant to be the Data of a DataObject.
			XmlElement signatureProperties = xmlDocument.CreateElement(  DSIGConstants.XmlTagSignatureProperties );

			/* Timestamp*/
			XmlElement signatureProperty = xmlDocument.CreateElement( DSIGConstants.XmlTagSignatureProperty );
			signatureProperties.AppendChild( signatureProperty );
			signatureProperty.SetAttribute( DSIGConstants.XmlAttributeTarget, "Timestamp" );
			// Random stamp
			XmlElement randomStamp = xmlDocument.CreateElement( DSIGConstants.XmlTagRandomstamp );
			signatureProperty.AppendChild( randomStamp );
			// 16 random bytes give a 24-character Base64 value, so two signatures made in the same
			// millisecond still differ.
			RandomNumberGenerator random = RandomNumberGenerator.Create();
			byte[] rdByte = new byte[ 16 ];
			random.GetBytes( rdByte );
			randomStamp.InnerText = Convert.ToBase64String( rdByte );
			// time stamp
			DateTime dateTime = DateTime.Now;
			XmlElement dateElement = xmlDocument.CreateElement( DSIGConstants.XmlTagDate );
			signatureProperty.AppendChild( dateElement );
			// This is local time with no zone offset. Date and time are written as separate
			// elements.
			dateElement.InnerText = dateTime.ToString( "yyyy-MM-dd" ); // формат даты
			XmlElement timeElement = xmlDocument.CreateElement( DSIGConstants.XmlTagTime );
			signatureProperty.AppendChild( timeElement );
			// A colon, not a dot, comes before the milliseconds, e.g. "14:05:09:123".
			timeElement.InnerText = dateTime.ToString( "HH:mm:ss:fff" ); // milliseconds also
			/* /Timestamp*/

			return signatureProperties.SelectNodes( "." );
		}


		/// <summary>
		/// Создание объекта класса, обеспечивающего соблюдение стандарта XMLDSIG
		/// </summary>
		internal static SignedXml createSignedXml( XmlDocument xmlDocument, AsymmetricAlgorithm privateKey, X509Certificate2 certificate ) {
		    // Both arguments are checked before anything is built, so a null input never yields a
		    // half-configured SignedXml.
		    if (privateKey == null)
		    {
		        throw new System.Security.Cryptography.CryptographicException("Private key is NULL");
		    }
		    if (certificate == null)
		    {
		        throw new System.Security.Cryptography.CryptographicException("Certificate is NULL");
		    }

			// Create a SignedXml object.
			SignedXml signedXml = new SignedXml( xmlDocument ); 
			// Add the key to the SignedXml document.
			signedXml.SigningKey = privateKey; 
			// Create a new KeyInfo object

			// Load the certificate into a KeyInfoX509Data object and add it to the KeyInfo object.
			KeyInfo keyInfo = new KeyInfo(); 
			KeyInfoX509Data keyInfoX509Data = new KeyInfoX509Data();
			// The certificate itself goes into KeyInfo. DSEVerifier reads the first certificate of
			// the first X509Data clause to check against.
			keyInfoX509Data.AddSubjectName( certificate.Subject );
			keyInfoX509Data.AddCertificate( certificate );
			keyInfo.AddClause( keyInfoX509Data );
			signedXml.KeyInfo = keyInfo;
			// This must match the with-comments transform used in createReference.
			signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigC14NWithCommentsTransformUrl;

			return signedXml;
		}

		internal static Reference createReference( string uri ) {
			Reference reference = new Reference();
			// Every reference is canonicalized with comments, so comments inside signed content
			// are covered by the digest.
			reference.AddTransform(new XmlDsigC14NWithCommentsTransform());
			reference.Uri = uri;
			return reference;
		}

		internal static Reference createReference( XmlElement elementObject ) {
		    // A "#id" reference is resolved through this attribute, so an element without it
		    // cannot be referenced.
		    if (!elementObject.HasAttribute(DSIGConstants.XmlAttributeId))
		    {
		        throw new System.Security.Cryptography.CryptographicException("No id attribute in referenced element");
		    }
		    return createReference("#" + elementObject.GetAttribute(DSIGConstants.XmlAttributeId));
		}

		internal static Reference createReference( DataObject dataObject ) {
            // An Id of null or "" would produce an unresolvable "#" reference.
            if (dataObject.Id == null || dataObject.Id.Equals(""))
		    {
                throw new System.Security.Cryptography.CryptographicException("No id in data object");
		    }

		    return createReference("#" + dataObject.Id);
		}

		/// <summary>
		/// Метод для создания подписи
		/// </summary>
		/// <name>signDetached</name>
		/// <param name="toSign">XmlElement - подписываемый объект</param>
		/// <param name="privateKey">AsymmetricAlgorithm - приватный ключ подписывающего</param>
		/// <param name="certificate">X509Certificare2 - сертификат подписывающего</param>
		/// <returns>Xml-документ подписи</returns>
		public static XmlElement signDetached( XmlElement toSign, AsymmetricAlgorithm privateKey, X509Certificate2 certificate ) {
		    if (toSign == null)
		    {
		        throw new System.Security.Cryptography.CryptographicException("Nothing to sign");
		    }

			// A new document is used, and toSign is copied into it by ImportNode, so the caller's
			// element is not modified.
			XmlDocument signatureDocument = new XmlDocument();

			// XmlTagDocument element creation
			XmlElement documentElement = signatureDocument.CreateElement( DSIGConstants.XmlTagDocument );
			signatureDocument.AppendChild( documentElement );
			// /XmlTagDocument element creation

			// XmlTagDocument attrubute creation
			documentElement.SetAttribute( DSIGConstants.XmlAttributeStan, DateTime.Now.Ticks.ToString() );
			// /XmlTagDocument attrubute creation

			// XmlTagObject element creation
			XmlElement objectElement = signatureDocument.CreateElement( DSIGConstants.XmlTagObject, SignedXml.XmlDsigNamespaceUrl );
			// "Ref0" and "Ref1" must stay distinct. Each reference is looked up by Id inside this
			// document.
			objectElement.SetAttribute( DSIGConstants.XmlAttributeId, "Ref0" );
			// The Object element must be in the document before ComputeSignature, or "#Ref0"
			// cannot be resolved.
			documentElement.AppendChild( objectElement );
			// /XmlTagObject element creation

			// XMLнужных
			objectElement.AppendChild( signatureDocument.ImportNode( toSign, true ) );
			// /XML нужных

			// Signature properties creation
			DataObject properties = new DataObject();
			properties.Data = createSignatureProperties( signatureDocument );
			properties.Id = "Ref1";
			// /Signature properties creation

			// Signature structure
			SignedXml signatureXML = createSignedXml( signatureDocument, privateKey, certificate );

			// Additional XMLDSIG stuff
			signatureXML.AddObject( properties );
			// /Additional XMLDSIG stuff

			// adding references to signature
			signatureXML.AddReference( createReference( objectElement ) );
			// Reference order here is the order in SignedInfo: payload first, properties second.
			signatureXML.AddReference( createReference( properties ) );
			// /adding references to signature

			signatureXML.ComputeSignature();
			// XMLDSIG signature
			XmlElement signatureElement = signatureXML.GetXml();
			// /XMLDSIG signature

			documentElement.AppendChild( signatureElement );
			// Result: Document(stan) holding the Object with the payload, then the Signature,
			// which carries the properties object.
			return documentElement;
		}

		public static XmlElement signEnveloping( XmlElement toSign, AsymmetricAlgorithm privateKey, X509Certificate2 certificate ) {
		    if (toSign == null)
		    {
		        throw new System.Security.Cryptography.CryptographicException("Nothing to sign");
		    }

			XmlDocument signatureDocument = new XmlDocument();

			// document element creation
			XmlElement documentElement = signatureDocument.CreateElement( DSIGConstants.XmlTagDocument );
			signatureDocument.AppendChild( documentElement );
			// /document element creation

			// document attrubute creation
			documentElement.SetAttribute( DSIGConstants.XmlAttributeStan, DateTime.Now.Ticks.ToString() );
			// /document attrubute creation

			// Object data creation
			DataObject objectData = new DataObject();
			// Here the payload becomes a DataObject, so it ends up inside the Signature element
			// instead of beside it.
			objectData.Data = signatureDocument.ImportNode(toSign,true).SelectNodes(".");
			objectData.Id = "Ref0";
			// /Object data creation

			// Signature properties creation
			DataObject properties = new DataObject();
			properties.Data = createSignatureProperties( signatureDocument );
			properties.Id = "Ref1";
			// /Signature properties creation

			// Signature structure
			SignedXml signatureXML = createSignedXml( signatureDocument, privateKey, certificate );
			// /Signature structure

			// Additional XMLDSIG stuff
			signatureXML.AddObject( objectData );
			signatureXML.AddObject( properties );
			// /Additional XMLDSIG stuff

			// adding references to signature
			signatureXML.AddReference( createReference( objectData ) );
			signatureXML.AddReference( createReference( properties ) );
			// /adding references to signature

			signatureXML.ComputeSignature();

			// XMLDSIG signature
			XmlElement signatureElement = signatureXML.GetXml();
			// /XMLDSIG signature

			documentElement.AppendChild( signatureElement );
			return documentElement;
		}

	}
}
