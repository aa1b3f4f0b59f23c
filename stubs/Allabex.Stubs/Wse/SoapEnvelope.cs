// Stand-in for WSE 3.0's SoapEnvelope (Microsoft.Web.Services3): an XmlDocument holding a SOAP 1.1/1.2 envelope
// that exposes the Body's Fault.
using System;
using System.Linq;
using System.Xml;

namespace Microsoft.Web.Services3
{
	/// <summary>
	/// SOAP-конверт.
	/// </summary>
	public class SoapEnvelope : XmlDocument
	{
		/// <summary>
		/// Ошибка из элемента Body/Fault; null, если ее нет.
		/// </summary>
		public SoapFault Fault
		{
			get
			{
				XmlElement body = Child(DocumentElement, "Body");
				XmlElement fault = Child(body, "Fault");
				if (fault == null) return null;

				// SOAP 1.1: faultstring; SOAP 1.2: Reason/Text
				XmlElement text = Child(fault, "faultstring") ?? Child(Child(fault, "Reason"), "Text");
				return new SoapFault(text?.InnerText ?? fault.InnerText);
			}
		}

		private static XmlElement Child(XmlElement parent, string localName)
		{
			return parent?.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == localName);
		}
	}

	/// <summary>
	/// Ошибка SOAP (Fault); Message — текст faultstring или Reason/Text.
	/// </summary>
	public class SoapFault : Exception
	{
		public SoapFault(string message)
			: base(message)
		{
		}
	}
}
