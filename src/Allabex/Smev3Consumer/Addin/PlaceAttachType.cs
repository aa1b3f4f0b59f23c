using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace Allabex.Smev3Consumer.Addin
{
	/// <summary>
	/// Элемент свойства {PLACE_ATTACH_ATT_TO_XML}:
	/// &lt;AttachmentName&gt;\&lt;PlaceHashTag&gt;\&lt;PlaceMimeTag&gt;[\&lt;HashAlgID&gt;][\&lt;ID_XmlPlaceSign&gt;][\&lt;Namespace&gt;].
	/// Хэш и MIME-тип вложения AttachmentName записываются в элементы PlaceHashTag и PlaceMimeTag
	/// XML-файла вложения с именем ID_XmlPlaceSign.
	/// </summary>
	public class PlaceAttachType
	{
		/// <param name="attachmentName">Имя вложения, хэш и MIME-тип которого размещаются.</param>
		/// <param name="placeHashTag">Локальное имя элемента для хэша (пусто - хэш не размещается).</param>
		/// <param name="placeMimeTag">Локальное имя элемента для MIME-типа (пусто - MIME-тип не размещается).</param>
		/// <param name="hashAlgId">Идентификатор алгоритма хэша (не используется: хэш считает канал).</param>
		/// <param name="xmlPlaceSign">Имя XML-файла вложения, в который размещаются значения.</param>
		/// <param name="ns">Пространство имен элементов (пусто - любое).</param>
		/// <param name="reserved1">Не используется.</param>
		/// <param name="reserved2">Не используется.</param>
		public PlaceAttachType(string attachmentName, string placeHashTag, string placeMimeTag,
			string hashAlgId, string xmlPlaceSign, string ns, string reserved1, string reserved2)
		{
			AttachmentName = attachmentName;
			PlaceHashTag = placeHashTag;
			PlaceMimeTag = placeMimeTag;
			XmlName = xmlPlaceSign;
			Namespace = ns;
		}

		public string AttachmentName { get; }

		public string PlaceHashTag { get; }

		public string PlaceMimeTag { get; }

		/// <summary>
		/// Имя XML-файла, в котором заменяются элементы.
		/// </summary>
		public string XmlName { get; }

		public string Namespace { get; }

		/// <summary>
		/// Хэш вложения (заполняется при обработке вложения).
		/// </summary>
		public string Hash { get; set; }

		/// <summary>
		/// MIME-тип вложения (заполняется при обработке вложения).
		/// </summary>
		public string Mime { get; set; }

		/// <summary>
		/// Возвращает первый элемент для вложения с указанным именем или null.
		/// </summary>
		public static PlaceAttachType FirstByAttachmentName(List<PlaceAttachType> list, string attachmentName)
		{
			return list.FirstOrDefault(p => string.Equals(p.AttachmentName, attachmentName, StringComparison.Ordinal));
		}

		/// <summary>
		/// Возвращает элементы, размещаемые в XML-файле с указанным именем.
		/// </summary>
		public static List<PlaceAttachType> GetListByXmlName(List<PlaceAttachType> list, string xmlName)
		{
			return list.Where(p => string.Equals(p.XmlName, xmlName, StringComparison.Ordinal)).ToList();
		}

		/// <summary>
		/// Записывает Hash текстом элементов PlaceHashTag документа.
		/// </summary>
		public void ReplaceHashNode(XmlDocument doc)
		{
			ReplaceNodes(doc, PlaceHashTag, Hash);
		}

		/// <summary>
		/// Записывает Mime текстом элементов PlaceMimeTag документа.
		/// </summary>
		public void ReplaceMimeNode(XmlDocument doc)
		{
			ReplaceNodes(doc, PlaceMimeTag, Mime);
		}

		private void ReplaceNodes(XmlDocument doc, string localName, string value)
		{
			if (string.IsNullOrEmpty(localName) || value == null) return;

			string ns = string.IsNullOrEmpty(Namespace) ? "*" : Namespace;
			foreach (XmlElement element in doc.GetElementsByTagName(localName, ns))
				element.InnerText = value;
		}
	}
}
