/*
 * Describes a consumer messaging channel through a class-level attribute that holds its
 * identifier, handler type name, endpoint, timeout, flags and a list of typed settings with values
 * and formats. Both constructors read that attribute from this class and pass it to the
 * ChannelInfo base. The internal constructor also wraps the resulting properties in a typed
 * ServiceChannelSettings object.
 */
using System;
using Allabex.RemoteMessaging;
using Allabex.RemoteMessaging.Services;
using Allabex.RemoteMessaging.Services.Channels;


namespace Smev3Consumer.Addin
{
    // The Properties text is one compile-time concatenation forming a single bracketed list. Its
    // entries are separated by commas, so an added entry needs a comma after the one before it,
    // and the last entry has none before the closing bracket.
    [Serializable]
    [ChannelDescription(
        "SMEV3CONS",
        "Smev3Consumer.Addin.ServiceChannel, Smev3Consumer.Addin",
        RealAddress     = "http://smev3-n0.test.gosuslugi.ru:7500/smev/v1.2/ws",
        Timeout         = 30,
        IconName        = "smev3cons.png",
        AllowMultipleInstances = true,
        IsolatedDomain  = true,
        Comment         = "Канал потребитель СМЭВ3",
        Properties =
        "[{ Name: 'SMEV3CONS.CERT_NUMBER', Type: 'String', Format: '{xxxx xxxx xxxx xxxx xxxx}', Comment: 'Серийный номер сертификата в хранилище My\\LocalMachine' }, " +
        "{ Name: 'SMEV3CONS.USE_WEBPROXY', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Использовать прокси сервер' }, " +
        "{ Name: 'SMEV3CONS.Expect100Continue', Type: 'Bool', Value: 'No', DefaultValue: 'No', Format: 'Yes|No', Comment: 'Поведение 100-Continue: (417) Expectation Failed' }, " +

        "{ Name: 'SMEV3CONS.SMEV.TEMPLATES', Type: 'String', Value: 'Templates', Comment: 'Путь к шаблонам сообщений' }, " +
        "{ Name: 'SMEV3CONS.SMEV.VERSION', Type: 'Enum', Value: '1.2', Format: '[1.1 | 1.2]', Comment: 'Версия СМЭВ3' }, " +
        "{ Name: 'SMEV3CONS.SOAP.NAMESPACE', Type: 'String', Format: '[http://schemas.xmlsoap.org/soap/envelope/ | http://www.w3.org/2003/05/soap-envelope]', Value: 'http://schemas.xmlsoap.org/soap/envelope/', Comment: 'Namespace версии SOAP протокола' }, " +
        "{ Name: 'SMEV3CONS.SCAN.INTERVAL', Type: 'Time', Value: '00:00:10', Format: '{чч:мм:сс}', Comment: 'Интервал опроса очереди входящих сообщений' }, " +

        "{ Name: 'SMEV3CONS.CRYPTO_SERVICE.ENABLED', Type: 'Bool', Value: 'No', DefaultValue: 'No', Comment: 'Использовать сервис для подписи сообщений' }, " +
        "{ Name: 'SMEV3CONS.CRYPTO_SERVICE.URL', Type: 'Uri', Format: 'net.tcp://{host:port}', Comment: 'Url адрес крипто-сервиса' }," +

        "{ Name: 'SMEV3CONS.UNP.READY', Type: 'Bool', Value: 'No', DefaultValue: 'No', Comment: 'Включить взаимодействие с UNP-сервисом (псевдо-SMEV3)' }, " +
        "{ Name: 'SMEV3CONS.UNP.TIMEOUT', Type: 'Time', Value: '01:00:00', Format: '{чч:мм:сс}', Comment: 'Таймаут забраковки для повторного запроса, по неотвеченным запросам GetResponseRequest' } , " +

        "{ Name: 'MSGBOX.ENABLED', Type: 'Bool', Value: 'No', DefaultValue: 'No', Comment: 'Использовать внешнюю БД сообщений' }, " +
        "{ Name: 'MSGBOX.SCHEMA', Type: 'String', Value: 'dbo', DefaultValue: 'dbo', Comment: 'Имя схемы БД' }, " +
        "{ Name: 'MSGBOX.PROVIDER', Type: 'Enum', Value: 'MSSQL', Format: '[MSSQL | ORACLE | MYSQL | SQLITE]', Comment: 'Тип БД' }, " +
        "{ Name: 'MSGBOX.CONNECTION', Type: 'String', Value: 'Data Source={server\\instance}; Initial Catalog={database}; User ID={user}; Password={password}', Comment: 'Строка подключения к БД' }]")]
    public class ServiceChannelInfo : ChannelInfo
    {
        // Builds the description from the class attribute alone. Settings is never assigned here,
        // so it stays null on instances made through this constructor.
        public ServiceChannelInfo()
            : base( GetDescriptionFromClassAttribute(typeof(ServiceChannelInfo)) )
        {}

        // Combines an existing ChannelInfo with this class's attribute description, then exposes
        // typed settings over the result.
        internal ServiceChannelInfo(ChannelInfo info)
            : base( info, GetDescriptionFromClassAttribute(typeof(ServiceChannelInfo)) )
        {
            // This runs after the base constructor, so Properties is already filled when it is
            // wrapped.
            Settings = new ServiceChannelSettings(Properties);
        }

        // Only the internal constructor assigns this, because the setter is private.
        public ServiceChannelSettings Settings { get; private set; }
    }
}
