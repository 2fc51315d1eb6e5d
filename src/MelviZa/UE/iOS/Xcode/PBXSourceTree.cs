/*
 * Source-tree roots that an Xcode file reference's path can be relative to.
 */
namespace UE.iOS.Xcode
{
	public enum PBXSourceTree
	{
		Absolute,
		Source,
		Group,
		Build,
		Developer,
		Sdk,
	}
}
