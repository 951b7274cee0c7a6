using System;

namespace Camera.Common.Annotations
{
	/// <summary>
	/// Indicates that the marked parameter receives the name of the invoking member.
	/// </summary>
	[AttributeUsage(AttributeTargets.Parameter)]
	public sealed class InvokerParameterNameAttribute : Attribute { }

	/// <summary>
	/// Indicates that publicly visible API or it's part is not localized, but must be.
	/// </summary>
	[AttributeUsage(AttributeTargets.All)]
	public sealed class LocalizationRequiredAttribute : Attribute
	{
		/// <summary>
		/// With no argument, the API is marked as needing localization.
		/// </summary>
		public LocalizationRequiredAttribute()
			: this(true)
		{
		}

		public LocalizationRequiredAttribute(bool required)
		{
			Required = required;
		}

		public bool Required { get; private set; }
	}

	/// <summary>
	/// Indicates that no inequality or equality check applied.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface)]
	public sealed class CannotApplyEqualityOperatorAttribute : Attribute { }

	/// <summary>
	/// When applied to target attribute, specifies requirements for all runtime using types which marked with target attribute.
	/// Valid target attribute is the one and only if it's decorated with this attribute.
	/// </summary>
	/// 
	/// <example><para>
	/// For example, <see cref="MeansImplicitUseAttribute"/> is marked with <b>[BaseTypeRequired(typeof(Attribute))]</b>.
	/// </para><para>
	/// This means, that <b>MeansImplicitUse</b> can be applied only to types derived from Attribute class.
	/// </para></example>
	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	[BaseTypeRequired(typeof(Attribute))]
	public sealed class BaseTypeRequiredAttribute : Attribute
	{
		/// <summary>
		/// Defines a type which must be a base type of the type marked with target attribute.
		/// </summary>
		/// <param name="baseType">Required base type.</param>
		public BaseTypeRequiredAttribute([NotNull] Type baseType)
		{
			BaseType = baseType;
		}

		/// <summary>Defines required base type.</summary>
		[NotNull]
		public Type BaseType { get; private set; }
	}

	/// <summary>
	/// Marks a type so that runtime/backend expects it being in use, though there is no any use marks in normal code.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.GenericParameter)]
	public sealed class MeansImplicitUseAttribute : Attribute
	{
		/// <summary>
		/// Both flag sets take their Default values unless a constructor overload sets them.
		/// </summary>
		public MeansImplicitUseAttribute()
			: this(ImplicitUseKindFlags.Default)
		{
		}

		public MeansImplicitUseAttribute(ImplicitUseKindFlags useKindFlags)
			: this(useKindFlags, ImplicitUseTargetFlags.Default)
		{
		}

		public MeansImplicitUseAttribute(ImplicitUseTargetFlags targetFlags)
			: this(ImplicitUseKindFlags.Default, targetFlags)
		{
		}

		public MeansImplicitUseAttribute(ImplicitUseKindFlags useKindFlags, ImplicitUseTargetFlags targetFlags)
		{
			UseKindFlags = useKindFlags;
			TargetFlags = targetFlags;
		}

		/// <summary>
		/// Marked as used so tools don't report these properties as unused when they are read only
		/// by reflection.
		/// </summary>
		[UsedImplicitly]
		public ImplicitUseKindFlags UseKindFlags { get; private set; }

		[UsedImplicitly]
		public ImplicitUseTargetFlags TargetFlags { get; private set; }
	}

	/// <summary>
	/// Marks a parameter the callee uses only during the call, such as a delegate or enumerable
	/// that isn't stored.
	/// </summary>
	[AttributeUsage(AttributeTargets.Parameter)]
	public sealed class InstantHandleAttribute : Attribute { }

	/// <summary>
	/// Indicates that method does not make any observable state changes.
	/// The same as <see cref="System.Diagnostics.Contracts.PureAttribute"/>.
	/// </summary>
	/// 
	/// <example><code>
	/// [Pure] int Multiply(int x, int y) { return x * y; }
	/// 
	/// void M()
	/// {
	///   Multiply(123, 42); // Warning: Return value of pure method is not used
	/// }
	/// </code></example>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class PureAttribute : Attribute { }

	/// <summary>
	/// Indicates that the value of the marked element could never be <c>null</c>.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property |
		AttributeTargets.Delegate | AttributeTargets.Field | AttributeTargets.Event)]
	public sealed class NotNullAttribute : Attribute { }

	/// <summary>
	/// Indicates that the marked symbol is used implicitly (e.g. via reflection, in external
	/// library), so this symbol will not be marked as unused.
	/// </summary>
	[AttributeUsage(AttributeTargets.All)]
	public sealed class UsedImplicitlyAttribute : Attribute { }

	/// <summary>
	/// Indicates that the method is contained in a type that implements
	/// <see cref="System.ComponentModel.INotifyPropertyChanged"/> and is used to notify that some
	/// property value changed.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute { }
}
