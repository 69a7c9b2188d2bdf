// Stand-in (server) of the cloud backend: the data file, its links between records, and the
// GraphQL operations that part 001 sends, answered from it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Backend
{
	internal sealed class DataStore
	{
		/// <summary>A field holding an id string points into the collection named here.</summary>
		private static readonly Dictionary<string, string> Links = new Dictionary<string, string>
		{
			["organization"] = "organizations",
			["location"] = "locations",
			["experience"] = "experiences",
			["game"] = "games",
			["launcher"] = "games",
			["tutorial"] = "games",
		};

		/// <summary>Fields expanded in full in pushed events; other links go out as { id }.</summary>
		private static readonly HashSet<string> EmbeddedInEvents = new HashSet<string> { "game" };

		private readonly string _path;
		private readonly JObject _data;
		public readonly object Lock = new object();

		public string BaseUrl { get; set; }

		public DataStore(string path)
		{
			_path = path;
			_data = JObject.Parse(File.ReadAllText(path));
		}

		public JObject Pusher => (JObject)_data["pusher"];

		public JToken BranchRestrictions => Substitute(_data["steamAppBranchRestrictions"] ?? new JArray());

		public JObject Snapshot() => (JObject)_data.DeepClone();

		public IEnumerable<JObject> Items(string collection) => (_data[collection] as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>();

		public JObject Find(string collection, string id) => Items(collection).FirstOrDefault(item => (string)item["id"] == id);

		public JObject UserByToken(string token) => string.IsNullOrEmpty(token) ? null : Items("users").FirstOrDefault(user => (string)user["token"] == token);

		public JObject StationOfUser(JObject user, string stationId)
		{
			var station = Find("stations", stationId);
			return station != null && (string)station["organization"] == (string)user["organization"] ? station : null;
		}

		public void Save()
		{
			File.WriteAllText(_path, _data.ToString(Formatting.Indented));
		}

		// ---- GraphQL ----

		/// <summary>Runs one operation; the events to push are added to <paramref name="events"/>.</summary>
		public JObject Execute(GraphQlOperation operation, JObject user, List<(string StationId, string Event, JObject Data)> events)
		{
			var data = new JObject();
			var errors = new JArray();
			foreach (var field in operation.Selection)
			{
				try
				{
					var (value, collection) = operation.Type == "mutation" ? Mutate(field, user, events) : Query(field, user);
					data[field.ResultName] = Project(value, field.Selection, collection);
				}
				catch (GraphQlException exception)
				{
					data[field.ResultName] = JValue.CreateNull();
					errors.Add(new JObject { ["message"] = exception.Message, ["path"] = new JArray(field.ResultName) });
				}
			}

			var result = new JObject { ["data"] = data };
			if (errors.Count > 0)
			{
				result["errors"] = errors;
			}

			return result;
		}

		private (JToken, string) Query(GraphQlField field, JObject user)
		{
			switch (field.Name)
			{
				case "me":
					RequireUser(user);
					return (new JObject
					{
						["pusherConfiguration"] = new JObject
						{
							["key"] = Pusher["key"],
							["host"] = BaseUrl.Replace("http://", "ws://"),
							["authEndpoint"] = BaseUrl + "/broadcasting/auth",
							["broadcaster"] = Pusher["broadcaster"] ?? "pusher"
						},
						["token"] = user["token"]
					}, null);
				case "station":
					RequireUser(user);
					var stationId = (string)field.Arguments.GetValueOrDefault("stationId");
					return (StationOfUser(user, stationId) ?? throw new GraphQlException($"Station '{stationId}' not found."), "stations");
				default:
					throw new GraphQlException($"Cannot query field '{field.Name}' on type 'Query'.");
			}
		}

		private (JToken, string) Mutate(GraphQlField field, JObject user, List<(string, string, JObject)> events)
		{
			switch (field.Name)
			{
				case "authenticateUser":
					var email = (string)field.Arguments.GetValueOrDefault("email");
					var password = (string)field.Arguments.GetValueOrDefault("password");
					var found = Items("users").FirstOrDefault(candidate => string.Equals((string)candidate["email"], email, StringComparison.OrdinalIgnoreCase) && (string)candidate["password"] == password)
						?? throw new GraphQlException("The email or password is incorrect.");
					return (new JObject { ["canPairStations"] = found["canPairStations"] ?? false, ["token"] = found["token"], ["organization"] = found["organization"] }, null);
				case "storeStation":
					return (StoreStation(RequireUser(user), CamelCased(field.Arguments.GetValueOrDefault("station")), events), "stations");
				case "deleteStation":
					RequireUser(user);
					var deleteId = (string)CamelCased(field.Arguments.GetValueOrDefault("station"))?["id"];
					var deleted = StationOfUser(user, deleteId) ?? throw new GraphQlException($"Station '{deleteId}' not found.");
					deleted.Remove();
					Save();
					return (deleted, "stations");
				case "storeStationGame":
					return (StoreStationGame(RequireUser(user), field.Arguments, events), null);
				default:
					throw new GraphQlException($"Cannot query field '{field.Name}' on type 'Mutation'.");
			}
		}

		private JObject StoreStation(JObject user, JObject input, List<(string, string, JObject)> events)
		{
			if (input == null)
			{
				throw new GraphQlException("Argument 'station' is required.");
			}

			var id = (string)input["id"];
			if (id != null)
			{
				var existing = StationOfUser(user, id) ?? throw new GraphQlException($"Station '{id}' not found.");
				existing.Merge(input, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
				Save();
				events.Add((id, "Station", new JObject { ["station"] = ForEvent(existing) }));
				return existing;
			}

			if (user["canPairStations"]?.Value<bool>() == false)
			{
				throw new GraphQlException("This user cannot pair stations.");
			}

			var organization = (string)user["organization"];
			// A new station starts from the data file's stationDefaults (its settings).
			var station = (JObject)(_data["stationDefaults"]?.DeepClone() ?? new JObject());
			station.Merge(new JObject
			{
				["id"] = NewId(),
				["title"] = input["title"] ?? input["name"] ?? "Station",
				["organization"] = organization,
				["location"] = input["location"] ?? input["locationId"] ?? Items("locations").Where(location => (string)location["organization"] == organization).Select(location => location["id"]).FirstOrDefault(),
				["experience"] = input["experience"] ?? Items("experiences").Select(experience => experience["id"]).FirstOrDefault(),
				["stationGames"] = new JArray()
			});
			((JArray)_data["stations"]).Add(station);
			Save();
			return station;
		}

		private JObject StoreStationGame(JObject user, Dictionary<string, JToken> arguments, List<(string, string, JObject)> events)
		{
			var id = (string)arguments.GetValueOrDefault("id");
			foreach (var station in Items("stations").Where(candidate => (string)candidate["organization"] == (string)user["organization"]))
			{
				var content = (station["stationGames"] as JArray)?.OfType<JObject>().FirstOrDefault(item => (string)item["id"] == id);
				if (content == null)
				{
					continue;
				}

				foreach (var argument in arguments.Where(pair => pair.Key != "id"))
				{
					// Progress, eta and bps keep their value when null is sent; an error is cleared by null.
					if (argument.Value.Type != JTokenType.Null || argument.Key == "errorType" || argument.Key == "errorMessage")
					{
						content[argument.Key] = argument.Value;
					}
				}

				content["updatedAt"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
				Save();
				events.Add(((string)station["id"], "StationGame", new JObject { ["stationGame"] = ForEvent(content) }));
				return content;
			}

			throw new GraphQlException($"Station game '{id}' not found.");
		}

		/// <summary>An input object's keys with a lower-case first letter, so "Name" and "name" both bind.</summary>
		private static JObject CamelCased(JToken input) => input is JObject obj ? new JObject(obj.Properties().Select(property => new JProperty(char.ToLowerInvariant(property.Name[0]) + property.Name.Substring(1), property.Value))) : null;

		private static JObject RequireUser(JObject user) => user ?? throw new GraphQlException("Unauthenticated.");

		private static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();

		/// <summary>Shapes a value by the selection set: links are followed, and lists of related records found.</summary>
		private JToken Project(JToken value, List<GraphQlField> selection, string collection)
		{
			if (value == null || value.Type == JTokenType.Null)
			{
				return JValue.CreateNull();
			}

			if (selection == null)
			{
				return Substitute(value);
			}

			if (value is JArray array)
			{
				return new JArray(array.Select(item => Project(item, selection, collection)));
			}

			if (value.Type == JTokenType.String && collection != null)
			{
				var id = (string)value;
				value = Find(collection, id) ?? new JObject { ["id"] = id };
			}

			if (!(value is JObject obj))
			{
				return Substitute(value);
			}

			var result = new JObject();
			foreach (var field in selection)
			{
				result[field.ResultName] = Project(ResolveField(obj, collection, field.Name), field.Selection, Links.GetValueOrDefault(field.Name) ?? (_data[field.Name] is JArray ? field.Name : null));
			}

			return result;
		}

		/// <summary>A field missing on a record is the list of records of that name pointing back at it, e.g. an organization's locations.</summary>
		private JToken ResolveField(JObject obj, string collection, string name)
		{
			if (obj.TryGetValue(name, out var value))
			{
				return value;
			}

			if (collection != null && _data[name] is JArray)
			{
				var backLink = collection.TrimEnd('s');
				return new JArray(Items(name).Where(item => (string)item[backLink] == (string)obj["id"]));
			}

			return null;
		}

		/// <summary>A record as pushed in an event: links become { id }, a game is sent whole.</summary>
		public JToken ForEvent(JToken value)
		{
			switch (value)
			{
				case JArray array:
					return new JArray(array.Select(ForEvent));
				case JObject obj:
					var result = new JObject();
					foreach (var property in obj.Properties())
					{
						if (Links.TryGetValue(property.Name, out var collection) && property.Value.Type == JTokenType.String)
						{
							var id = (string)property.Value;
							result[property.Name] = EmbeddedInEvents.Contains(property.Name) && Find(collection, id) is JObject linked ? ForEvent(linked) : new JObject { ["id"] = id };
						}
						else
						{
							result[property.Name] = ForEvent(property.Value);
						}
					}

					return result;
				default:
					return Substitute(value);
			}
		}

		/// <summary>String values may name this server as {baseUrl}, e.g. banner image addresses.</summary>
		private JToken Substitute(JToken value)
		{
			var copy = value.DeepClone();
			var tokens = copy is JContainer container ? container.DescendantsAndSelf() : new[] { copy };
			foreach (var text in tokens.OfType<JValue>().Where(token => token.Type == JTokenType.String).ToList())
			{
				text.Value = ((string)text.Value).Replace("{baseUrl}", BaseUrl);
			}

			return copy;
		}

		// ---- Admin changes ----

		/// <summary>
		/// Merges a JSON patch into a record and names the events the change causes:
		/// type is station, organization, location, experience, game or stationGame (a station's content entry).
		/// </summary>
		public JObject Patch(string type, string id, JObject patch, List<(string StationId, string Event, JObject Data)> events)
		{
			var settings = new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace, MergeNullValueHandling = MergeNullValueHandling.Merge };
			type = type.TrimEnd('s');
			if (type == "stationGame")
			{
				foreach (var station in Items("stations"))
				{
					var content = (station["stationGames"] as JArray)?.OfType<JObject>().FirstOrDefault(item => (string)item["id"] == id);
					if (content != null)
					{
						content.Merge(patch, settings);
						content["updatedAt"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
						events.Add(((string)station["id"], "StationGame", new JObject { ["stationGame"] = ForEvent(content) }));
						Save();
						return content;
					}
				}

				return null;
			}

			var record = Find(type + "s", id);
			if (record == null)
			{
				return null;
			}

			record.Merge(patch, settings);
			Save();
			var eventName = char.ToUpperInvariant(type[0]) + type.Substring(1);
			switch (type)
			{
				case "station":
					events.Add((id, eventName, new JObject { ["station"] = ForEvent(record) }));
					break;
				case "game":
					foreach (var station in Items("stations").Where(station => station["stationGames"]?.Any(item => (string)item["game"] == id) == true))
					{
						events.Add(((string)station["id"], "ReloadStationGame", new JObject()));
					}

					break;
				default:
					foreach (var station in Items("stations").Where(station => (string)station[type] == id))
					{
						events.Add(((string)station["id"], eventName, new JObject { [type] = ForEvent(record) }));
					}

					break;
			}

			return record;
		}
	}
}
