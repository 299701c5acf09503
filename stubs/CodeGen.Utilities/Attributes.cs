// Stand-in for CodeGen.Utilities, which no registry serves: the markers the Models' DTOs carry for a
// code generator that is not part of this product. They carry their values and do nothing else.
namespace CodeGen.Utilities
{
	/// <summary>Marks a type whose JSON shape is generated.</summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
	public sealed class DtoToJsonAttribute : Attribute
	{
	}

	/// <summary>Marks a type that gets a TypeScript counterpart.</summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
	public sealed class DtoToTypescriptAttribute(bool configurable = false) : Attribute
	{
		public bool Configurable { get; } = configurable;
	}
}

namespace CodeGen.Utilities.Attributes
{
	/// <summary>The editor a configuration value is shown with.</summary>
	public enum WidgetType
	{
		Text,
		Expression
	}

	/// <summary>Marks a member that is left out of the configuration.</summary>
	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Method)]
	public sealed class DtoNotConfigurableAttribute : Attribute
	{
	}

	/// <summary>Marks a type whose properties form configuration options.</summary>
	[AttributeUsage(AttributeTargets.Class)]
	public sealed class DtoConfigOptionsAttribute : Attribute
	{
	}

	/// <summary>Describes one configurable property.</summary>
	[AttributeUsage(AttributeTargets.Property)]
	public sealed class DtoAttributedConfigurableAttribute : Attribute
	{
		public string? ConfigName { get; set; }
		public string? Title { get; set; }
		public string? Description { get; set; }
		public WidgetType WidgetType { get; set; }
	}
}
