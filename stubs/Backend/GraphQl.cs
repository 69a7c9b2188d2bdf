// Stand-in (server) of the cloud backend: a small GraphQL reader (one operation, fields, aliases,
// arguments, variables and selection sets; no fragments or directives).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Backend
{
	internal sealed class GraphQlField
	{
		public string Alias;
		public string Name;
		public Dictionary<string, JToken> Arguments = new Dictionary<string, JToken>();
		public List<GraphQlField> Selection;

		public string ResultName => Alias ?? Name;
	}

	internal sealed class GraphQlOperation
	{
		public string Type = "query";
		public List<GraphQlField> Selection;
	}

	internal sealed class GraphQlException : Exception
	{
		public GraphQlException(string message) : base(message)
		{
		}
	}

	/// <summary>Parses a document and binds the variables into the arguments.</summary>
	internal sealed class GraphQlParser
	{
		private readonly string _text;
		private readonly JObject _variables;
		private int _position;

		private GraphQlParser(string text, JObject variables)
		{
			_text = text ?? throw new GraphQlException("No query.");
			_variables = variables ?? new JObject();
		}

		public static GraphQlOperation Parse(string text, JObject variables) => new GraphQlParser(text, variables).ParseOperation();

		private GraphQlOperation ParseOperation()
		{
			var operation = new GraphQlOperation();
			if (Peek() != '{')
			{
				operation.Type = ReadName();
				if (operation.Type != "query" && operation.Type != "mutation")
				{
					throw new GraphQlException($"Unsupported operation type '{operation.Type}'.");
				}

				if (IsNameStart(Peek()))
				{
					ReadName();
				}

				if (Peek() == '(')
				{
					ParseVariableDefinitions();
				}
			}

			operation.Selection = ParseSelectionSet();
			return operation;
		}

		private void ParseVariableDefinitions()
		{
			Expect('(');
			while (Peek() != ')')
			{
				Expect('$');
				var name = ReadName();
				Expect(':');
				ParseType();
				if (Peek() == '=')
				{
					Expect('=');
					var value = ParseValue();
					if (_variables[name] == null)
					{
						_variables[name] = value;
					}
				}
			}

			Expect(')');
		}

		private void ParseType()
		{
			if (Peek() == '[')
			{
				Expect('[');
				ParseType();
				Expect(']');
			}
			else
			{
				ReadName();
			}

			if (Peek() == '!')
			{
				Expect('!');
			}
		}

		private List<GraphQlField> ParseSelectionSet()
		{
			var fields = new List<GraphQlField>();
			Expect('{');
			while (Peek() != '}')
			{
				var field = new GraphQlField { Name = ReadName() };
				if (Peek() == ':')
				{
					Expect(':');
					field.Alias = field.Name;
					field.Name = ReadName();
				}

				if (Peek() == '(')
				{
					Expect('(');
					while (Peek() != ')')
					{
						var argument = ReadName();
						Expect(':');
						field.Arguments[argument] = ParseValue();
					}

					Expect(')');
				}

				if (Peek() == '{')
				{
					field.Selection = ParseSelectionSet();
				}

				fields.Add(field);
			}

			Expect('}');
			return fields;
		}

		private JToken ParseValue()
		{
			var c = Peek();
			switch (c)
			{
				case '$':
					Expect('$');
					return _variables[ReadName()]?.DeepClone() ?? JValue.CreateNull();
				case '"':
					return new JValue(ReadString());
				case '[':
					Expect('[');
					var array = new JArray();
					while (Peek() != ']')
					{
						array.Add(ParseValue());
					}

					Expect(']');
					return array;
				case '{':
					Expect('{');
					var obj = new JObject();
					while (Peek() != '}')
					{
						var name = ReadName();
						Expect(':');
						obj[name] = ParseValue();
					}

					Expect('}');
					return obj;
			}

			if (c == '-' || char.IsDigit(c))
			{
				var start = _position;
				while (_position < _text.Length && (char.IsDigit(_text[_position]) || "-+.eE".IndexOf(_text[_position]) >= 0))
				{
					_position++;
				}

				var number = _text.Substring(start, _position - start);
				return number.IndexOfAny(new[] { '.', 'e', 'E' }) >= 0 ? new JValue(double.Parse(number, CultureInfo.InvariantCulture)) : new JValue(long.Parse(number, CultureInfo.InvariantCulture));
			}

			var word = ReadName();
			switch (word)
			{
				case "true": return new JValue(true);
				case "false": return new JValue(false);
				case "null": return JValue.CreateNull();
				default: return new JValue(word);
			}
		}

		private string ReadString()
		{
			Expect('"');
			var builder = new StringBuilder();
			while (_position < _text.Length && _text[_position] != '"')
			{
				var c = _text[_position++];
				if (c == '\\' && _position < _text.Length)
				{
					var escaped = _text[_position++];
					switch (escaped)
					{
						case 'n': builder.Append('\n'); break;
						case 't': builder.Append('\t'); break;
						case 'r': builder.Append('\r'); break;
						case 'b': builder.Append('\b'); break;
						case 'f': builder.Append('\f'); break;
						case 'u':
							builder.Append((char)int.Parse(_text.Substring(_position, 4), NumberStyles.HexNumber));
							_position += 4;
							break;
						default: builder.Append(escaped); break;
					}
				}
				else
				{
					builder.Append(c);
				}
			}

			if (_position >= _text.Length)
			{
				throw new GraphQlException("Unterminated string.");
			}

			_position++;
			return builder.ToString();
		}

		private string ReadName()
		{
			SkipIgnored();
			var start = _position;
			while (_position < _text.Length && (IsNameStart(_text[_position]) || char.IsDigit(_text[_position])))
			{
				_position++;
			}

			if (start == _position)
			{
				throw new GraphQlException($"Expected a name at {_position}.");
			}

			return _text.Substring(start, _position - start);
		}

		private static bool IsNameStart(char c) => c == '_' || c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z';

		private void Expect(char c)
		{
			if (Peek() != c)
			{
				throw new GraphQlException($"Expected '{c}' at {_position}.");
			}

			_position++;
		}

		private char Peek()
		{
			SkipIgnored();
			return _position < _text.Length ? _text[_position] : '\0';
		}

		private void SkipIgnored()
		{
			while (_position < _text.Length)
			{
				var c = _text[_position];
				if (c == '#')
				{
					while (_position < _text.Length && _text[_position] != '\n')
					{
						_position++;
					}
				}
				else if (char.IsWhiteSpace(c) || c == ',' || c == '\uFEFF')
				{
					_position++;
				}
				else
				{
					return;
				}
			}
		}
	}
}
