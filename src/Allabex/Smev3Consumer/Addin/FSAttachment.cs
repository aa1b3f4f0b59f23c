using System.Xml;

namespace Allabex.Smev3Consumer.Addin
{
	/// <summary>
	/// Содержит правильные возможные реквизиты MTOM-вложения файлового сервиса 
	/// Поддерживаемые файловые сервисы
	/// * ПЭП СЭВ (UNP)
	/// * СМЭВ-упаковка (SMEVPackage)
	/// Учетные данные (Password, UserName) не требуются, т.к. 
	/// содержатся ID и пароль в куках после сессии, выполняемой адаптером
	/// </summary>
	public class FSAttachment
	{
		private string _uuid;

		public string Uuid
		{
			get { return _uuid; }
			set { _uuid = value; }
		}

		private string _userName;

		public string UserName
		{
			get { return _userName; }
			set { _userName = value; }
		}

		private string _password;

		public string Password
		{
			get { return _password; }
			set { _password = value; }
		}

		private string _fileName;

		public string FileName
		{
			get { return _fileName; }
			set { _fileName = value; }
		}

		/// <summary>
		/// Every element is optional, and a missing one leaves its property null. The namespace
		/// manager must map the prefix "ns", and only direct children of the root element are
		/// searched. Malformed XML throws from LoadXml.
		/// </summary>
		public static FSAttachment Parse(string xml, XmlNamespaceManager nsmgr)
		{
			FSAttachment res = new FSAttachment();
			XmlDocument fsAttachDoc = new XmlDocument();
			// Turns off resolution of external DTDs and entities while the document loads.
			fsAttachDoc.XmlResolver = null;

			fsAttachDoc.LoadXml(xml);

			XmlNode node = fsAttachDoc.DocumentElement.SelectSingleNode("ns:uuid", nsmgr);

			if (node != null)
				res.Uuid = node.InnerText;

			node = fsAttachDoc.DocumentElement.SelectSingleNode("ns:UserName", nsmgr);

			if (node != null)
				res.UserName = node.InnerText;

			node = fsAttachDoc.DocumentElement.SelectSingleNode("ns:Password", nsmgr);
			if (node != null)
				res.Password = node.InnerText;

			node = fsAttachDoc.DocumentElement.SelectSingleNode("ns:FileName", nsmgr);
			if (node != null)
				res.FileName = node.InnerText.Trim(new[] { '\\', '/' });
			
			return res;
		}
	}
}
