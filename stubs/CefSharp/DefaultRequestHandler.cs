// Stand-in (renderer) for CefSharp.Handler's DefaultRequestHandler, only the members part 005 overrides:
// each answer is what a browser does without a handler.
namespace CefSharp.Handler
{
	public class DefaultRequestHandler : IRequestHandler
	{
		public virtual bool GetAuthCredentials(IWebBrowser browserControl, IBrowser browser, IFrame frame, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback)
		{
			callback?.Dispose();
			return false;
		}

		public virtual bool OnQuotaRequest(IWebBrowser browserControl, IBrowser browser, string originUrl, long newSize, IRequestCallback callback)
		{
			callback?.Dispose();
			return false;
		}

		public virtual IResponseFilter GetResourceResponseFilter(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response) => null;

		public virtual void OnResourceLoadComplete(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, UrlRequestStatus status, long receivedContentLength) { }
	}
}
