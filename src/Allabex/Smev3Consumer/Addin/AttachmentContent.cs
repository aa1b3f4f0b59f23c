namespace Allabex.Smev3Consumer.Addin
{
	/// <summary>
	/// Описание MTOM-вложения из заголовка AttachmentHeader ответа СМЭВ.
	/// </summary>
	public class AttachmentContent
	{
		/// <summary>
		/// Content-ID части с содержимым файла.
		/// </summary>
		public string ContentId { get; set; }

		/// <summary>
		/// Content-ID отдельной части с подписью файла, если заголовок ее называет; иначе null.
		/// </summary>
		public string SignContentId { get; set; }

		/// <summary>
		/// Имя файла вложения.
		/// </summary>
		public string Name { get; set; }
	}
}
