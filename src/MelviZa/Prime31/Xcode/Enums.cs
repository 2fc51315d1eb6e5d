/*
 * Enums for Xcode project items: build-phase file kinds, source-tree roots and property value
 * shapes.
 */
namespace Prime31.Xcode
{
	
	enum PBXFileType
	{
		NotBuildable,
		Framework,
		Source,
		Resource,
		CopyFile
	}

	public enum PBXSourceTree
	{
		Absolute,
		Group,
		Build,
		Developer,
		Sdk,
		Source
	}

	enum PropertyType
	{
		Regular,
		RegularList,
		CommentedGuid,
		CommentedGuidList,
		BuildPropertiesList,
		ProjectAttributeList,
		ProjectReferenceList,
		None
	}

}
