/*
 * Element and attribute names for the signature envelope: the Document wrapper with its stan
 * attribute, the Object holding the content, and the SignatureProperties timestamp block with
 * randomstamp, date and time.
 */
namespace GK_LANNORENSigner
{
	class DSIGConstants
	{
		public const string XmlDsigPrefix = "dsig";

		public const string XmlTagDocument = "Document";
		public const string XmlTagObject = "Object";
		public const string XmlTagSignatureProperties = "SignatureProperties";
		public const string XmlTagSignatureProperty = "SignatureProperty";
		public const string XmlTagRandomstamp = "randomstamp";
		public const string XmlTagDate = "date";
		public const string XmlTagTime = "time";

		public const string XmlAttributeId = "Id";
		public const string XmlAttributeStan = "stan";
		public const string XmlAttributeTarget = "Target";
	}
}
