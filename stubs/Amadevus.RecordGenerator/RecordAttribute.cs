// Stand-in for the attributes of Amadevus.RecordGenerator, which is not served. The attribute only
// marks a record; the members the generator made are written by hand in partial classes beside
// each record.
using System;

namespace Amadevus.RecordGenerator
{
	[Flags]
	public enum Features
	{
		None = 0,
		Constructor = 1,
		Withers = 2,
		ToString = 4,
		Builder = 8,
		Deconstruct = 16,
		Default = Constructor | Withers | ToString | Builder | Deconstruct,
		Equality = 32,
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, Inherited = false)]
	public sealed class RecordAttribute : Attribute
	{
		public RecordAttribute(Features features = Features.Default)
		{
			Features = features;
		}

		public Features Features { get; }

		public bool Diff { get; set; }

		public bool GenerateBuilder { get; set; }
	}
}
