/*
 * Checks a channel's settings and throws ChannelSettingsException naming the offending setting key
 * on the first problem found. A certificate number is required. When an HttpS3 URL is given, it
 * must end with a slash and needs both a login and a password.
 */
using Allabex.RemoteMessaging.Services;
using Allabex.RemoteMessaging.Services.Channels;
using System;
using System.Text.RegularExpressions;

namespace Allabex.Smev3Consumer.Addin
{
    public class SettingsValidator
    {
        private IMessageService messageService = null;
        private ChannelInfo channelInfo = null;

        public SettingsValidator(IMessageService messageService, ChannelInfo channelInfo)
        {
            this.messageService = messageService;
            this.channelInfo = channelInfo;
        }

        public void ValidateSettings()
        {
            ServiceChannelSettings Settings = new ServiceChannelSettings(channelInfo.Properties);
            var certs = Settings.CertNumber;
            if (String.IsNullOrWhiteSpace(certs))
            {
                throw new ChannelSettingsException("Не указан серийный номер сертификата. ", "SMEV3CONS.CERT_NUMBER");
            }
            // Each ';'-separated part must be non-empty and contain only Latin letters, digits or
            // spaces. Example: "AB12;CD 34" passes, "AB-12" fails on the dash, and "AB12;" fails
            // because its trailing empty part matches nothing.
            foreach (var cert in certs.Split(';'))
            {
                if (!Regex.IsMatch(cert, "^[A-Za-z0-9; ]+$"))
                    throw new ChannelSettingsException("Номер сертификата " + cert + " содержит недопустимые символы", "SMEV3CONS.CERT_NUMBER");
            }

            // S3 settings are checked only when the URL is filled in; a blank URL skips all of
            // them.
            if (!string.IsNullOrWhiteSpace(Settings.HttpS3Url))
            {
                if (Settings.HttpS3Url.EndsWith("/"))
                {
                    // The login is checked before the password, so a missing login is reported
                    // even when the password is also missing.
                    if (string.IsNullOrWhiteSpace(Settings.HttpS3Login))
                        throw new ChannelSettingsException("Не указан логин HttpS3.", "SMEV3CONS.HTTPS3.LOGIN");
                    else if (string.IsNullOrWhiteSpace(Settings.HttpS3Password))
                        throw new ChannelSettingsException("Не указан пароль HttpS3.", "SMEV3CONS.HTTPS3.PASSWORD");
                }
                else
                {
                    throw new ChannelSettingsException("URL адрес S3 хранилища не содержит '/' на конце", "SMEV3CONS.HTTPS3.URL");
                }
            }
        }
    }
}
