/*
 * Renders each envelope kind from the shipped Templates folder for protocol versions 1.1 to 1.3
 * and parses the result as XML. The checks cover expected elements, optional parts being left out,
 * and no leftover "{" placeholders.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace Allabex.Smev3Consumer.Addin.Tests
{
	public class TemplatesTests
	{
		private const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";

		/// <summary>
		/// Templates are read from the test's base folder and use the SOAP 1.1 envelope namespace.
		/// </summary>
		private static Templates For(string version) => new Templates(Path.Combine(Host.BaseDir, "Templates"), version, Soap);

		private static XmlDocument Parse(string xml)
		{
			var doc = new XmlDocument();
			doc.LoadXml(xml);
			return doc;
		}

		[Theory]
		[InlineData("1.1")]
		[InlineData("1.2")]
		[InlineData("1.3")]
		public void EnvelopesOfEachVersionAreWellFormed(string version)
		{
			var templates = For(version);
			var refs = new List<RefAttachmentHeader> { new RefAttachmentHeader { FileUuid = "u1", FileHash = "aGFzaA==", FileMime = "text/plain", FileSign = "c2ln" } };
			var atts = new List<AttachmentHeader> { new AttachmentHeader { FileName = "a.txt", ContentId = "a.txt", MimeType = "text/plain", SignaturePkcs7 = "c2ln" } };

			// Every optional part is filled in: reference ID, personal signature, test flag, one
			// attachment of each kind, routing and node.
			var full = Parse(templates.SendRequestRequest("id-1", "ref-1", "<r:Request xmlns:r=\"urn:t\"/>", "<p/>", true, refs, atts, "<ns2:DynamicRouting/>", "node-1"));
			// The request element is the first grandchild of the envelope root.
			Assert.Equal("SendRequestRequest", full.DocumentElement.FirstChild.FirstChild.LocalName);
			foreach (var name in new[] { "MessageID", "ReferenceMessageID", "NodeID", "MessagePrimaryContent", "PersonalSignature", "TestMessage", "RefAttachmentHeader", "AttachmentHeader", "AttachmentContent", "CallerInformationSystemSignature" })
				Assert.True(full.SelectSingleNode($"//*[local-name()='{name}']") != null, name);
			// RoutingInformation is present in version 1.3 only.
			Assert.Equal(version == "1.3", full.SelectSingleNode("//*[local-name()='RoutingInformation']") != null);
			Assert.DoesNotContain("{", full.OuterXml);

			// Nulls, false and empty lists must drop the test flag and both attachment lists.
			var plain = Parse(templates.SendRequestRequest("id-2", null, "<r:Request xmlns:r=\"urn:t\"/>", null, false, new List<RefAttachmentHeader>(), new List<AttachmentHeader>(), null));
			Assert.Null(plain.SelectSingleNode("//*[local-name()='TestMessage' or local-name()='RefAttachmentHeaderList' or local-name()='AttachmentContentList']"));
			Assert.DoesNotContain("{", plain.OuterXml);

			// GetResponseRequest leaves {UNP_ID} unfilled, so it is blanked before parsing. The
			// array gives the namespace and the root name, whereas "ALL" yields no NamespaceURI
			// filter.
			var get = Parse(templates.GetResponseRequest("2026-01-01T00:00:00Z", new[] { "urn:t", "Request" }, "node-1").Replace("{UNP_ID}", ""));
			Assert.Equal("urn:t", get.SelectSingleNode("//*[local-name()='NamespaceURI']").InnerText);
			Assert.Equal("node-1", get.SelectSingleNode("//*[local-name()='NodeID']").InnerText);
			Assert.Null(Parse(templates.GetResponseRequest("t", new[] { "ALL" }).Replace("{UNP_ID}", "")).SelectSingleNode("//*[local-name()='NamespaceURI']"));

			Assert.Equal("m-1", Parse(templates.AckRequest(true, "m-1")).SelectSingleNode("//*[local-name()='AckTargetMessage']").InnerText);
			// faultstring has no namespace, so a plain XPath finds it.
			Assert.Equal("oops", Parse(templates.FaultResponse("KS-1", "oops")).SelectSingleNode("//faultstring").InnerText);
		}
	}
}
