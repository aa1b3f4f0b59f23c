/*
 * Handles the "UploadFileToFtp" command message: it checks the message, uploads the named file
 * through FtpAdapter, records the outcome on the message, and answers with a new response message.
 * Execute is the entry point by message link. It marks the message RECEIVING, saves it, calls
 * ReceiveMessage, disposes the loaded message and returns the response's link. The incoming
 * message is saved whether the upload succeeds or fails. The response is created only on success
 * and carries File.FtpDir from the upload result and an empty File.SignHash.
 */
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Commands;
using Allabex.RemoteMessaging.Services;
using Allabex.RemoteMessaging.Services.Channels;
using Allabex.Smev3Consumer.Addin.Adapters;
using System;
using System.Collections.Generic;
using System.Net;
using Allabex.RemoteMessaging.Adapters;

namespace Allabex.Smev3Consumer.Addin.Commands
{
    /// <summary>
    /// Both a message receiver bound to the channel and a named command, so it can be invoked
    /// directly with a message or by link through Execute.
    /// </summary>
    public class UploadFileToFtpCommand : MessageReceiverBase<ServiceChannel>, IMessageCommand, IDisposable
    {
        private IMessageService service = null;
        private ServiceChannel channel = null;
        private FtpAdapter ftpAdapter;
        private List<NetworkConnection> networkConnections = new List<NetworkConnection>();

        public const string NAME = "UploadFileToFtp";


        public UploadFileToFtpCommand(IMessageService service, ServiceChannel channel)
            : base(channel)
        {
            if (service == null) throw new ArgumentNullException("service");

            this.service = service;
            this.channel = channel;
            this.ftpAdapter = new FtpAdapter(service, channel);
            // Progress is logged only while channel tracing is on, and only when the file size is
            // known to be positive.
            this.ftpAdapter.UploadProgress += (s, e) =>
            {
                if (this.channel.IsTrace && e.FileSize > 0)
                    LogTrace(string.Format("Загрузка на Ftp файла \"{0}\": {1}%", e.FileName, e.Percent));
            };
        }

        public string Name => NAME;

        public override Message ReceiveMessage(Message msg, ReliableToken reliable)
        {
            FtpUploadResult ftpResult;
            try
            {
                MessageValidator.CheckCommandMessage(channel.GetInfo(), msg);
                // Rejects any message whose name is not exactly "UploadFileToFtp", after the
                // channel's general command validation.
                if (msg.Name != Name) throw new MessageException(string.Format("Неправильное имя \"{0}\" сообщения.", msg.Name));

                NetworkCredential credentials = null;
                string fileName = msg.GetProperty("FileName").Value;

                // A name starting with two backslashes is treated as a UNC share path. Share
                // credentials are built only when a non-blank login is given; the password may be
                // empty.
                if (fileName.StartsWith(@"\\"))
                {
                    string shareLogin = msg.GetProperty("Share.Login").Value;
                    string sharePassword = msg.GetProperty("Share.Password").Value;
                    if (!string.IsNullOrWhiteSpace(shareLogin))
                        credentials = new NetworkCredential(shareLogin, sharePassword);
                }
                // For local paths, or shares without a login, credentials stay null.
                ftpResult = ftpAdapter.UploadFile(fileName, credentials, reliable, null, null, null);

                // Asynchronous messages end as COMPLETED and synchronous ones as DELIVERED, both
                // with the same progress text.
                if (msg.Async)
                    msg.SetStatus("COMPLETED", "Загружено: 100%");
                else
                    msg.SetStatus("DELIVERED", "Загружено: 100%");
            }
            catch (Exception ex)
            {
                // The full exception text is stored as the status, and the exception is rethrown
                // so no response message is produced.
                msg.SetStatus("ERROR", ex.ToString());
                throw;
            }
            finally
            {
                // Runs on success and on failure, so the final COMPLETED, DELIVERED or ERROR
                // status is always persisted.
                Channel.SaveMessage(msg);
            }

            var result = new Message("OUT", "RESPONSE", "COMMAND") { Name = NAME };
            // Saved once before properties are added, since each property is built from
            // result.LINK, and saved again afterwards with the properties attached.
            Channel.SaveMessage(result);

            MessageProperty prop = new MessageProperty(result.LINK) { Name = "File.FtpDir", Value = ftpResult.FtpDir };
            result.AddNewProperty(prop);
            prop = new MessageProperty(result.LINK) { Name = "File.SignHash", Value = "" };
            result.AddNewProperty(prop);
            Channel.SaveMessage(result);
            return result;
        }

        public int? Execute(IChannelRuntime channel, int msgLink, ReliableToken reliable, params object[] args)
        {
            Message msg = this.Channel.GetMessage(msgLink, reliable);
            Message result;
            try
            {
                msg.SetStatus("RECEIVING");
                this.Channel.SaveMessage(msg, reliable);
                result = this.ReceiveMessage(msg, reliable);
            }
            finally
            {
                msg.Dispose();
            }
            // The response is returned as a link, and the in-memory response object is disposed in
            // the same step.
            return result == null ? null : result.GetLinkAndDispose();
        }

        /// <summary>
        /// Releases the FTP adapter and drops the service and channel references; the command
        /// should not be used afterwards.
        /// </summary>
        public void Dispose()
        {
            service = null;
            channel = null;
            ftpAdapter.Dispose();
        }
    }
}
