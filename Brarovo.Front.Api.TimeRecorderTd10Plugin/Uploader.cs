/*
 * Sends XML-serialized requests to a TD10 time recorder over HTTP, reads back typed XML replies,
 * and tracks whether the device is reachable. SendDirectRequest serializes the request, strips
 * namespaces and sends it with the custom "TD10" method. It then blocks until the reply arrives
 * and deserializes it with handlers that throw on any unexpected XML. Every failure becomes an
 * ErrorResponse instead of an exception and clears the connected flag, so the next read of
 * IsConnected runs a fresh GetDate probe through CheckConnection. The one HttpClient is shared by
 * all calls until Dispose.
 */
using System;
using System.Linq;
using System.Text;
using Brarovo.Front.Api.TimeRecorderTd10Plugin.Dtos;
using System.IO;
using System.Net.Http;
using System.Xml;
using System.Xml.Serialization;

namespace Brarovo.Front.Api.TimeRecorderTd10Plugin
{
    class Uploader: IDisposable
    {
        /// <summary>
        /// Set true only by a successful probe in CheckConnection and reset to false by any failed
        /// SendDirectRequest.
        /// </summary>
        bool _isConnected;
        public bool IsConnected
        {
            get
            {
                // A probe runs only while the flag is false; once true, reads return true without
                // contacting the device until some request fails.
                if (!_isConnected)
                {
                    // Если не установлено, то пытаемся установить
                    _isConnected = CheckConnection();
                }

                return _isConnected;
            }
        }

        private bool CheckConnection()
        {
            var result = false;
            PluginContext.Log.Info("Uploader.CheckConnection :: started.");
            // A GetDate command is used as the connectivity probe because any well-formed reply
            // proves the device answers.
            var (received, error) = SendDirectRequest<Td10Request, Td10DateResponse>(new Td10Request(EnumTd10Command.GetDate));
            // Combines the error carried inside the reply with the transport error into the single
            // value tested below.
            error = PluginHelpers.GetErrorResult(received?.Error, error);
            if (error != null)
            {
                PluginContext.Operations.AddErrorMessage(
                    string.Format("Error Code :{0}\nError message : {1}", 
                      error.ErrorCode, error.ErrorMessage),
                    "Time Recorder");
            }
            else
            {
                PluginContext.Operations.AddNotificationMessage("Связь с устройством установлена",  "Time Recorder");
                result = true;
            }

            PluginContext.Log.Info("Uploader.CheckConnection :: finished.");
            return result;
        }

        /// <summary>
        /// Shared by every request; a request exceeding 10 seconds ends as a canceled task, which
        /// the continuation in SendDirectRequest turns into an exception.
        /// </summary>
        private readonly HttpClient client = new HttpClient() { Timeout = TimeSpan.FromSeconds(10) };
        String url;

        public Uploader(string _url)
        {
            _isConnected = false;
            PluginContext.Log.Info("TimeRecorderTd10Plugin.Uploader :: started.");
            url = _url;
        }

        // Анализатор десериализации
        private void printErrorAttribute(Object sender, XmlAttributeEventArgs args)
        {
            // Logs the position of the unknown attribute and throws, which aborts deserialization;
            // the generic catch in SendDirectRequest then reports error code 10000.
            var str = string.Format("{0}\nUnknown Attribute :{1}\nLine: {2}\nPos :{3}",
                sender, args.Attr, args.LineNumber, args.LinePosition);
            PluginContext.Log.Error(str);

            throw new Exception(str);
        }
        private void printErrorElement(Object sender, XmlElementEventArgs args)
        {
            var str = string.Format("{0}\nUnknown Element : {1}\nLine: {2}\nPos :{3}",
                sender, args.Element, args.LineNumber, args.LinePosition);
            PluginContext.Log.Error(str);
            throw new Exception(str);
        }
        private void printErrorNode(Object sender, XmlNodeEventArgs args)
        {
            var str = string.Format("{0}\nUnknown Node : {1}\nLine: {2}\nPos :{3}", sender, args.Name,  args.LineNumber,  args.LinePosition);
            PluginContext.Log.Error(str);
            throw new Exception(str);
        }
        /// <summary>
        /// Registers the three handlers so that a reply with any attribute, element or node not
        /// mapped on TResponse fails the whole request instead of being silently skipped.
        /// </summary>
        private XmlDeserializationEvents CatchXmlError()
        {
            var events = new XmlDeserializationEvents();

            events.OnUnknownAttribute += new XmlAttributeEventHandler(printErrorAttribute);

            events.OnUnknownElement += new XmlElementEventHandler(printErrorElement);

            events.OnUnknownNode += new XmlNodeEventHandler(printErrorNode);

            return events;
        }

