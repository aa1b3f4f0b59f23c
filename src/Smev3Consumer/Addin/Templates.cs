/*
 * Builds SOAP message text by loading XML template files from a per-version directory and
 * replacing brace-delimited placeholders with caller values or with nested fragment templates.
 * Every builder reads through ReadText, which resolves the file under templatesPath/smevVersion
 * and serves it from a cache keyed by full path. The cache rereads a file only when its last-write
 * time changes. SendRequestRequest assembles optional sections from fragment templates and
 * substitutes empty strings when a section is absent. Two regex helpers pull identifiers back out
 * of received XML.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;

namespace Smev3Consumer.Addin
{
    public class Templates
    {
        /// <summary>
        /// Maps a full template path to the UTC write time seen when the file was last read, paired
        /// with the text read then.
        /// </summary>
        private readonly ConcurrentDictionary<string, KeyValuePair<DateTime, string>> m_fileCacheByStamp = new ConcurrentDictionary<string, KeyValuePair<DateTime, string>>();

        private string templatesPath;
        /// <summary>
        /// Used twice: as a directory segment in ReadText and as the {SMEV3_VER} value.
        /// </summary>
        private string smevVersion;
        private string soapNamespace;

        public Templates(string templatesPath, string smevVersion, string soapNamespace)
        {
            this.templatesPath = templatesPath;
            this.smevVersion = smevVersion;
            this.soapNamespace = soapNamespace;
        }

        public string ReadText(string templateName)
        {
            // For example, templatesPath "T", smevVersion "1.2" and name "AckRequest.xml" give
            // T\1.2\AckRequest.xml on Windows.
            var templatePath = Path.Combine(templatesPath, smevVersion, templateName);
            return GetCachedText(templatePath);
        }

        private string GetCachedText(string templatePath) {
            // The stamp is read before the cache check so it can be compared with the stamp stored
            // beside the cached text. A missing file fails at File.ReadAllText.
            var file_info_lastupdate = File.GetLastWriteTimeUtc(templatePath);

            if (!m_fileCacheByStamp.ContainsKey(templatePath))
            {
                // TryAdd keeps an entry another caller stored in the meantime; the lookup below
                // returns whichever entry is stored.
                m_fileCacheByStamp.TryAdd(templatePath, new KeyValuePair<DateTime, string>(file_info_lastupdate, File.ReadAllText(templatePath)));
            }
            else if (!m_fileCacheByStamp[templatePath].Key.Equals(file_info_lastupdate))
            {
                //if file was changed
                m_fileCacheByStamp[templatePath] = new KeyValuePair<DateTime, string>(file_info_lastupdate, File.ReadAllText(templatePath));
            }

            return m_fileCacheByStamp[templatePath].Value;
        }

        /// <summary>
        /// refAttachments and attachments are enumerated, so both must be non-null; empty lists
        /// leave their list sections blank.
        /// </summary>
        public string SendRequestRequest(string messageId, string referenceId, string contentXml, string personalSignature, bool test, List<RefAttachmentHeader> refAttachments, List<AttachmentHeader> attachments, string nodeId = null)
        {
            var xml = ReadText("SendRequestRequest.xml");
            xml = xml.Replace("{SOAP_VER}", soapNamespace);
            xml = xml.Replace("{SMEV3_VER}", smevVersion);
            xml = xml.Replace("{MESSAGE_ID}", messageId);
            xml = xml.Replace("{MESSAGE_PRIMARY_CONTENT}", contentXml);

            // A null, empty or whitespace signature removes the placeholder; otherwise the value
            // fills the {PERSONAL_SIGNATURE} slot inside the PERSONAL_SIGNATURE.xml fragment, and
            // that fragment replaces the main placeholder.
            if (string.IsNullOrWhiteSpace(personalSignature))
            {
                xml = xml.Replace("{PERSONAL_SIGNATURE}", "");
            }
            else
            {
                var personalSignatureTemplate = ReadText("PERSONAL_SIGNATURE.xml");
                personalSignatureTemplate = personalSignatureTemplate.Replace("{PERSONAL_SIGNATURE}", personalSignature);
                xml = xml.Replace("{PERSONAL_SIGNATURE}", personalSignatureTemplate);
            }

            if (test)
            {
                var test_message = ReadText("TEST_MESSAGE.xml");
                xml = xml.Replace("{TEST_MESSAGE}", test_message);
            }
            else
            {
                xml = xml.Replace("{TEST_MESSAGE}", "");
            }

            if (string.IsNullOrWhiteSpace(referenceId))
            {
                xml = xml.Replace("{REFERENCE_MESSAGE_ID}", "");
            }
            else
            {
                var reference_message_id = ReadText("REFERENCE_MESSAGE_ID.xml");
                reference_message_id = reference_message_id.Replace("{REFERENCE_MESSAGE_ID}", referenceId);
                xml = xml.Replace("{REFERENCE_MESSAGE_ID}", reference_message_id);
            }

            // The NodeID element is written inline with the literal st: prefix; a null or empty
            // nodeId removes the placeholder.
            xml = xml.Replace("{NodeID}", (!string.IsNullOrEmpty(nodeId))?("<st:NodeID>" + nodeId + "</st:NodeID>"):"");

            string refAttachmentHeadersStr = "";
            string tempRefHeader;
            // Each entry fills a fresh copy of the fragment, and the copies are concatenated in
            // list order.
            foreach(var header in refAttachments)
            {
                tempRefHeader = ReadText("REF_ATTACHMENT_HEADER.xml");
                tempRefHeader = tempRefHeader.Replace("{FILE_UUID}", header.FileUuid);
                tempRefHeader = tempRefHeader.Replace("{FILE_HASH}", header.FileHash);
                tempRefHeader = tempRefHeader.Replace("{FILE_MIME}", header.FileMime);
                tempRefHeader = tempRefHeader.Replace("{FILE_SIGN}", header.FileSign);

                refAttachmentHeadersStr += tempRefHeader;
            }

            string refAttachmentHeaderListStr = "";
            // The wrapper is loaded only when at least one header was produced; with zero entries
            // {REF_ATTACHMENT_HEADER_LIST} becomes "".
            if(refAttachmentHeadersStr.Length > 0)
            {
                var attachment_header_list = ReadText("REF_ATTACHMENT_HEADER_LIST.xml");
                refAttachmentHeaderListStr = attachment_header_list.Replace("{REF_ATTACHMENT_HEADER_LIST}", refAttachmentHeadersStr);
            };

            xml = xml.Replace("{REF_ATTACHMENT_HEADER_LIST}", refAttachmentHeaderListStr);
            


            string attachmentHeadersStr = "";
            string attachmentContentStr = "";

            string tempHeader;

            string tempContent;
            // Each attachment adds one header and one content fragment, both carrying the same
            // ContentId so the two lists correspond entry for entry.
            foreach(var attachment in attachments)
            {
                tempHeader = ReadText("ATTACHMENT_HEADER.xml");
                tempHeader = tempHeader.Replace("{CONTENT_ID}", attachment.ContentId);
                tempHeader = tempHeader.Replace("{MIME_TYPE}", attachment.MimeType);
                tempHeader = tempHeader.Replace("{CONTENT_SIGN}", attachment.SignaturePkcs7);
                attachmentHeadersStr += tempHeader;

                tempContent = ReadText("ATTACHMENT_CONTENT.xml");
                tempContent = tempContent.Replace("{CONTENT_ID}", attachment.ContentId);
                attachmentContentStr += tempContent;
            }

            string attachmentHeaderListStr = "";
            if (attachmentHeadersStr.Length > 0)
            {
                var attachment_header_list = ReadText("ATTACHMENT_HEADER_LIST.xml");
                attachmentHeaderListStr = attachment_header_list.Replace("{ATTACHMENT_HEADER_LIST}", attachmentHeadersStr);
            };

            xml = xml.Replace("{ATTACHMENT_HEADER_LIST}", attachmentHeaderListStr);

            string attachmentContentListStr = "";
            // As with the header list, the content wrapper is used only when at least one content
            // fragment exists.
            if (attachmentContentStr.Length > 0)
            {
                var attachment_content_list= ReadText("ATTACHMENT_CONTENT_LIST.xml");
                attachmentContentListStr = attachment_content_list.Replace("{ATTACHMENT_CONTENT_LIST}", attachmentContentStr);
            };
            xml = xml.Replace("{ATTACHMENT_CONTENT_LIST}", attachmentContentListStr);
            
            return xml;
        }

        /// <summary>
        /// The selector is used only when it has exactly two entries: [0] is the namespace URI and
        /// [1] the root element local name. Any other length, including zero, drops both elements.
        /// Elements here use the stb: prefix.
        /// </summary>
        public string GetResponseRequest(string timestamp, string[] selector, string nodeId = null)
        {
            var xml = ReadText("GetResponseRequest.xml");
            xml = xml.Replace("{SOAP_VER}", soapNamespace).Replace("{SMEV3_VER}", smevVersion).Replace("{TIMESTAMP}", timestamp);
            if (selector.Length == 2)
            {
                xml = xml.Replace("{NamespaceURI}", "<stb:NamespaceURI>" + selector[0] + "</stb:NamespaceURI>");
                xml = xml.Replace("{RootElementLocalName}", "<stb:RootElementLocalName>" + selector[1] + "</stb:RootElementLocalName>");
            }
            else
            {
                xml = xml.Replace("{NamespaceURI}", "").Replace("{RootElementLocalName}", "");
            }

            xml = xml.Replace("{NodeID}", (!string.IsNullOrEmpty(nodeId)) ? ("<stb:NodeID>" + nodeId + "</stb:NodeID>") : "");

            return xml;
        }

        public string FaultResponse(string code, string description)
        {
            var xml = ReadText("FaultResponse.xml");
            xml = xml.Replace("{SOAP_VER}", soapNamespace);
            xml = xml.Replace("{FAULT_CODE}", code);
            // SecurityElement.Escape turns characters such as < and & into entity references, so
            // description text cannot break the fault markup.
            xml = xml.Replace("{FAULT_STRING}", System.Security.SecurityElement.Escape(description));
            return xml;
        }

        public string AckRequest(bool accepted, string messageId)
        {
            var xml = ReadText("AckRequest.xml");
            xml = xml.Replace("{SOAP_VER}", soapNamespace);
            xml = xml.Replace("{SMEV3_VER}", smevVersion);
            // Writes the lowercase literals true or false.
            xml = xml.Replace("{ACCEPTED}", accepted ? "true" : "false");
            xml = xml.Replace("{MESSAGE_ID}", messageId);
            return xml;
        }

        public string AckResponse()
        {
            var xml = ReadText("AckResponse.xml");
            xml = xml.Replace("{SOAP_VER}", soapNamespace);
            xml = xml.Replace("{SMEV3_VER}", smevVersion);
            return xml;
        }

        public string FindMessageID(string xml)
        {
            // The [<:] class matches the element name with or without a namespace prefix. The
            // first match in the text wins and captures hex digits and hyphens up to the next '<'.
            // For example, "<ns:MessageID>ab-12</ns:MessageID>" yields "ab-12". Returns null when
            // nothing matches.
            Match m = Regex.Match(xml, "[<:]MessageID>([0-9A-Fa-f-]+)<");
            return m.Success ? m.Groups[1].Value : null;
        }

        public string FindOriginalMessageId(string xml) {
            // Same pattern as FindMessageID, but the element name is spelled OriginalMessageId,
            // and the match is case-sensitive.
            Match m = Regex.Match(xml, "[<:]OriginalMessageId>([0-9A-Fa-f-]+)<");
            return m.Success ? m.Groups[1].Value : null;
        }

    }
}
