/*
 * Reads this application's exchange id from config/exchange/uri, trimming it and throwing an
 * exception naming the application when the element is absent or blank.
 */
using System;
using Sydaza.ObnoDex.Runtime;
using System.Xml;
using Sydaza.Utils;

namespace Sydaza.ObnoDex.Exchange
{
    class ExchangeUtility
    {
        public static string NeedExchangeUri(DataApplication application)
        {
            var exchangeUri = (XmlElement)application.Settings.Config.SourceNode.SelectSingleNode("exchange/uri");
            if (exchangeUri != null && exchangeUri.InnerText != null)
            {
                var result = exchangeUri.InnerText.Trim();
                if (result.Length > 0)
                    return result;
            }
            throw new Exception(string.Format("У приложения {0} не задан идентификатор для подсистемы обмена сообщениями. \r\n Идентификатор должен быть задан в файле метаданных _config.xml в тексте элемента config/exchange/uri.", application.Id));
        }
    }
}
