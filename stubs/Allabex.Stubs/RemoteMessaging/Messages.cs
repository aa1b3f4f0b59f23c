// Stand-in for the routing host's message model (Allabex.RemoteMessaging): the message, its properties,
// contents and status as the channel sees them; DAO.Message is what the host keeps in the database.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Allabex.RemoteMessaging
{
	/// <summary>
	/// Состояние сообщения.
	/// </summary>
	public class MessageStatus
	{
		public MessageStatus(string value, string info = null)
		{
			Value = value;
			Info = info;
		}

		public string Value { get; private set; }
		public string Info { get; private set; }

		public bool IsDraft => Value == "DRAFT";
		public bool IsDelivered => Value == "DELIVERED";
		public bool IsCompleted => Value == "COMPLETED";
		public bool IsError => Value == "ERROR";
		public bool IsDeleted => Value == "DELETED";

		public override string ToString() => Value;
	}

	/// <summary>
	/// Свойство сообщения.
	/// </summary>
	public class MessageProperty
	{
		public MessageProperty() { }
		public MessageProperty(int messageLink) { MessageLINK = messageLink; }

		public int MessageLINK { get; set; }
		public string Name { get; set; }
		public string Value { get; set; }
		public string Format { get; set; }
		public string Comment { get; set; }

		public override string ToString() => $"{Name}={Value}";
	}

	/// <summary>
	/// Сведения о контенте сообщения (без самого контента).
	/// </summary>
	public class MessageContentInfo
	{
		public int LINK { get; set; }
		public int MessageLINK { get; set; }
		public string Name { get; set; }
		public string Type { get; set; }
		public int Length { get; set; }
		public int FileSize { get; set; }
		public string Comment { get; set; }

		public override string ToString() => $"{Name} [{LINK}]";
	}

	/// <summary>
	/// Контент сообщения вместе с текстом.
	/// </summary>
	public class MessageContent : MessageContentInfo, IDisposable
	{
		public MessageContent() { }
		public MessageContent(int messageLink) { MessageLINK = messageLink; }

		public TextReader Value { get; set; }

		public void Dispose()
		{
			Value?.Dispose();
			Value = null;
		}
	}

	/// <summary>
	/// Сообщение шлюза.
	/// </summary>
	public class Message : IDisposable
	{
		public Message()
		{
			Direction = "OUT";
			Type = "MESSAGE";
			Status = new MessageStatus("DRAFT");
		}
		public Message(string direction, string kind, string type)
			: this()
		{
			Direction = direction;
			Kind = kind;
			Type = type;
		}

		public int LINK { get; set; }
		public string GUID { get; set; }
		public string Direction { get; set; }
		public string Kind { get; set; }
		public string Type { get; set; }
		public string Channel { get; set; }
		public string Name { get; set; }
		public string Subject { get; set; }
		public string From { get; set; }
		public string To { get; set; }
		public int? CorrLINK { get; set; }
		public string CorrGUID { get; set; }
		public DateTime? Date { get; set; }
		public bool Async { get; set; }
		public MessageStatus Status { get; set; }
		public MessageProperty[] Properties { get; set; } = new MessageProperty[0];
		public MessageContentInfo[] Contents { get; set; } = new MessageContentInfo[0];

		public void SetStatus(string value, string info = null)
		{
			Status = new MessageStatus(value, info);
		}

		public MessageProperty FindProperty(string name) => Properties.LastOrDefault(p => p.Name == name);
		public MessageProperty GetProperty(string name) => FindProperty(name) ?? throw new MessageException($"Свойство \"{name}\" не найдено в сообщении {this}.");
		public void AddNewProperty(MessageProperty property)
		{
			property.MessageLINK = LINK;
			Properties = Properties.Concat(new[] { property }).ToArray();
		}
		public void RemoveProperty(string name)
		{
			Properties = Properties.Where(p => p.Name != name).ToArray();
		}

		public MessageContentInfo FindContent(string name) => Contents.LastOrDefault(c => c.Name == name);
		public MessageContentInfo GetContent(string name) => FindContent(name) ?? throw new MessageContentException($"Контент \"{name}\" не найден в сообщении {this}.");

		public void CloneTo(Message target)
		{
			foreach (var p in typeof(Message).GetProperties().Where(p => p.CanWrite))
				p.SetValue(target, p.GetValue(this));
		}

		public int GetLinkAndDispose()
		{
			int link = LINK;
			Dispose();
			return link;
		}

		public void Dispose()
		{
		}

		public override string ToString() => $"{Name} [{LINK}]";
	}
}

namespace Allabex.RemoteMessaging.DAO
{
	/// <summary>
	/// Запись таблицы RMS_MESSAGES.
	/// </summary>
	public class Message
	{
		public virtual int LINK { get; set; }
		public virtual string GUID { get; set; }
		public virtual string Direction { get; set; }
		public virtual string Kind { get; set; }
		public virtual string Type { get; set; }
		public virtual string Channel { get; set; }
		public virtual string Name { get; set; }
		public virtual string Subject { get; set; }
		public virtual string From { get; set; }
		public virtual string To { get; set; }
		public virtual int? CorrLINK { get; set; }
		public virtual string CorrGUID { get; set; }
		public virtual DateTime? Date { get; set; }
		public virtual bool Async { get; set; }
		public virtual MessageStatus Status { get; set; }
		public virtual IList<MessageProperty> Properties { get; set; }
		public virtual IList<MessageContent> Contents { get; set; }
	}

	public class MessageStatus
	{
		public virtual string Value { get; set; }
		public virtual string Info { get; set; }
	}

	/// <summary>
	/// Запись таблицы RMS_MESSAGE_PROPERTIES.
	/// </summary>
	public class MessageProperty
	{
		public virtual int LINK { get; set; }
		public virtual int MessageLINK { get; set; }
		public virtual string Name { get; set; }
		public virtual string Value { get; set; }
		public virtual string Format { get; set; }
		public virtual string Comment { get; set; }
	}

	/// <summary>
	/// Запись таблицы RMS_MESSAGE_CONTENTS.
	/// </summary>
	public class MessageContent
	{
		public virtual int LINK { get; set; }
		public virtual int MessageLINK { get; set; }
		public virtual string Name { get; set; }
		public virtual string Type { get; set; }
		public virtual int Length { get; set; }
		public virtual int FileSize { get; set; }
		public virtual string Comment { get; set; }
		public virtual string Value { get; set; }
	}
}
