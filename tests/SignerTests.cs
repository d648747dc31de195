/*
 * Round-trips DSESigner and DSEVerifier with a self-signed RSA certificate. Both detached and
 * enveloping signatures should verify and return the signer's certificate and the signed objects.
 * Tampering with signed content must make verification return false rather than throw. A missing
 * signature, a missing KeyInfo, a null element or a null key must each throw.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using GK_LANNORENSigner;
using Xunit;

public class SignerTests
{
	static readonly X509Certificate2 signer = makeCertificate( "CN=Test Signer" );

	/// <summary>
	/// The certificate is valid from a day ago to a day ahead, so a small clock difference cannot
	/// put NotBefore in the future. It is internal because DoItTests reuses it for the client and
	/// test-server certificates.
	/// </summary>
	internal static X509Certificate2 makeCertificate( string subject ) {
		CertificateRequest request = new CertificateRequest( subject, RSA.Create( 2048 ), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1 );
		return request.CreateSelfSigned( DateTimeOffset.Now.AddDays( -1 ), DateTimeOffset.Now.AddDays( 1 ) );
	}

	static XmlElement request() {
		XmlDocument document = new XmlDocument();
		document.LoadXml( "<QuickPayABS><Operation>pay</Operation></QuickPayABS>" );
		return document.DocumentElement;
	}

	[Fact]
	public void DetachedSignatureVerifies() {
		XmlElement signed = DSESigner.signDetached( request(), signer.GetRSAPrivateKey(), signer );

		Assert.True( DSEVerifier.verifySignature( signed, out X509Certificate cert, out XmlElement[] objects, out string[] unresolved ) );
		Assert.Equal( signer.RawData, cert.GetRawCertData() );
		// A detached signature yields two objects in order: Ref0 wraps the signed QuickPayABS
		// element and Ref1 wraps the SignatureProperties.
		Assert.Equal( new[] { "Ref0", "Ref1" }, Array.ConvertAll( objects, o => o.GetAttribute( "Id" ) ) );
		Assert.Equal( "QuickPayABS", objects[ 0 ].FirstChild.Name );
		Assert.Equal( "SignatureProperties", objects[ 1 ].FirstChild.Name );
		Assert.Empty( unresolved );
	}

	[Fact]
	public void ChangedSignedElementDoesNotVerify() {
		XmlElement signed = DSESigner.signDetached( request(), signer.GetRSAPrivateKey(), signer );
		// The text is changed after signing, so the digest no longer matches and verification
		// should return false rather than throw.
		signed.SelectSingleNode( "//Operation" ).InnerText = "refund";

		Assert.False( DSEVerifier.verifySignature( signed, out _, out _, out _ ) );
	}

	[Fact]
	public void EnvelopingSignatureVerifiesWithObjectsInsideSignature() {
		XmlElement signed = DSESigner.signEnveloping( request(), signer.GetRSAPrivateKey(), signer );

		Assert.True( DSEVerifier.verifySignature( signed, out _, out XmlElement[] objects, out string[] unresolved ) );
		Assert.Equal( 2, objects.Length );
		// In the enveloping form, both signed objects sit directly inside the Signature element.
		Assert.All( objects, o => Assert.Equal( "Signature", o.ParentNode.LocalName ) );
		Assert.Equal( "QuickPayABS", objects[ 0 ].FirstChild.Name );
		Assert.Empty( unresolved );
	}

	[Fact]
	public void VerifyingWithoutSignatureOrCertificateThrows() {
		Assert.Throws<SignatureNotFoundException>( () => DSEVerifier.verifySignature( request(), out _, out _, out _ ) );

		XmlElement signed = DSESigner.signDetached( request(), signer.GetRSAPrivateKey(), signer );
		// The element is matched by local name so the lookup works whatever namespace the
		// signature uses.
		XmlNode keyInfo = signed.SelectSingleNode( "//*[local-name()='KeyInfo']" );
		keyInfo.ParentNode.RemoveChild( keyInfo );
		CryptographicException e = Assert.Throws<CryptographicException>( () => DSEVerifier.verifySignature( signed, out _, out _, out _ ) );
		Assert.Equal( "No certificate found.", e.Message );
	}

	[Fact]
	public void SigningNothingOrWithoutKeyThrows() {
		Assert.Throws<CryptographicException>( () => DSESigner.signDetached( null, signer.GetRSAPrivateKey(), signer ) );
		Assert.Throws<CryptographicException>( () => DSESigner.signEnveloping( request(), null, signer ) );
	}
}
