/*
 * Enum definitions only; several flag members are unions of others.
 */
using System;

namespace AuraWallpaper.Annotations
{
	public enum AssertionConditionType
	{
		IS_TRUE,
		IS_FALSE,
		IS_NULL,
		IS_NOT_NULL
	}

	[Flags]
	public enum CollectionAccessType
	{
		None = 0,
		Read = 1,
		ModifyExistingContent = 2,
		/// <summary>
		/// Value 6 (2 | 4), so a test for ModifyExistingContent also matches UpdatedContent.
		/// </summary>
		UpdatedContent = ModifyExistingContent | 4
	}

	[Flags]
	public enum ImplicitUseKindFlags
	{
		/// <summary>
		/// Equals 7 (1 | 2 | 4), declared before its parts.
		/// </summary>
		Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
		Access = 1,
		Assign = 2,
		InstantiatedWithFixedConstructorSignature = 4,
		InstantiatedNoFixedConstructorSignature = 8
	}

	[Flags]
	public enum ImplicitUseTargetFlags
	{
		Default = Itself,
		Itself = 1,
		Members = 2,
		WithInheritors = 4,
		WithMembers = Itself | Members
	}
}
