// Stand-in for the host's cloud API client (the vendor's cloud is not to be had).
using System;
using System.IO;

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
        public Stream CallWebAndGetStream<T>(string path, T data)
        {
            throw new NotSupportedException($"Cloud path '{path}' is not served.");
        }
    }
}
