// Stand-in for the routing host's message database (Allabex.RemoteMessaging.Data): messages, their
// properties and contents kept in PostgreSQL through NHibernate, with schema creation and validation.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NHibernate;
using NHibernate.Cfg;
using NHibernate.Dialect;
using NHibernate.Driver;
using NHibernate.Linq;
using NHibernate.Mapping.ByCode;
using NHibernate.Tool.hbm2ddl;

namespace Allabex.RemoteMessaging.Data
{
	/// <summary>
	/// Открытый сеанс запросов к базе сообщений.
	/// </summary>
	public interface IDataQuery : IDisposable
	{
		IQueryOver<T, T> Open<T>() where T : class;
		IQueryable<T> OpenQuery<T>();
	}

	/// <summary>
	/// База сообщений канала.
	/// </summary>
	public class Database
	{
		private readonly Configuration configuration;
		private ISessionFactory sessionFactory;

		public Database(string connectionString, string schema)
		{
			configuration = new Configuration().DataBaseIntegration(db =>
			{
				db.Dialect<PostgreSQL83Dialect>();
				db.Driver<NpgsqlDriver>();
				db.ConnectionString = connectionString;
			});
			if (!string.IsNullOrEmpty(schema)) configuration.SetProperty(NHibernate.Cfg.Environment.DefaultSchema, schema);

			var mapper = new ModelMapper();
			mapper.Class<DAO.Message>(m =>
			{
				m.Table("RMS_MESSAGES");
				m.Id(x => x.LINK, id => id.Generator(Generators.Identity));
				m.Property(x => x.GUID);
				m.Property(x => x.Direction);
				m.Property(x => x.Kind);
				m.Property(x => x.Type);
				m.Property(x => x.Channel);
				m.Property(x => x.Name);
				m.Property(x => x.Subject);
				m.Property(x => x.From, p => p.Column("SENDER"));
				m.Property(x => x.To, p => p.Column("RECIPIENT"));
				m.Property(x => x.CorrLINK);
				m.Property(x => x.CorrGUID);
				m.Property(x => x.Date, p => p.Column("MESSAGE_DATE"));
				m.Property(x => x.Async);
				m.Component(x => x.Status, c =>
				{
					c.Property(s => s.Value, p => p.Column("STATUS"));
					c.Property(s => s.Info, p => { p.Column("STATUS_INFO"); p.Type(NHibernateUtil.StringClob); });
				});
				m.Bag(x => x.Properties, b => { b.Key(k => k.Column("MessageLINK")); b.Inverse(true); b.OrderBy(p => p.LINK); }, r => r.OneToMany());
				m.Bag(x => x.Contents, b => { b.Key(k => k.Column("MessageLINK")); b.Inverse(true); b.OrderBy(c => c.LINK); }, r => r.OneToMany());
			});
			mapper.Class<DAO.MessageProperty>(m =>
			{
				m.Table("RMS_MESSAGE_PROPERTIES");
				m.Id(x => x.LINK, id => id.Generator(Generators.Identity));
				m.Property(x => x.MessageLINK);
				m.Property(x => x.Name);
				m.Property(x => x.Value, p => p.Type(NHibernateUtil.StringClob));
				m.Property(x => x.Format);
				m.Property(x => x.Comment, p => p.Type(NHibernateUtil.StringClob));
			});
			mapper.Class<DAO.MessageContent>(m =>
			{
				m.Table("RMS_MESSAGE_CONTENTS");
				m.Id(x => x.LINK, id => id.Generator(Generators.Identity));
				m.Property(x => x.MessageLINK);
				m.Property(x => x.Name);
				m.Property(x => x.Type);
				m.Property(x => x.Length);
				m.Property(x => x.FileSize);
				m.Property(x => x.Comment, p => p.Type(NHibernateUtil.StringClob));
				m.Property(x => x.Value, p => { p.Type(NHibernateUtil.StringClob); p.Lazy(true); });
			});
			configuration.AddMapping(mapper.CompileMappingForAllExplicitlyAddedEntities());
		}

		internal ISession OpenSession()
		{
			if (sessionFactory == null)
				lock (configuration) sessionFactory ??= configuration.BuildSessionFactory();
			return sessionFactory.OpenSession();
		}

		/// <summary>
		/// Проверяет соответствие схемы БД сопоставлению; бросает исключение при расхождении.
		/// </summary>
		public void ValidateSchema()
		{
			new SchemaValidator(configuration).Validate();
		}

		public void CreateOrUpdateSchema()
		{
			new SchemaUpdate(configuration).Execute(false, true);
		}
	}

	/// <summary>
	/// Выдает сеансы запросов к базе сообщений.
	/// </summary>
	public class MessageDataAdapter
	{
		private readonly Database database;

		public MessageDataAdapter(Database database)
		{
			this.database = database;
		}

		public IDataQuery OpenQuery(ReliableToken reliable)
		{
			reliable?.ThrowIfCancellationRequested();
			return new DataQuery(database.OpenSession());
		}

		private sealed class DataQuery : IDataQuery
		{
			private readonly ISession session;

			public DataQuery(ISession session) { this.session = session; }

			public IQueryOver<T, T> Open<T>() where T : class => session.QueryOver<T>();
			public IQueryable<T> OpenQuery<T>() => session.Query<T>();
			public void Dispose() => session.Dispose();
		}
	}

