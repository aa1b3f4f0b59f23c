// Stand-in for the SMEV3 gateway's file store access: finds the files of a RefAttachmentHeader uuid on S3 or FTP.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;

namespace Smev3Gateway
{
	/// <summary>
	/// Файл вложения на файловом хранилище, как он уходит в FSAttachment.
	/// </summary>
	public class FsFile
	{
		public string Uuid;
		public string FileName;
		public string UserName;
		public string Password;
	}

	public class FileStores
	{
		private readonly Options _o;

		public FileStores(Options o)
		{
			_o = o;
		}

		/// <summary>
		/// Файлы папки uuid: сначала префикс "uuid/" в S3 (если задан адрес S3 и там есть объекты), иначе папка /uuid на FTP.
		/// </summary>
		public List<FsFile> Find(string uuid)
		{
			List<string> names = string.IsNullOrEmpty(_o.S3Url) ? new List<string>() : ListS3(uuid);
			if (names.Count > 0)
				return names.Select(n => new FsFile { Uuid = uuid, FileName = n, UserName = _o.S3Login, Password = _o.S3Password }).ToList();
			return ListFtp(uuid).Select(n => new FsFile { Uuid = uuid, FileName = n, UserName = _o.FtpUser, Password = _o.FtpPassword }).ToList();
		}

		private List<string> ListS3(string uuid)
		{
			// Листинг без подписи: GET {s3}/{bucket}?prefix=uuid/
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create($"{_o.S3Url.TrimEnd('/')}/{_o.S3Bucket}?prefix={Uri.EscapeDataString(uuid + "/")}");
			req.Proxy = null;
			XmlDocument doc = new XmlDocument();
			try
			{
				using (WebResponse resp = req.GetResponse())
				using (Stream s = resp.GetResponseStream())
					doc.Load(s);
			}
			catch (WebException)
			{
				return new List<string>();
			}
			return doc.GetElementsByTagName("Key", "*").Cast<XmlNode>()
				.Select(k => k.InnerText.Substring(uuid.Length + 1))
				.Where(n => n.Length > 0).ToList();
		}

		private List<string> ListFtp(string uuid)
		{
			FtpWebRequest req = (FtpWebRequest)WebRequest.Create($"{_o.FtpUrl.TrimEnd('/')}/{uuid}/");
			req.Method = WebRequestMethods.Ftp.ListDirectory;
			req.Credentials = new NetworkCredential(_o.FtpUser, _o.FtpPassword);
			req.Proxy = null;
			List<string> names = new List<string>();
			try
			{
				using (WebResponse resp = req.GetResponse())
				using (StreamReader r = new StreamReader(resp.GetResponseStream()))
				{
					string line;
					while ((line = r.ReadLine()) != null)
						if (line.Trim().Length > 0)
							names.Add(Path.GetFileName(line.Trim()));
				}
			}
			catch (WebException)
			{
			}
			return names;
		}
	}
}
