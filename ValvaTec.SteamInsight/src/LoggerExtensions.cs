/*
 * Declares cached logging delegates for the app info reader and exposes them as ILogger extension
 * methods, each with its own event id and level. The three error and one warning messages cover a
 * missing file, an unsupported file version, a failed entry and an unexpected property type.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;

namespace ValvaTec.SteamInsight
{
	internal static class LoggerExtensions
	{
		/// <summary>
		/// LoggerMessage.Define parses the template once, so each call only formats the arguments.
		/// Passing default as the exception logs without one.
		/// </summary>
		private static readonly Action<ILogger, string, Exception> AppInfoFileNotFoundAction =
			LoggerMessage.Define<string>(
				LogLevel.Error,
				new EventId(1, nameof(AppInfoFileNotFound)),
				"The app info file at {Path} doesn't exist.");

		private static readonly Action<ILogger, uint, Exception> AppInfoFileVersionUnsupportedAction =
			LoggerMessage.Define<uint>(
				LogLevel.Error,
				new EventId(2, nameof(AppInfoFileVersionUnsupported)),
				"The version {Version} of the app info file is unsupported.");

		private static readonly Action<ILogger, int, Exception> AppInfoReadFailedAction =
			LoggerMessage.Define<int>(
				LogLevel.Error,
				new EventId(3, nameof(AppInfoReadFailed)),
				"Tried to read entry with app ID {AppId}.");

		private static readonly Action<ILogger, SteamAppInfoReader.PropertyType, Exception> AppInfoPropertyTypeUnexpectedAction =
			LoggerMessage.Define<SteamAppInfoReader.PropertyType>(
				LogLevel.Warning,
				new EventId(4, nameof(AppInfoPropertyTypeUnexpected)),
				"Read unexpected property type {Type}.");

		public static void AppInfoFileNotFound(
			this ILogger logger,
			string appInfoFilePath) =>
			AppInfoFileNotFoundAction(logger, appInfoFilePath, default);

		public static void AppInfoFileVersionUnsupported(
			this ILogger logger,
			in uint version) =>
			AppInfoFileVersionUnsupportedAction(logger, version, default);

		/// <summary>
		/// Only this message carries an exception; ReadAppInfos passes the exception that aborted
		/// reading the entry with this app id.
		/// </summary>
		public static void AppInfoReadFailed(
			this ILogger logger,
			in int appId,
			Exception exception) =>
			AppInfoReadFailedAction(logger, appId, exception);

		public static void AppInfoPropertyTypeUnexpected(
			this ILogger logger,
			SteamAppInfoReader.PropertyType propertyType) =>
			AppInfoPropertyTypeUnexpectedAction(logger, propertyType, default);
	}
}
