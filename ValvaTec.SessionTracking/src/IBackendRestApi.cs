using System;
using System.Net.Http;
using Refit;

namespace ValvaTec.SessionTracking
{
    /// <summary>
    /// Posts one value as the JSON body to the client's base address.
    /// </summary>
    public interface IBackendRestApi<TValue>
    {
        [Post("")]
        IObservable<HttpResponseMessage> Post([Body] TValue value);
    }
}