	public static class DataExtensions
	{
		/// <summary>
		/// Переводит запись БД в сообщение со свойствами и сведениями о контентах; null остается null.
		/// </summary>
		public static Message ToObj(this DAO.Message m)
		{
			if (m == null) return null;
			return new Message
			{
				LINK = m.LINK, GUID = m.GUID, Direction = m.Direction, Kind = m.Kind, Type = m.Type, Channel = m.Channel,
				Name = m.Name, Subject = m.Subject, From = m.From, To = m.To, CorrLINK = m.CorrLINK, CorrGUID = m.CorrGUID,
				Date = m.Date, Async = m.Async,
				Status = new MessageStatus(m.Status?.Value, m.Status?.Info),
				Properties = m.Properties.Select(p => new MessageProperty(m.LINK) { Name = p.Name, Value = p.Value, Format = p.Format, Comment = p.Comment }).ToArray(),
				Contents = m.Contents.Select(c => new MessageContentInfo { LINK = c.LINK, MessageLINK = m.LINK, Name = c.Name, Type = c.Type, Length = c.Length, FileSize = c.FileSize, Comment = c.Comment }).ToArray(),
			};
		}
	}

	/// <summary>
	/// Операции хранения сообщений канала.
	/// </summary>
	public class MessageStore
	{
		private readonly Database database;

		public MessageStore(Database database)
		{
			this.database = database;
		}

		public Message FindMessage(int link)
		{
			using (var session = database.OpenSession())
				return session.Get<DAO.Message>(link).ToObj();
		}

		public List<Message> GetMessages(string channel, string status, string direction, int portion, out int count)
		{
			using (var session = database.OpenSession())
			{
				var query = session.Query<DAO.Message>().Where(m => m.Channel == channel && m.Status.Value == status);
				if (direction != null) query = query.Where(m => m.Direction == direction);
				count = query.Count();
				if (portion > 0) query = query.OrderBy(m => m.LINK).Take(portion);
				return query.ToList().Select(m => m.ToObj()).ToList();
			}
		}

		/// <summary>
		/// Сохраняет сообщение и заменяет его свойства; новому сообщению присваиваются LINK, GUID и дата.
		/// </summary>
		public void SaveMessage(Message msg)
		{
			using (var session = database.OpenSession())
			using (var tx = session.BeginTransaction())
			{
				var m = msg.LINK == 0 ? new DAO.Message() : session.Get<DAO.Message>(msg.LINK) ?? throw new MessageException($"Сообщение {msg.LINK} не найдено.");
				msg.GUID ??= Guid.NewGuid().ToString();
				msg.Date ??= DateTime.Now;
				m.GUID = msg.GUID; m.Direction = msg.Direction; m.Kind = msg.Kind; m.Type = msg.Type; m.Channel = msg.Channel;
				m.Name = msg.Name; m.Subject = msg.Subject; m.From = msg.From; m.To = msg.To; m.CorrLINK = msg.CorrLINK;
				m.CorrGUID = msg.CorrGUID; m.Date = msg.Date; m.Async = msg.Async;
				m.Status = new DAO.MessageStatus { Value = msg.Status?.Value, Info = msg.Status?.Info };
				session.SaveOrUpdate(m);
				session.Flush();
				msg.LINK = m.LINK;

				session.CreateQuery("delete from MessageProperty where MessageLINK = :link").SetParameter("link", m.LINK).ExecuteUpdate();
				foreach (var p in msg.Properties)
				{
					p.MessageLINK = m.LINK;
					session.Save(new DAO.MessageProperty { MessageLINK = m.LINK, Name = p.Name, Value = p.Value, Format = p.Format, Comment = p.Comment });
				}
				tx.Commit();
			}
		}

		public MessageContent GetMessageContent(int link)
		{
			using (var session = database.OpenSession())
			{
				var c = session.Get<DAO.MessageContent>(link) ?? throw new MessageContentException($"Контент {link} не найден.");
				return new MessageContent(c.MessageLINK) { LINK = c.LINK, Name = c.Name, Type = c.Type, Length = c.Length, FileSize = c.FileSize, Comment = c.Comment, Value = new StringReader(c.Value ?? "") };
			}
		}

		public void SaveMessageContent(MessageContent mc)
		{
			using (var session = database.OpenSession())
			using (var tx = session.BeginTransaction())
			{
				var c = new DAO.MessageContent { MessageLINK = mc.MessageLINK, Name = mc.Name, Type = mc.Type, Length = mc.Length, FileSize = mc.FileSize, Comment = mc.Comment, Value = mc.Value?.ReadToEnd() };
				session.Save(c);
				tx.Commit();
				mc.LINK = c.LINK;
			}
		}

		public void DeleteMessageContent(int link)
		{
			using (var session = database.OpenSession())
			using (var tx = session.BeginTransaction())
			{
				session.CreateQuery("delete from MessageContent where LINK = :link").SetParameter("link", link).ExecuteUpdate();
				tx.Commit();
			}
		}

		/// <summary>
		/// Проверяет соединение с БД.
		/// </summary>
		public void Ping()
		{
			using (var session = database.OpenSession())
				session.CreateSQLQuery("select 1").UniqueResult();
		}
	}
}
