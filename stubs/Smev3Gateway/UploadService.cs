// Stand-in for the primary-documents upload service (UploadService.ashx): stores posted files under a new link and serves them back.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;

namespace Smev3Gateway
{
	/// <summary>
	/// UploadFile (POST, тело = байты файла) и DownloadFile (GET по fileLink); файл хранится в папке {storage}/{link}/{fileName}.
	/// </summary>
	public class UploadService
	{
		private readonly string _dir;

		public UploadService(string dir)
		{
			_dir = dir;
			Directory.CreateDirectory(dir);
		}

		public Reply Handle(HttpListenerRequest req)
		{
			string path = req.Url.AbsolutePath.TrimEnd('/');
			string op = path.Substring(path.LastIndexOf('/') + 1);

			if (req.HttpMethod == "POST" && op.Equals("UploadFile", StringComparison.OrdinalIgnoreCase))
			{
				byte[] data = Program.ReadBody(req);
				string checksum = req.QueryString["checksum"];
				string md5;
				using (MD5 h = MD5.Create())
					md5 = string.Concat(h.ComputeHash(data).Select(b => b.ToString("x2")));
				if (!string.IsNullOrEmpty(checksum) && !checksum.Equals(md5, StringComparison.OrdinalIgnoreCase))
					return Reply.Text(400, $"Контрольная сумма {checksum} не совпадает с MD5 полученных данных {md5}");

				string link = Guid.NewGuid().ToString("N");
				string name = Path.GetFileName(req.QueryString["fileName"] ?? "");
				if (name.Length == 0)
					name = link;
				Directory.CreateDirectory(Path.Combine(_dir, link));
				File.WriteAllBytes(Path.Combine(_dir, link, name), data);
				return Reply.Text(200, link, $"UploadFile {name} ({data.Length} байт, system {req.QueryString["system"]}) -> {link}");
			}

			if (req.HttpMethod == "GET" && op.Equals("DownloadFile", StringComparison.OrdinalIgnoreCase))
			{
				string link = req.QueryString["fileLink"];
				string folder = Guid.TryParseExact(link ?? "", "N", out _) ? Path.Combine(_dir, link) : null;
				string file = folder != null && Directory.Exists(folder) ? Directory.GetFiles(folder).FirstOrDefault() : null;
				if (file == null)
					return Reply.Text(404, $"Файл {link} не найден");
				byte[] data = File.ReadAllBytes(file);
				return new Reply { ContentType = "application/octet-stream", Body = data, FileName = Path.GetFileName(file), Info = $"DownloadFile {link} ({data.Length} байт)" };
			}

			return Reply.Text(404, $"Неизвестная операция {req.HttpMethod} {op}");
		}
	}
}
