/*
 * Static helpers used across the plugin. They trim strings, build error responses from numeric
 * codes, read the server URL from config.xml, map enums to and from their EnumMember text, strip
 * XML namespaces and write debug-only log lines. Two JSON files under "storage" in the plugin's
 * data directory hold a user list and pending turnouts. Each file is rewritten in full on save and
 * read in full on load. Read or parse failures yield an empty list rather than an exception.
 */
using Newtonsoft.Json;
using Brarovo.Front.Api.TimeRecorderTd10Plugin.Dtos;
using Brarovo.Front.Api.TimeRecorderTd10Plugin.ExternalOperationDtos;
using Brarovo.Front.Api.TimeRecorderTd10Plugin.Properties;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Brarovo.Front.Api.TimeRecorderTd10Plugin
{
    internal static class PluginHelpers
    {
        /// <summary>
        /// Used only by Debug(object), so that logging an object graph containing reference cycles
        /// does not throw.
        /// </summary>
        private static JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        public const string FrontName = "Time Recorder";

        /// <summary>
        /// Возвращает substr из текущей строки
        /// </summary>
        public static string SubStr(this string str, int length)
        {
            // Null or empty input gives an empty string, and any other input is trimmed before it
            // is cut. For example, "  abcdef " with length 3 gives "abc", and with length 10 gives
            // "abcdef".
            if (string.IsNullOrEmpty(str))
            {
                return string.Empty;
            }

            if (str.Trim().Length <= length)
            {
                return str.Trim();
            }

            return str.Trim().Substring(0, length);
        }

        /// <summary>
        /// A null code gives a response with code 10000 and a fixed message, and 0 gives null,
        /// meaning no error. Any other code gives that code plus the EnumMember text of the
        /// matching EnumErrorCodes member, or an empty string when there is none.
        /// </summary>
        public static ErrorResponse GetErrorResult(int? errorCode, ErrorResponse error)
        {
            ErrorResponse result = null;
            if (errorCode != null)
            {
                if ((int)errorCode != 0)
                {
                    result = new ErrorResponse
                    {
                        ErrorCode = (int)errorCode,
                        ErrorMessage = ((EnumErrorCodes)errorCode).GetEnumMemberValue() ?? string.Empty
                    };
                }
            }
            else
            {
                result = new ErrorResponse
                {
                    ErrorCode = 10000,
                    ErrorMessage = "Данные не получены."
                };
            }

            return result;
        }

        public static string GetBraratroServerUrl(this IPluginIntegrationService integration)
        {
            var serverUrl = string.Empty;
            try
            {
                // Looks for config.xml two directories above the configs directory and reads the
                // direct child element serverUrl of its root. A missing file or element ends in
                // the catch below, so the caller gets an empty string.
                serverUrl = (XElement.Load(Path.Combine(integration.GetConfigsDirectoryPath(), "..", "..", "config.xml")) ?? throw new Exception("File 'config.xml' not found."))
                                        .XPathSelectElement("./serverUrl")?.Value ?? throw new Exception("Server Url in 'config.xml' not found.");
                Debug(PluginContext.Log, $"Server Url : {serverUrl}");
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Server url not found.", e);
            }

            return serverUrl;
        }

        private static string UserListFilename()
        {
            // The folder is created on each call if absent, so callers can write without checking
            // it first.
            var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "storage");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            return Path.Combine(path, "user_storage.json");
        }

        /// <summary>
        /// A null list is saved as an empty JSON array and returned in its place, so the caller
        /// always gets a non-null list. Plain indented settings are used here, so property names
        /// are written as declared rather than camel-cased.
        /// </summary>
        public static List<UserListStorage> SaveInStorage(this List<UserListStorage> userList)
        {
            if (userList == null)
            {
                userList = new List<UserListStorage>();
            }

            File.WriteAllText(UserListFilename(), JsonConvert.SerializeObject(userList,
                                                            new JsonSerializerSettings { Formatting = Formatting.Indented }), Encoding.UTF8);
            return userList;
        }

        public static void CleanUserList()
        {
            File.Delete(UserListFilename());
        }

        public static List<UserListStorage> LoadFromUserStorage()
        {
            var userList = new List<UserListStorage>();
            try
            {
                // A missing or unparsable file leaves the empty list in place. A file whose
                // content is the JSON literal null yields null.
                userList = JsonConvert.DeserializeObject<List<UserListStorage>>(File.ReadAllText(UserListFilename()));

            }
            catch
            {
                // ignored
            }

            return userList;
        }

        private static string StorageFilename()
        {
            var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "storage");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            return Path.Combine(path, "td10storage.json");
        }

        public static void SaveInStorage(this List<NotifyTurnout> turnouts)
        {
            if (turnouts == null)
            {
                turnouts = new List<NotifyTurnout>();
            }

            File.WriteAllText(StorageFilename(), JsonConvert.SerializeObject(turnouts,
                                new JsonSerializerSettings { Formatting = Formatting.Indented }), Encoding.UTF8);
        }

        /// <summary>
        /// Loads the stored turnouts, removes some and always rewrites the file, even when nothing
        /// is removed or the list is empty.
        /// </summary>
        public static void CleanStorageOnClose(DateTime dateTime)
        {
            var turnouts = LoadFromTurnoutStorage();
            if (turnouts.Any())
            {
                // Delete IN states after business day change (Issue 33635)
                var toDelete = turnouts.Where(x => x.StateTime > dateTime && x.State == EnumStampIndexState.IN);
                Debug(PluginContext.Log, "CleanStorageOnClose :: remove turnouts Where(x => x.StateTime > dateTime && x.State == EnumStampIndexState.IN)");
                Debug(PluginContext.Log, turnouts);
                turnouts.RemoveAll(x => toDelete.Contains(x));
            }
            turnouts.SaveInStorage();
        }

        public static List<NotifyTurnout> LoadFromTurnoutStorage()
        {
            List<NotifyTurnout> pendingTurnouts = new List<NotifyTurnout>();
            try
            {
                // The ?? turns a file holding JSON null into an empty list. Other failures are
                // logged with their message only, and the empty list is returned.
                pendingTurnouts = JsonConvert.DeserializeObject<List<NotifyTurnout>>(File.ReadAllText(StorageFilename())) ?? new List<NotifyTurnout>();
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("LoadFromTurnoutStorage :: "+ e.Message);
            }
            return pendingTurnouts;

        }

        /// <summary>
        /// Makes a deep copy by serializing with default Newtonsoft settings and reading the result
        /// back, so only state that serializes is copied. A failure while deserializing gives
        /// default(T), but a failure while serializing is not caught.
        /// </summary>
        public static T Clone<T>(this T obj)
        {
            var cloned = default(T);
            var serialized = JsonConvert.SerializeObject(obj);
            try
            {
                cloned = JsonConvert.DeserializeObject<T>(serialized);
            }
            catch
            {
                // ignored
            }

            return cloned;
        }

        /// <summary>
        /// Finds the declared member whose name equals value.ToString() and returns its EnumMember
        /// Value. It gives null when the attribute is absent or no member matches, for example an
        /// undefined value such as 999, whose ToString is "999".
        /// </summary>
        public static string GetEnumMemberValue<T>(this T value) where T : Enum
        {
            return value.GetType()
                        .GetTypeInfo()
                        .DeclaredMembers
                        .SingleOrDefault(x => x.Name == value.ToString())
                        ?.GetCustomAttribute<EnumMemberAttribute>(false)
                        ?.Value;
        }

        /// <summary>
        /// Scans members in declaration order and returns the first whose EnumMember Value equals
        /// str, comparing case-sensitively; with no match it returns default(T), the zero value.
        /// Each member must carry exactly one EnumMember attribute, or Single throws.
        /// </summary>
        public static T EnumMemberValueToEnum<T>(this string str) where T : Enum
        {
            Type type = typeof(T);
            foreach (string name in Enum.GetNames(typeof(T)))
            {
                var attribute = type.GetField(name)
                    .GetCustomAttributes(typeof(EnumMemberAttribute), true)
                    .Cast<EnumMemberAttribute>()
                    .Single();
                if (attribute.Value == str)
                    return (T)Enum.Parse(type, name);
            }
            return default(T);
        }

        public static string RemoveAllNamespaces(this string xmlDocument)
        {
            return RemoveAllNamespaces(XElement.Parse(xmlDocument)).ToString();
        }

        /// <summary>
        /// Rebuilds the tree using local names only. A leaf keeps its text and attributes, while an
        /// element with children keeps only its rebuilt children and loses its own attributes. For
        /// example, &lt;a:Root xmlns:a="u"&gt;&lt;a:Item id="1"&gt;x&lt;/a:Item&gt;&lt;/a:Root&gt;
        /// becomes &lt;Root&gt;&lt;Item id="1"&gt;x&lt;/Item&gt;&lt;/Root&gt;.
        /// </summary>
        private static XElement RemoveAllNamespaces(XElement xmlDocument)
        {
            if (!xmlDocument.HasElements)
            {
                var xElement = new XElement(xmlDocument.Name.LocalName) {Value = xmlDocument.Value};
                foreach (var attribute in xmlDocument.Attributes())
                    xElement.Add(attribute);

                return xElement;
            }
            return new XElement(xmlDocument.Name.LocalName, xmlDocument.Elements().Select(el => RemoveAllNamespaces(el)));
        }

        /// <summary>
        /// ClassName receives the calling member's name, not a class name. The data is serialized
        /// with the cycle-ignoring settings and prefixed with that name, the file name and the line
        /// number.
        /// </summary>
        public static void Debug(this ILog log, object data,
            [CallerMemberName] string ClassName = "",
            [CallerLineNumber] long LineNumber = 0,
            [CallerFilePath] string filename = "")
        {
            var serialized = JsonConvert.SerializeObject(data, jsonSerializerSettings);
            Debug(log, $"{ClassName} (file:{Path.GetFileName(filename)} , line {LineNumber}) ::\n" + serialized);
        }

        public static void Debug(this ILog log, string text)
        {
            // Writes only when Settings.Default.DebugMode is on, at Info level with a "(DEBUG) "
            // prefix.
            if (Settings.Default.DebugMode)
                log.Info("(DEBUG) " + text);

        }
    }
}
