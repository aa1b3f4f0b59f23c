// Stand-in for the SMEV3 gateway and the primary-documents upload service: one HttpListener program for local runs and tests.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Smev3Gateway
{
	/// <summary>
	/// Параметры запуска (аргументы вида --name value).
	/// </summary>
	public class Options
	{
		public string GatewayPrefix = "http://127.0.0.1:7500/";
		public string UploadPrefix = "http://127.0.0.1:7501/UploadService/";
		public string FtpUrl = "ftp://127.0.0.1:2121";
		public string FtpUser = "smev";
		public string FtpPassword = "smev";
		public string S3Url = "http://127.0.0.1:5055";
		public string S3Bucket = "smev3";
		public string S3Login = "test";
		public string S3Password = "test";
		public string StorageDir = Path.Combine(Environment.GetEnvironmentVariable("SMEV3_STATE")
			?? Path.Combine(Path.GetTempPath(), "smev3-run"), "upload");

		public static Options Parse(string[] args)
		{
			Options o = new Options();
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				string v = args[i + 1];
				switch (args[i])
				{
					case "--gateway": o.GatewayPrefix = v; break;
					case "--upload": o.UploadPrefix = v; break;
					case "--ftp": o.FtpUrl = v; break;
					case "--ftp-user": o.FtpUser = v; break;
					case "--ftp-password": o.FtpPassword = v; break;
					case "--s3": o.S3Url = v; break;
					case "--s3-bucket": o.S3Bucket = v; break;
					case "--s3-login": o.S3Login = v; break;
					case "--s3-password": o.S3Password = v; break;
					case "--storage": o.StorageDir = v; break;
					default: throw new ArgumentException("Неизвестный параметр " + args[i]);
				}
			}
			return o;
		}
	}

	/// <summary>
	/// Ответ на HTTP-запрос.
	/// </summary>
	public class Reply
	{
		public int Status = 200;
		public string ContentType = "text/xml; charset=utf-8";
		public byte[] Body = new byte[0];
		public string FileName;
		/// <summary>Краткое описание для журнала.</summary>
		public string Info;

		public static Reply Text(int status, string text, string info = null)
		{
			return new Reply { Status = status, ContentType = "text/plain; charset=utf-8", Body = Encoding.UTF8.GetBytes(text), Info = info ?? text };
		}
	}

	public static class Program
	{
		public static void Main(string[] args)
		{
			Options o = Options.Parse(args);
			Gateway gateway = new Gateway(o);
			UploadService upload = new UploadService(o.StorageDir);
			Uri uploadUri = new Uri(o.UploadPrefix);

			HttpListener listener = new HttpListener();
			listener.Prefixes.Add(o.GatewayPrefix);
			listener.Prefixes.Add(o.UploadPrefix);
			listener.Start();
			Console.WriteLine($"Smev3Gateway: SMEV3 {o.GatewayPrefix}, upload service {o.UploadPrefix}, FTP {o.FtpUrl}, S3 {o.S3Url}/{o.S3Bucket}, storage {o.StorageDir}");

			while (true)
			{
				HttpListenerContext ctx = listener.GetContext();
				ThreadPool.QueueUserWorkItem(_ =>
				{
					HttpListenerRequest req = ctx.Request;
					bool isUpload = req.Url.Port == uploadUri.Port
						&& req.Url.AbsolutePath.StartsWith(uploadUri.AbsolutePath, StringComparison.OrdinalIgnoreCase);
					Reply reply;
					try
					{
						reply = isUpload ? upload.Handle(req) : gateway.Handle(req);
					}
					catch (Exception ex)
					{
						// Exceptions that Gateway.Handle or UploadService.Handle let through
						// become a plain-text 500 carrying the full stack trace. For gateway
						// requests this differs from SMEV3 itself, which reports errors as SOAP
						// Faults.
						reply = Reply.Text(500, ex.ToString(), ex.Message);
					}
					try
					{
						ctx.Response.StatusCode = reply.Status;
						ctx.Response.ContentType = reply.ContentType;
						if (reply.FileName != null)
							ctx.Response.AddHeader("Content-Disposition", "attachment; filename*=UTF-8''" + Uri.EscapeDataString(reply.FileName));
						ctx.Response.ContentLength64 = reply.Body.Length;
						ctx.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
						ctx.Response.Close();
					}
					catch (Exception ex)
					{
						reply.Info += " (ответ не отправлен: " + ex.Message + ")";
					}
					Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {req.HttpMethod} {req.Url.PathAndQuery} -> {reply.Status} {reply.Info}");
				});
			}
		}

		/// <summary>
		/// Читает тело запроса целиком.
		/// </summary>
		public static byte[] ReadBody(HttpListenerRequest req)
		{
			using (MemoryStream ms = new MemoryStream())
			{
				req.InputStream.CopyTo(ms);
				return ms.ToArray();
			}
		}
	}
}
