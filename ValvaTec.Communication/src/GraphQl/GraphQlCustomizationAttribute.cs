/*
 * Declares an attribute for IGraphQlOperation types that carries an operation name, a response
 * lookup key and a flag for nesting in the station, which is true unless set otherwise.
 */
using System;
using System.Runtime.CompilerServices;
using JetBrains.Annotations;

namespace ValvaTec.Communication.GraphQl
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Struct)]
	[BaseTypeRequired(typeof(IGraphQlOperation))]
	internal sealed class GraphQlCustomizationAttribute : Attribute
	{
		public string OperationName { get; set; }
		public string ResponseLookup { get; set; }
		public bool RequiresNestingInStation { get; set; } = true;

		public GraphQlCustomizationAttribute([CanBeNull, CallerMemberName] string operationName = null)
		{
			OperationName = operationName;
		}
	}
}
