// Stand-in (renderer) for CefSharp's JavaScript binding (IJavascriptObjectRepository and its events), only
// the members part 005 calls, plus Bind and Invoke: what the page does when it binds an object
// (CefSharp.BindObjectAsync) and calls one of its methods, so a run or test can act as the page.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CefSharp.Event;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CefSharp.Event
{
	public class JavascriptBindingEventArgs : EventArgs
	{
		public JavascriptBindingEventArgs(IJavascriptObjectRepository objectRepository, string name)
		{
			ObjectRepository = objectRepository;
			ObjectName = name;
		}

		public IJavascriptObjectRepository ObjectRepository { get; }
		public string ObjectName { get; }
	}
}

namespace CefSharp
{
	public class BindingOptions
	{
		public static BindingOptions DefaultBinder => new BindingOptions();
		public bool CamelCaseJavascriptNames { get; set; } = true;
	}

	public interface IJavascriptObjectRepository
	{
		event EventHandler<JavascriptBindingEventArgs> ResolveObject;
		event EventHandler<JavascriptBindingEventArgs> ObjectBoundInJavascript;
		void Register(string name, object objectToBind, bool isAsync = false, BindingOptions options = null);
		bool IsBound(string name);
	}

	public sealed class JavascriptObjectRepository : IJavascriptObjectRepository
	{
		private readonly Dictionary<string, object> _objects = new Dictionary<string, object>();
		private readonly IWebBrowser _browser;

		internal JavascriptObjectRepository(IWebBrowser browser) => _browser = browser;

		public event EventHandler<JavascriptBindingEventArgs> ResolveObject;
		public event EventHandler<JavascriptBindingEventArgs> ObjectBoundInJavascript;

		public void Register(string name, object objectToBind, bool isAsync = false, BindingOptions options = null)
		{
			if (objectToBind == null)
				throw new ArgumentNullException(nameof(objectToBind));
			lock (_objects)
			{
				if (_objects.ContainsKey(name))
					throw new ArgumentException($"An object named '{name}' is already registered.", nameof(name));
				_objects[name] = objectToBind;
			}
		}

		public bool IsBound(string name)
		{
			lock (_objects)
				return _objects.ContainsKey(name);
		}

		/// <summary>Whether the page could bind the named objects: each is registered, or something resolves them.</summary>
		internal bool CanBind(IEnumerable<string> names) => ResolveObject != null || names.All(IsBound);

		/// <summary>
		/// The page binds the named objects: each one not registered yet is asked for through
		/// ResolveObject, and each registered one is then reported bound. Gives the names bound.
		/// </summary>
		public string[] Bind(params string[] names)
		{
			var bound = new List<string>();
			foreach (var name in names)
			{
				if (!IsBound(name))
					ResolveObject?.Invoke(this, new JavascriptBindingEventArgs(this, name));
				if (!IsBound(name))
					continue;
				Cef.Log(_browser, "bound " + name);
				bound.Add(name);
				ObjectBoundInJavascript?.Invoke(this, new JavascriptBindingEventArgs(this, name));
			}
			return bound.ToArray();
		}

		/// <summary>
		/// The page calls a method of a bound object by its JavaScript (camel case) name; each
		/// argument is converted to the parameter's type. Gives what the method returns.
		/// </summary>
		public object Invoke(string objectName, string methodName, params object[] args)
		{
			object target;
			lock (_objects)
				if (!_objects.TryGetValue(objectName, out target))
					throw new InvalidOperationException($"No object named '{objectName}' is bound.");

			args = args ?? new object[0];
			var method = target.GetType()
				.GetMethods(BindingFlags.Public | BindingFlags.Instance)
				.FirstOrDefault(candidate => string.Equals(candidate.Name, methodName, StringComparison.OrdinalIgnoreCase)
				                             && candidate.GetParameters().Length == args.Length);
			if (method == null)
				throw new MissingMethodException(objectName, methodName);

			var parameters = method.GetParameters();
			var converted = new object[args.Length];
			for (var i = 0; i < args.Length; i++)
				converted[i] = Convert(args[i], parameters[i].ParameterType);

			Cef.Log(_browser, $"call: {objectName}.{methodName}({string.Join(", ", converted.Select(arg => JsonConvert.SerializeObject(arg)))})");
			try
			{
				return method.Invoke(target, converted);
			}
			catch (TargetInvocationException exception) when (exception.InnerException != null)
			{
				throw exception.InnerException;
			}
		}

		private static object Convert(object value, Type type)
		{
			if (value is JToken token)
				return token.Type == JTokenType.Null ? null : token.ToObject(type);
			if (value == null || type.IsInstanceOfType(value))
				return value;
			return JToken.FromObject(value).ToObject(type);
		}
	}
}