        public (TResponse, ErrorResponse) SendDirectRequest<TRequest, TResponse>(TRequest requestData) where TResponse: class
        {
            PluginContext.Log.Info("Uploader.SendDirectRequest :: started.");
            // Starts as (default response, null error); on success only Item1 is set, and on
            // failure only Item2, since deserialization is the last step in the try block.
            var result = new ValueTuple<TResponse, ErrorResponse>(default(TResponse), null);
            ErrorResponse error = null;
            try
			{
                //Сериализация и десериализация в XML
                var serXml = new XmlSerializer(typeof(TRequest));
                string strValue = string.Empty;
                //Сериализация объекта в XML-строку
                using (var requestWriter = new Utf8StringWriter())
                {
                    using (XmlWriter xmlWriter = XmlWriter.Create(requestWriter))
                    {
                        serXml.Serialize(xmlWriter, requestData);
                        // Namespaces are stripped from the serialized request before it is sent.
                        strValue = PluginHelpers.RemoveAllNamespaces(requestWriter.ToString()); // убираем все наимен.
                    }
                }
                PluginHelpers.Debug(PluginContext.Log, "Uploader.SendDirectRequest :: Request " + url + " =>\n" + strValue);
                var responseString = string.Empty;
                var request = new HttpRequestMessage
                {
                    Content = new StringContent(strValue, Encoding.UTF8, "text/xml"),
                    RequestUri = new Uri(url),
                    Method = new HttpMethod("TD10")
                };
                // Blocks the caller synchronously; the continuation converts a timeout (canceled
                // task) and a transport fault into exceptions with readable messages before Result
                // is read.
                var response = client.SendAsync(request).ContinueWith((x) =>
                {
                    if (x.IsCanceled) throw new Exception("Operation was canceled by timeout.", x.Exception);
                    if (x.IsFaulted) throw new Exception("Operation faulted.", x.Exception);
                    return x.Result;
                }).GetAwaiter().GetResult();
                // A non-success status is thrown so it lands in the generic catch, e.g. a 500
                // reply yields code 10000 with the reason phrase and status.
                if(!response.IsSuccessStatusCode)
					throw new ArgumentException(string.Format("{0} ({1}).", response.ReasonPhrase, response.StatusCode));
                responseString = response.Content.ReadAsStringAsync().Result;

				// An empty body is treated as a failure rather than passed to the deserializer.
				if (String.IsNullOrEmpty(responseString))
					throw new ArgumentNullException("Data not received from device");
                
                PluginHelpers.Debug(PluginContext.Log, "Uploader.SendDirectRequest :: Response =>\n" + responseString);
                var deSerXml = new XmlSerializer(typeof(TResponse));
                using (StringReader textReader = new StringReader(responseString))
                {
                    using (XmlReader xmlReader = XmlReader.Create(textReader))
                    {
                        result.Item1 = (TResponse)deSerXml.Deserialize(xmlReader, CatchXmlError());
                    }
                }
            }
            catch (System.Net.WebException ex)
            {
                // Clearing the flag makes the next IsConnected read re-probe the device.
                _isConnected = false;
                // Code 20000 marks a WebException, so callers can tell network errors apart.
                error = new ErrorResponse { ErrorCode = 20000, ErrorMessage = ex.Message };
                PluginContext.Log.Error("Uploader.SendDirectRequest (WebException) :: " + ex.Message, ex);
                result.Item2 = error;
            }
            catch (Exception ex)
            {
                _isConnected = false;
                // Code 10000 covers every other failure: timeout, HTTP status, empty body, and XML
                // that does not match TResponse.
                error = new ErrorResponse { ErrorCode = 10000, ErrorMessage = ex.Message };
                PluginContext.Log.Error("Uploader.SendDirectRequest (Exception) :: " + ex.Message, ex);
                result.Item2 = error;
            }

            PluginContext.Log.Info("Uploader.SendDirectRequest :: finished.");
            return result;
        }

        public void Dispose()
        {
            // Releases the shared client, so no request can be sent through this instance
            // afterwards.
            client?.Dispose();
            PluginContext.Log.Info("TimeRecorderTd10Plugin.Uploader :: finished.");
        }
    }
}
