// Working replacement of the Ninject dependency injection kernel (stubs/Ninject): bindings to a type,
// a constant or a method, singleton scope, constructor arguments by type, property values,
// constructor injection (non-public constructors when the settings allow) and implicit self-binding
// of concrete classes. Only the members that part 001 calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Ninject
{
    public sealed class NinjectSettings
    {
        public bool InjectNonPublic { get; set; }
        /// <summary>
        /// Never read in this stub; Ninject, when this is true, loads extension modules it finds in
        /// the application folder.
        /// </summary>
        public bool LoadExtensions { get; set; } = true;
    }

    public class ActivationException : Exception
    {
        public ActivationException(string message) : base(message) { }
    }

    /// <summary>The member being injected (a constructor parameter); null for a request from the kernel.</summary>
    public interface ITarget
    {
        MemberInfo Member { get; }
        Type Type { get; }
        string Name { get; }
    }

    public interface IRequest
    {
        Type Service { get; }
        ITarget Target { get; }
    }

    public interface IContext
    {
        IKernel Kernel { get; }
        IRequest Request { get; }
    }

    public interface IKernel : IDisposable
    {
        IBindingToSyntax<T> Bind<T>();
        IBindingToSyntax<object> Bind(Type service);
        void Unbind<T>();
        void Unbind(Type service);
        /// <summary>Resolves the service; throws <see cref="ActivationException"/> when it cannot.</summary>
        object Get(Type service, string name = null);
        /// <summary>Resolves the service, or null when there is no binding.</summary>
        object TryGet(Type service, string name = null);
        IEnumerable<object> GetAll(Type service, string name = null);
        bool HasBinding(Type service, string name = null);
    }

    public interface IBindingToSyntax<in T>
    {
        IBindingWhenInNamedWithOrOnSyntax To<TImplementation>() where TImplementation : T;
        IBindingWhenInNamedWithOrOnSyntax ToConstant(T value);
        IBindingWhenInNamedWithOrOnSyntax ToMethod(Func<IContext, T> method);
    }

    public interface IBindingWhenInNamedWithOrOnSyntax
    {
        IBindingWhenInNamedWithOrOnSyntax InSingletonScope();
        IBindingWhenInNamedWithOrOnSyntax Named(string name);
        /// <summary>Passes the value to the constructor parameter of type <typeparamref name="TValue"/>.</summary>
        IBindingWhenInNamedWithOrOnSyntax WithConstructorArgument<TValue>(TValue value);
        IBindingWhenInNamedWithOrOnSyntax WithPropertyValue(string name, object value);
    }

    public static class ResolutionExtensions
    {
        public static T Get<T>(this IKernel kernel) => (T)kernel.Get(typeof(T));
        public static T TryGet<T>(this IKernel kernel) => (T)kernel.TryGet(typeof(T));
    }

    public class StandardKernel : IKernel
    {
        private readonly NinjectSettings _settings;
        private readonly List<Binding> _bindings = new List<Binding>();
        private readonly List<IDisposable> _created = new List<IDisposable>();
        private readonly object _lock = new object();
        private bool _isDisposed;

        public StandardKernel() : this(new NinjectSettings()) { }

        public StandardKernel(NinjectSettings settings)
        {
            _settings = settings;
        }

        public IBindingToSyntax<T> Bind<T>() => new BindingBuilder<T>(AddBinding(typeof(T)));

        public IBindingToSyntax<object> Bind(Type service) => new BindingBuilder<object>(AddBinding(service));

        public void Unbind<T>() => Unbind(typeof(T));

        public void Unbind(Type service)
        {
            lock (_lock)
            {
                _bindings.RemoveAll(binding => binding.Service == service);
            }
        }

        public object Get(Type service, string name = null) => Resolve(service, name, null, true);

        public object TryGet(Type service, string name = null) => Resolve(service, name, null, false);

        public IEnumerable<object> GetAll(Type service, string name = null)
        {
            lock (_lock)
            {
                return FindBindings(service, name).Select(binding => Activate(binding, new Request(service, null))).ToList();
            }
        }

        public bool HasBinding(Type service, string name = null)
        {
            lock (_lock)
            {
                return FindBindings(service, name).Any();
            }
        }

        public void Dispose()
        {
            List<IDisposable> created;
            lock (_lock)
            {
                if (_isDisposed) { return; }
                _isDisposed = true;
                created = _created.ToList();
                _created.Clear();
                _bindings.Clear();
            }

            // Singletons the kernel built are disposed, newest first; constants belong to the caller.
            for (var index = created.Count - 1; index >= 0; index--)
            {
                created[index].Dispose();
            }
        }

        private Binding AddBinding(Type service)
        {
            var binding = new Binding(service);
            lock (_lock)
            {
                ThrowIfDisposed();
                _bindings.Add(binding);
            }

            return binding;
        }

        private List<Binding> FindBindings(Type service, string name) =>
            _bindings.Where(binding => binding.Service == service && (name == null || binding.Name == name)).ToList();

        private object Resolve(Type service, string name, ITarget target, bool required)
        {
            lock (_lock)
            {
                ThrowIfDisposed();
                // With several bindings the newest one wins.
                var binding = FindBindings(service, name).LastOrDefault();
                if (binding == null && name == null && IsSelfBindable(service))
                {
                    binding = new Binding(service) {Implementation = service};
                }

                if (binding == null)
                {
                    if (required) { throw new ActivationException($"No binding is available for '{service}'."); }
                    return null;
                }

                return Activate(binding, new Request(service, target));
            }
        }

        private object Activate(Binding binding, Request request)
        {
            if (binding.IsSingleton && binding.HasInstance) { return binding.Instance; }

            object instance;
            if (binding.HasConstant)
            {
                return binding.Constant;
            }

            if (binding.Method != null)
            {
                instance = binding.Method(new Context(this, request));
            }
            else
            {
                instance = Construct(binding);
            }

            if (binding.IsSingleton)
            {
                binding.Instance = instance;
                binding.HasInstance = true;
                if (instance is IDisposable disposable) { _created.Add(disposable); }
            }

            return instance;
        }

        private object Construct(Binding binding)
        {
            var type = binding.Implementation;
            // Attributes are not looked at here, so a constructor marked [Inject] gets no
            // preference and [Inject] properties are never set, unlike Ninject, which uses the
            // marked constructor and injects the marked properties.
            var flags = BindingFlags.Instance | BindingFlags.Public | (_settings.InjectNonPublic ? BindingFlags.NonPublic : 0);
            // The constructor with the most parameters that can all be supplied is used.
            var constructor = type.GetConstructors(flags)
                .OrderByDescending(info => info.GetParameters().Length)
                .FirstOrDefault(info => info.GetParameters().All(parameter => CanSupply(binding, parameter)));
            if (constructor == null)
            {
                throw new ActivationException($"No constructor of '{type}' can be satisfied.");
            }

            var arguments = constructor.GetParameters().Select(parameter => Supply(binding, constructor, parameter)).ToArray();
            var instance = constructor.Invoke(arguments);
            foreach (var pair in binding.PropertyValues)
            {
                var property = type.GetProperty(pair.Key, flags);
                if (property == null) { throw new ActivationException($"'{type}' has no property '{pair.Key}'."); }
                property.SetValue(instance, pair.Value);
            }

            return instance;
        }

        private bool CanSupply(Binding binding, ParameterInfo parameter) =>
            binding.ConstructorArguments.Any(argument => argument.Key == parameter.ParameterType)
            || FindBindings(parameter.ParameterType, null).Any()
            || IsSelfBindable(parameter.ParameterType)
            || parameter.HasDefaultValue;

        private object Supply(Binding binding, ConstructorInfo constructor, ParameterInfo parameter)
        {
            var argument = binding.ConstructorArguments.FirstOrDefault(pair => pair.Key == parameter.ParameterType);
            if (argument.Key != null) { return argument.Value; }

            if (!FindBindings(parameter.ParameterType, null).Any() && !IsSelfBindable(parameter.ParameterType))
            {
                return parameter.DefaultValue;
            }

            return Resolve(parameter.ParameterType, null, new Target(constructor, parameter), true);
        }

        private static bool IsSelfBindable(Type type) =>
            type.IsClass && !type.IsAbstract && !type.IsGenericTypeDefinition && type != typeof(string) && !typeof(Delegate).IsAssignableFrom(type);

        private void ThrowIfDisposed()
        {
            if (_isDisposed) { throw new ObjectDisposedException(nameof(StandardKernel)); }
        }

        private sealed class Binding
        {
            public Binding(Type service) { Service = service; }
            public Type Service { get; }
            public string Name { get; set; }
            public Type Implementation { get; set; }
            public Func<IContext, object> Method { get; set; }
            public object Constant { get; set; }
            public bool HasConstant { get; set; }
            public bool IsSingleton { get; set; }
            public object Instance { get; set; }
            public bool HasInstance { get; set; }
            public List<KeyValuePair<Type, object>> ConstructorArguments { get; } = new List<KeyValuePair<Type, object>>();
            public Dictionary<string, object> PropertyValues { get; } = new Dictionary<string, object>();
        }

        private sealed class BindingBuilder<T> : IBindingToSyntax<T>, IBindingWhenInNamedWithOrOnSyntax
        {
            private readonly Binding _binding;

            public BindingBuilder(Binding binding) { _binding = binding; }

            public IBindingWhenInNamedWithOrOnSyntax To<TImplementation>() where TImplementation : T
            {
                _binding.Implementation = typeof(TImplementation);
                return this;
            }

            public IBindingWhenInNamedWithOrOnSyntax ToConstant(T value)
            {
                _binding.Constant = value;
                _binding.HasConstant = true;
                return this;
            }

            public IBindingWhenInNamedWithOrOnSyntax ToMethod(Func<IContext, T> method)
            {
                _binding.Method = context => method(context);
                return this;
            }

            public IBindingWhenInNamedWithOrOnSyntax InSingletonScope()
            {
                _binding.IsSingleton = true;
                return this;
            }

            public IBindingWhenInNamedWithOrOnSyntax Named(string name)
            {
                _binding.Name = name;
                return this;
            }

            public IBindingWhenInNamedWithOrOnSyntax WithConstructorArgument<TValue>(TValue value)
            {
                _binding.ConstructorArguments.Add(new KeyValuePair<Type, object>(typeof(TValue), value));
                return this;
            }

            public IBindingWhenInNamedWithOrOnSyntax WithPropertyValue(string name, object value)
            {
                _binding.PropertyValues[name] = value;
                return this;
            }
        }

        private sealed class Request : IRequest
        {
            public Request(Type service, ITarget target) { Service = service; Target = target; }
            public Type Service { get; }
            public ITarget Target { get; }
        }

        private sealed class Target : ITarget
        {
            private readonly ParameterInfo _parameter;
            public Target(MemberInfo member, ParameterInfo parameter) { Member = member; _parameter = parameter; }
            public MemberInfo Member { get; }
            public Type Type => _parameter.ParameterType;
            public string Name => _parameter.Name;
        }

        private sealed class Context : IContext
        {
            public Context(IKernel kernel, IRequest request) { Kernel = kernel; Request = request; }
            public IKernel Kernel { get; }
            public IRequest Request { get; }
        }
    }
}
