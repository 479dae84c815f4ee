// Stand-in for the host's cloud API client and the vendor's cloud behind it (the cloud is not to be had): the posted
// turnouts are kept in a JSON file that the host names under its run's folder, so every terminal and later runs see
// them, and the open shifts are computed from them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Brarovo.Front.Api.CloudApi.Client
{
    /// <summary>Marks a class whose [CloudOperation] methods the cloud may call.</summary>
    public interface ICloudServiceFactory
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CloudOperationAttribute : Attribute
    {
    }

    public class CloudApiClient
    {
        private static readonly object sync = new object();
        private static readonly List<ICloudServiceFactory> factories = new List<ICloudServiceFactory>();

        /// <summary>The file that holds what the cloud was sent; the host sets it.</summary>
        public static string DataFile { get; set; }

        public Stream CallWebAndGetStream<T>(string path, T data)
        {
            lock (sync)
            {
                var stored = File.Exists(DataFile) ? JArray.Parse(File.ReadAllText(DataFile)) : new JArray();
                var answer = new JArray();
                switch (path)
                {
                    case "/api/internal/clock-in/save-clock-data":
                        foreach (var turnout in JArray.FromObject(data))
                            stored.Add(turnout);
                        File.WriteAllText(DataFile, stored.ToString());
                        break;
                    case "/api/internal/attendance/get-open":
                        // An open shift is an IN turnout (state 0 on the wire) that no later turnout of the same id closes.
                        foreach (var turnout in stored.Where((t, i) => (int)t["state"] == 0 && !stored.Skip(i + 1).Any(later => (ulong)later["id"] == (ulong)t["id"])))
                            answer.Add(new JObject
                            {
                                ["user_id"] = turnout["user_id"],
                                ["card_id"] = int.Parse((string)turnout["card_id"]),
                                ["id"] = turnout["id"],
                                ["state_time"] = turnout["state_time"],
                                ["state"] = turnout["state"]
                            });
                        break;
                    default:
                        throw new NotSupportedException($"Cloud path '{path}' is not served.");
                }
                var reply = new JObject { ["error"] = false, ["warning"] = false, ["data"] = answer, ["formValidationError"] = false };
                return new MemoryStream(Encoding.UTF8.GetBytes(reply.ToString()));
            }
        }

        /// <summary>Lets the cloud call the factory's [CloudOperation] methods until the returned handle is disposed.</summary>
        public IDisposable AddServiceFactory(ICloudServiceFactory factory)
        {
            lock (sync)
                factories.Add(factory);
            return Disposable.Create(() => { lock (sync) factories.Remove(factory); });
        }

        /// <summary>The cloud's call of a [CloudOperation] method by its name.</summary>
        public static void CallOperation(string name)
        {
            var call = factories.ToList().SelectMany(f => f.GetType().GetMethods()
                    .Where(m => m.Name == name && m.GetCustomAttribute<CloudOperationAttribute>() != null)
                    .Select(m => new { Factory = f, Method = m }))
                .FirstOrDefault() ?? throw new InvalidOperationException($"No cloud operation '{name}' is registered.");
            call.Method.Invoke(call.Factory, null);
        }
    }
}
