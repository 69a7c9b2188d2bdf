/*
 * Uses reflection over its own assembly to find concrete classes whose base chain reaches a closed
 * Singleton<> type, and reads each one's public static Instance field so that the singleton gets
 * created. CreateAllSingletons does this for every such class. GetAllSystems does it only for
 * classes that also derive from System<,,>, and keeps the instances sorted by Name in a static
 * cache. GetIdleSystems filters that cached array and caches its own result. A scan that fails is
 * logged with loader details when it is a ReflectionTypeLoadException, then rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using NLog;
using SOLBETEC.Service.Data;
using SOLBETEC.Service.Systems;
using SOLBETEC.Service.Utilities;

namespace SOLBETEC.Service.Commands
{
	/// <summary>
	/// Discovers types in the assembly we need to instantiate.
	/// </summary>
	internal static class DiscoverTypes
	{
		/// <summary>
		/// Null until GetAllSystems first succeeds; after that it is returned as is and never
		/// rebuilt.
		/// </summary>
		private static ISystem[] _systems = null;
		private static IIdleSystem[] _idleSystems = null;

		private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

		public static void CreateAllSingletons()
		{
			try
			{
				// The field is looked up on each type's own closed base, such as Singleton<Foo>;
				// Singleton<DataStore> in nameof only supplies the field name.
				var singletonInstanceFields = typeof(DiscoverTypes).Assembly.GetTypes()
					.Where(type => !type.IsAbstract && !type.IsInterface)
					.Select(type => FindGenericBaseType(type, typeof(Singleton<>)))
					.Where(singletonType => singletonType != null)
					.Select(singletonType => singletonType.GetField(nameof(Singleton<DataStore>.Instance), BindingFlags.Public | BindingFlags.Static))
					.Where(instanceField => instanceField != null);

				foreach (FieldInfo field in singletonInstanceFields)
				{
					// Just triggering the singleton to be created in the constructor
					field.GetValue(null);
				}
			}
			catch (Exception e)
			{
				LogReflectionTypeLoadException(e);
				throw;
			}
		}

		public static IReadOnlyCollection<ISystem> GetAllSystems()
		{
			try
			{
				if (_systems != null)
				{
					return _systems;
				}

				// A type must derive from both System<,,> and Singleton<>; the cast throws if an
				// Instance is not an ISystem.
				_systems = (
						from type in typeof(DiscoverTypes).Assembly.GetTypes()
						where !type.IsAbstract && !type.IsInterface && FindGenericBaseType(type, typeof(Systems.System<,,>)) != null
						let singletonType = FindGenericBaseType(type, typeof(Singleton<>))
						where singletonType != null
						select new { systemType = type, instanceField = singletonType.GetField(nameof(Singleton<DataStore>.Instance), BindingFlags.Public | BindingFlags.Static) }
						into bundle
						where bundle.instanceField != null
						select new { bundle, system = (ISystem) bundle.instanceField.GetValue(null) }
						into bundle
						orderby bundle.system.Name
						select bundle.system
					)
					.ToArray();
				return _systems;
			}
			catch (Exception e)
			{
				LogReflectionTypeLoadException(e);
				throw;
			}
		}

		public static IReadOnlyCollection<IIdleSystem> GetIdleSystems()
		{
			if (_idleSystems != null)
			{
				return _idleSystems;
			}

			// Goes through GetAllSystems, so the first call here may trigger the full reflection
			// scan and singleton creation.
			_idleSystems = (
					from system in GetAllSystems()
					where system is IIdleSystem
					select (IIdleSystem) system
				)
				.ToArray();
			return _idleSystems;
		}

		private static Type FindGenericBaseType(Type type, Type baseType)
		{
			// Walks up the base chain until a generic type built from baseType is reached, e.g.
			// Foo : Bar, Bar : Singleton<Foo> yields Singleton<Foo>; runs off to null otherwise.
			while (type != null && (!type.IsGenericType || type.GetGenericTypeDefinition() != baseType))
			{
				type = type.BaseType;
			}

			if (type != null && type.IsGenericType && type.GetGenericTypeDefinition() == baseType)
			{
				return type;
			}

			return null;
		}

		private static void LogReflectionTypeLoadException(Exception exception)
		{
			// Other exception types log nothing here; the callers still rethrow them.
			var rex = exception as ReflectionTypeLoadException;
			if (rex == null)
			{
				return;
			}

			var sb = new StringBuilder();
			foreach (var e in rex.LoaderExceptions)
			{
				sb.AppendLine(e.Message);
				var fnfEx = e as FileNotFoundException;
				// FusionLog holds the assembly binding log, when one was recorded.
				if (fnfEx != null && !string.IsNullOrEmpty(fnfEx.FusionLog))
				{
					sb.AppendLine("FileNotFoundException:");
					sb.AppendLine(fnfEx.FusionLog);
				}

				sb.AppendLine();
			}

			_logger.Fatal(exception, "Loader exceptions:\n{loaderExceptionsDetails}", sb.ToString());
		}
	}
}
