/*
 * The Xcode project of this post-processor: UE.iOS.Xcode's project with forms that apply one
 * change to several targets at once, and a check for an already referenced system library.
 */
namespace Prime31.Xcode
{
	class PBXProject : UE.iOS.Xcode.PBXProject
	{
		public void AddFileToBuild( string[] targetGuids, string fileGuid, string compileFlags )
		{
			foreach( var guid in targetGuids )
				AddFileToBuildWithFlags( guid, fileGuid, compileFlags );
		}


		public void AddFrameworkToProject( string[] targetGuids, string framework, bool weak )
		{
			foreach( var guid in targetGuids )
				AddFrameworkToProject( guid, framework, weak );
		}


		public void AddDylibToProject( string[] targetGuids, string dylib )
		{
			foreach( var guid in targetGuids )
				AddDylibToProject( guid, dylib );
		}


		public bool HasDylib( string dylib )
		{
			return HasFileReference( "usr/lib/" + dylib );
		}
	}
}
