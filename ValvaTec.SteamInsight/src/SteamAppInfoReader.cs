/*
 * Parses the binary appinfo.vdf file into a JSON tree, keeping only the few property names needed
 * to find a launch executable. From that tree it builds one SteamExecutableInfo per app. TryRead
 * checks the header, and ReadAppInfos walks each length-prefixed entry. ReadPropertyTable recurses
 * through the typed name/value properties and skips uninteresting ones without allocating strings.
 * Entries that fail to parse are logged and skipped, and the length prefix is used to resume at
 * the next one. The reader keeps per-instance buffers, so a single instance reads one file at a
 * time.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace ValvaTec.SteamInsight
{
	public sealed class SteamAppInfoReader : ISteamAppInfoReader
	{
		/// <summary>
		/// Compared with the first four bytes of the file. Any other value makes TryRead give up
		/// with no results.
		/// </summary>
		private const int FormatVersion = 0x07564427;

		/// <summary>
		/// Type tag byte that precedes every property. It decides how many bytes the value uses.
		/// </summary>
		internal enum PropertyType : byte
		{
			Table = 0,
			String = 1,
			Int32 = 2,
			Float = 3,
			WideString = 5,
			Color = 6,
			UInt64 = 7,
			EndOfTable = 8,
		}

		/// <summary>
		/// Only properties whose names match one of these byte sequences, or that are list indexes,
		/// are materialized; all others are skipped without building a string.
		/// </summary>
		private static readonly IReadOnlyDictionary<string, byte[]> InterestingTableNamesBytes;

		static SteamAppInfoReader()
		{
			var encoding = new UTF8Encoding();
			InterestingTableNamesBytes = new Dictionary<string, byte[]>
			{
				{"appinfo", encoding.GetBytes("appinfo")},
				{"appid", encoding.GetBytes("appid")},
				{"config", encoding.GetBytes("config")},
				{"launch", encoding.GetBytes("launch")},
				{"oslist", encoding.GetBytes("oslist")},
				{"windows", encoding.GetBytes("windows")},
				{"installdir", encoding.GetBytes("installdir")},
				{"executable", encoding.GetBytes("executable")},
				{"arguments", encoding.GetBytes("arguments")},
				{"workingdir", encoding.GetBytes("workingdir")},
			}.ToImmutableDictionary();
		}


		private readonly ILogger logger;

		/// <summary>
		/// Reusable buffers: the StringBuilder for wide strings and the 4096-byte array for
		/// property names. Both are overwritten on each read.
		/// </summary>
		private readonly StringBuilder stringBuilder = new StringBuilder();
		private readonly byte[] reusedStringBytes = new byte[4096];

		public SteamAppInfoReader(ILogger<SteamAppInfoReader> logger)
		{
			this.logger = logger;
		}

		/// <summary>
		/// A null result from TryRead becomes an empty object, which has no "appinfos" array, so
		/// the result is an empty sequence. Apps lacking an id or executable come back null from
		/// TransformToExecutableInfo and are filtered out.
		/// </summary>
		public IEnumerable<SteamExecutableInfo> Read(string appInfoFilePath) =>
			((TryRead(appInfoFilePath) ?? new JObject())
					.Value<JArray>("appinfos")?
					.Select(appInfo => appInfo.Value<JObject>("appinfo"))
					.Select(TransformToExecutableInfo)
					.Where(executableInfo => executableInfo != null)
				?? Enumerable.Empty<SteamExecutableInfo>());

		/// <summary>
		/// Chooses the launch entry whose config.oslist is exactly "windows", compared ordinally.
		/// Failing that, it takes the first entry with a missing or empty oslist. A value such as
		/// "windows,linux" matches neither pass.
		/// </summary>
		private static SteamExecutableInfo? TransformToExecutableInfo(JToken appInfo)
		{
			int? id = appInfo.Value<int?>("appid");
			var config = appInfo.Value<JObject>("config");
			string? installationDirectorySuffixPath = config?.Value<string>("installdir");
			JProperty? launch = config?
				.Value<JObject>("launch")?
				.Properties()
				.FirstOrDefault(property => string.Equals(
					property.Value["config"]?["oslist"]?.Value<string>(),
					"windows",
					StringComparison.Ordinal));
			launch ??= config?
				.Value<JObject>("launch")?
				.Properties()
				.FirstOrDefault(property => string.IsNullOrEmpty(property.Value["config"]?["oslist"]?.Value<string>()));
			JToken? launchProperties = launch?.Value;
			string? unprefixedExecutablePath = launchProperties?.Value<string>("executable");
			string? unprefixedWorkingDirectoryPath = launchProperties?.Value<string>("workingdir");
			string? argumentsString = launchProperties?.Value<string>("arguments");
			(string? validWorkingDirectory, string? validExecutablePath) =
				PrefixPaths(installationDirectorySuffixPath, unprefixedExecutablePath, unprefixedWorkingDirectoryPath);

			// An app without an id or without a combinable executable path produces no entry. A
			// missing working directory or missing arguments are allowed.
			if (!id.HasValue || validExecutablePath == default)
				return default;

			return new SteamExecutableInfo(id.Value, validExecutablePath, validWorkingDirectory, argumentsString);
		}

		/// <summary>
		/// Both paths stay relative to the install directory name. For example, installdir "Game"
		/// with executable "bin/game.exe" gives Path.Combine("Game", "bin/game.exe"). Either path
		/// is null when its own part or installdir is null.
		/// </summary>
		private static (string? WorkingDirectory, string? Executable) PrefixPaths(
			string? installationDirectorySuffixPath,
			string? executableSuffixPath,
			string? workingDirectorySuffixPath)
		{
			string? workingDirectoryPath =
				installationDirectorySuffixPath != default && workingDirectorySuffixPath != default
					? Path.Combine(installationDirectorySuffixPath, workingDirectorySuffixPath)
					: null;
			string? executablePath =
				installationDirectorySuffixPath != default && executableSuffixPath != default
					? Path.Combine(installationDirectorySuffixPath, executableSuffixPath)
					: default;

			return (workingDirectoryPath, executablePath);
		}

		/// <summary>
		/// Scans to the null terminator, rewinds, then reads the whole run including the terminator
		/// and decodes all but the last byte. For "abc\0", bytesCount is 4 and 3 bytes are decoded.
		/// </summary>
		private static string ReadString(BinaryReader reader)
		{
			long beginPosition = reader.BaseStream.Position;

			while (reader.ReadByte() != 0)
			{
				// Empty loop body.
			}

			long endPosition = reader.BaseStream.Position;
			reader.BaseStream.Position = beginPosition;
			int bytesCount = (int)(endPosition - beginPosition);
			byte[] bytes = reader.ReadBytes(bytesCount);

			return Encoding.UTF8.GetString(bytes, 0, bytesCount - 1);
		}

		private static void JumpOverString(BinaryReader reader)
		{
			while (reader.ReadByte() != 0)
			{
				// Empty loop body.
			}
		}

		private static void JumpOverWideString(BinaryReader reader)
		{
			while (reader.ReadUInt16() != 0)
			{
				// Empty loop body.
			}
		}

		/// <summary>
		/// Linear scan of the interesting names with a byte-by-byte comparison. It returns the
		/// dictionary key, so matching names reuse the same string instance.
		/// </summary>
		private static string? ReadNameIfInteresting(in ReadOnlySpan<byte> nameBytes)
		{
			string? name = default;
			foreach ((string candidateName, byte[]? candidateNameBytes) in InterestingTableNamesBytes)
			{
				bool areSame = true;
				if (candidateNameBytes.Length != nameBytes.Length)
					areSame = false;
				else
				{
					for (int byteIndex = 0; byteIndex < nameBytes.Length; byteIndex++)
					{
						if (nameBytes[byteIndex] != candidateNameBytes[byteIndex])
						{
							areSame = false;
							break;
						}
					}
				}

				if (areSame)
				{
					name = candidateName;
					break;
				}
			}

			return name;
		}

		/// <summary>
		/// Entries of a list, such as the launch entries "0", "1", …, are named by their index and
		/// are kept as well.
		/// </summary>
		private static string? ReadNameIfIndex(in ReadOnlySpan<byte> nameBytes)
		{
			// Examples: "0" gives "0", while "1a" and an empty name give null.
			if (nameBytes.IsEmpty)
				return default;

			foreach (byte nameByte in nameBytes)
			{
				if (nameByte < (byte)'0' || nameByte > (byte)'9')
					return default;
			}

			return Encoding.ASCII.GetString(nameBytes);
		}

		/// <summary>
		/// Returns null after logging when the file is missing or its version differs. Otherwise
		/// the tree has version, universe and appinfos properties.
		/// </summary>
		private JObject? TryRead(string appInfoFilePath)
		{
			if (!File.Exists(appInfoFilePath))
			{
				logger.AppInfoFileNotFound(appInfoFilePath);
				return default;
			}

			using var fileStream = File.OpenRead(appInfoFilePath);
			using var reader = new BinaryReader(fileStream);
			uint version = reader.ReadUInt32();
			if (version != FormatVersion)
			{
				logger.AppInfoFileVersionUnsupported(version);
				return default;
			}

			uint universe = reader.ReadUInt32();
			JArray appInfos = ReadAppInfos(reader);
			return new JObject
			{
				{"version", version},
				{"universe", universe},
				{"appinfos", appInfos},
			};
		}

		private JArray ReadAppInfos(BinaryReader reader)
		{
			Stream stream = reader.BaseStream;
			var appInfos = new JArray();
			while (true)
			{
				// An app id of zero ends the list of entries.
				int appId = reader.ReadInt32();
				if (appId == default)
					break;

				int size = reader.ReadInt32();
				long beginPosition = stream.Position;
				try
				{
					// Fixed header of 4 + 4 + 8 + 20 + 4 = 40 bytes between the size field and the
					// property table.
					const int skippedPropertiesBeforeDataSizeInBytes =
						sizeof(uint) + // Info state.
						sizeof(uint) + // Last updated.
						sizeof(ulong) + // Access token.
						sizeof(byte) * 20 + // Checksum of the application metadata.
						sizeof(uint); // Changenumber of the application metadata.
					stream.Position += skippedPropertiesBeforeDataSizeInBytes;
					appInfos.Add(ReadPropertyTable(reader));
				}
				catch (Exception exception)
				{
					logger.AppInfoReadFailed(appId, exception);
				}

				// Seeking by the size prefix puts the stream at the next entry, whether the table
				// was read fully, partially or failed.
				stream.Position = beginPosition + size;
			}

			return appInfos;
		}

		/// <summary>
		/// Reads type, null-terminated name and value until the EndOfTable tag. Nested tables
		/// recurse.
		/// </summary>
		private JObject ReadPropertyTable(BinaryReader reader)
		{
			var table = new JObject();
			while (true)
			{
				var propertyType = (PropertyType)reader.ReadByte();
				if (propertyType == PropertyType.EndOfTable)
					break;

				ReadOnlySpan<byte> nameBytes = ReadStringBytes(reader);
				// Names that are neither interesting nor numeric indexes are skipped with the same
				// per-type byte counts as the read path.
				string? name = ReadNameIfInteresting(in nameBytes) ?? ReadNameIfIndex(in nameBytes);
				if (name == default)
				{
					JumpOverProperty(propertyType, reader);
					continue;
				}

				JToken? propertyValue = propertyType switch
				{
					PropertyType.Table => ReadPropertyTable(reader),
					PropertyType.String => ReadString(reader),
					PropertyType.Int32 => reader.ReadInt32(),
					PropertyType.Float => reader.ReadSingle(),
					PropertyType.WideString => ReadWideString(reader),
					PropertyType.Color => new JObject
					{
						{"red", reader.ReadByte()},
						{"green", reader.ReadByte()},
						{"blue", reader.ReadByte()},
					},
					PropertyType.UInt64 => reader.ReadUInt64(),
					_ => default(JToken?),
				};
				// Type tags that are not in the switch add no property.
				if (propertyValue == default)
				{
					logger.AppInfoPropertyTypeUnexpected(propertyType);
					continue;
				}

				// JObject.Add throws on an existing name, so removing first makes the last
				// duplicate win.
				table.Remove(name);
				table.Add(name, propertyValue);
			}

			return table;
		}

		private void JumpOverProperty(PropertyType propertyType, BinaryReader reader)
		{
			switch (propertyType)
			{
				case PropertyType.Table:
					JumpOverPropertyTable(reader);
					break;
				case PropertyType.String:
					JumpOverString(reader);
					break;
				case PropertyType.Int32:
					reader.ReadInt32();
					break;
				case PropertyType.Float:
					reader.ReadSingle();
					break;
				case PropertyType.WideString:
					JumpOverWideString(reader);
					break;
				case PropertyType.Color:
					reader.ReadByte();
					reader.ReadByte();
					reader.ReadByte();
					break;
				case PropertyType.UInt64:
					reader.ReadUInt64();
					break;
				case PropertyType.EndOfTable:
					break;
				default:
					logger.AppInfoPropertyTypeUnexpected(propertyType);
					break;
			}
		}

		/// <summary>
		/// Mirrors ReadPropertyTable without building any objects. Nested tables are skipped
		/// recursively through JumpOverProperty.
		/// </summary>
		private void JumpOverPropertyTable(BinaryReader reader)
		{
			while (true)
			{
				var propertyType = (PropertyType)reader.ReadByte();
				if (propertyType == PropertyType.EndOfTable)
					break;

				JumpOverString(reader);
				JumpOverProperty(propertyType, reader);
			}
		}

		/// <summary>
		/// The returned span points into reusedStringBytes and is only valid until the next call.
		/// ReadPropertyTable therefore matches the name before reading the value.
		/// </summary>
		private ReadOnlySpan<byte> ReadStringBytes(BinaryReader reader)
		{
			int stringSize = 0;
			while (true)
			{
				byte character = reader.ReadByte();
				if (character == default)
					break;

				reusedStringBytes[stringSize++] = character;
			}

			return reusedStringBytes.AsSpan().Slice(0, stringSize);
		}

		/// <summary>
		/// Reads UTF-16 code units up to a zero unit. The builder is cleared after use so the next
		/// call starts empty.
		/// </summary>
		private string ReadWideString(BinaryReader reader)
		{
			while (true)
			{
				char character = (char)reader.ReadUInt16();
				if (character == default)
					break;

				stringBuilder.Append(character);
			}

			string result = stringBuilder.ToString();
			stringBuilder.Clear();
			return result;
		}
	}
}
