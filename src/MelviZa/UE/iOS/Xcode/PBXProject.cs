/*
 * An Xcode project file (project.pbxproj), read and written as an old-style property list with
 * plist-cil. Files are referenced in groups named after their project path, built in the phase
 * that their kind needs, and build properties are added to every configuration of a target.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Claunia.PropertyList;
using UE.iOS.Xcode.PBX;

namespace UE.iOS.Xcode
{
	/// <summary>
	/// Every instance method works on the dictionaries that ReadFromFile loads, so ReadFromFile
	/// must run first; WriteToFile then writes out every change made since, because the changes are
	/// made in place in those same dictionaries.
	/// </summary>
	public class PBXProject
	{
		/// <summary>
		/// The whole parsed file; its rootObject entry holds the guid of the project object, whose
		/// mainGroup is the guid of the top group.
		/// </summary>
		NSDictionary _root;
		/// <summary>
		/// The objects table under _root, keyed by guid; each entry carries an isa naming its kind,
		/// and entries point at one another through guid strings.
		/// </summary>
		NSDictionary _objects;


		/// <summary>
		/// Fixed names of the targets in Unity's generated project, meant to be passed to
		/// TargetGuidByName.
		/// </summary>
		public static string GetUnityTargetName()
		{
			return "Unity-iPhone";
		}


		public static string GetUnityTestTargetName()
		{
			return "Unity-iPhone Tests";
		}


		public void ReadFromFile( string path )
		{
			// The casts throw InvalidCastException when the top level or its objects entry is not
			// a dictionary.
			_root = (NSDictionary)PropertyListParser.Parse( path );
			_objects = (NSDictionary)_root["objects"];
		}


		public void WriteToFile( string path )
		{
			// Xcode project files begin with this header line, so it goes ahead of the ASCII plist
			// text.
			File.WriteAllText( path, "// !$*UTF8*$!\n" + _root.ToASCIIPropertyList() );
		}


		public string TargetGuidByName( string name )
		{
			// Names are compared exactly; a name that no native target has gives null.
			return objectsOf( "PBXNativeTarget" ).Where( o => str( o.Value, "name" ) == name ).Select( o => o.Key ).FirstOrDefault();
		}


		/// <summary>
		/// Adds a file reference to path and puts it in the group that projectPath's folders name,
		/// creating the groups as needed; a reference that the group already holds is reused.
		/// </summary>
		public string AddFile( string path, string projectPath, PBXSourceTree sourceTree = PBXSourceTree.Source )
		{
			// For projectPath "Frameworks/Foo.framework" the folders are Frameworks and
			// Foo.framework, so the reference goes into the Frameworks group and is named
			// Foo.framework; a projectPath with no slash puts it straight into the main group.
			var folders = projectPath.Split( '/' );
			var group = groupFor( folders.Take( folders.Length - 1 ) );
			// Reuse is judged by path only inside this one group, so the same path given under
			// another folder gets a second reference.
			var existing = children( group ).FirstOrDefault( guid => str( obj( guid ), "path" ) == path );
			if( existing != null )
				return existing;

			// Sdk gives SDKROOT, Group gives <group> and any other value gives SOURCE_ROOT, which
			// sets what path is taken relative to.
			var fileRef = add( "PBXFileReference", new NSDictionary
			{
				{ "lastKnownFileType", fileTypeOf( path ) },
				{ "name", folders.Last() },
				{ "path", path },
				{ "sourceTree", sourceTree == PBXSourceTree.Sdk ? "SDKROOT" : sourceTree == PBXSourceTree.Group ? "<group>" : "SOURCE_ROOT" }
			} );
			((NSArray)group["children"]).Add( new NSString( fileRef ) );
			// The reference is not built yet; pass this guid to AddFileToBuild or
			// AddFileToBuildWithFlags for that.
			return fileRef;
		}


		public void AddFileToBuild( string targetGuid, string fileGuid )
		{
			AddFileToBuildWithFlags( targetGuid, fileGuid, null );
		}


		public void AddFileToBuildWithFlags( string targetGuid, string fileGuid, string compileFlags )
		{
			var settings = new NSDictionary();
			// Null or empty flags leave settings empty, and addToBuildPhase then writes no
			// settings entry at all.
			if( !string.IsNullOrEmpty( compileFlags ) )
				settings.Add( "COMPILER_FLAGS", compileFlags );
			addToBuildPhase( targetGuid, fileGuid, settings );
		}


		public void AddFrameworkToProject( string targetGuid, string framework, bool weak )
		{
			var settings = new NSDictionary();
			if( weak )
				settings.Add( "ATTRIBUTES", new NSArray( new NSString( "Weak" ) ) );
			// AddFile creates or reuses an SDK-relative reference in the Frameworks group, and the
			// .framework extension picks the frameworks phase.
			addToBuildPhase( targetGuid, AddFile( "System/Library/Frameworks/" + framework, "Frameworks/" + framework, PBXSourceTree.Sdk ), settings );
		}


		public void AddDylibToProject( string targetGuid, string dylib )
		{
			// A dylib name without a .dylib or .tbd extension is typed text, gets no phase, and so
			// ends up referenced but not linked.
			addToBuildPhase( targetGuid, AddFile( "usr/lib/" + dylib, "Frameworks/" + dylib, PBXSourceTree.Sdk ), new NSDictionary() );
		}


		/// <summary>
		/// Adds value to the named setting of every build configuration of the targets; a value
		/// that is there already is not repeated, and a second value turns the setting into a list.
		/// </summary>
		public void AddBuildProperty( IEnumerable<string> targetGuids, string name, string value )
		{
			foreach( var target in targetGuids )
			{
				// The target's buildConfigurationList object lists the guids of its configurations
				// under buildConfigurations, and each configuration's buildSettings is changed in
				// place.
				foreach( var config in children( obj( str( obj( target ), "buildConfigurationList" ) ), "buildConfigurations" ) )
				{
					var settings = (NSDictionary)obj( config )["buildSettings"];
					NSObject current;
					// Worked case: with OTHER_LDFLAGS absent, adding -ObjC sets the string -ObjC;
					// adding -lz next finds a different single value and turns the setting into
					// the list (-ObjC, -lz).
					if( !settings.TryGetValue( name, out current ) )
						settings[name] = new NSString( value );
					else if( current is NSArray )
					{
						if( !( (NSArray)current ).Contains( new NSString( value ) ) )
							( (NSArray)current ).Add( new NSString( value ) );
					}
					else if( current.ToString() != value )
						settings[name] = new NSArray( current, new NSString( value ) );
				}
			}
		}


		/// <summary>
		/// True when a file reference of the project points at path.
		/// </summary>
		protected bool HasFileReference( string path )
		{
			// Every file reference in the project is searched, whatever its group, target or
			// sourceTree, and the stored path must match exactly.
			return objectsOf( "PBXFileReference" ).Any( o => str( o.Value, "path" ) == path );
		}


		void addToBuildPhase( string targetGuid, string fileGuid, NSDictionary settings )
		{
			// The phase follows from the extension of the reference's path: Foo.mm gives
			// sourcecode.cpp.objcpp, then Source, then PBXSourcesBuildPhase; a .h file or a file
			// with no extension gets no phase, and nothing is added.
			var phaseType = phaseFor( fileTypeOf( str( obj( fileGuid ), "path" ) ) );
			if( phaseType == null )
				return;

			// The target's first phase of that isa is used; when the target has none, nothing is
			// added and no phase is created.
			var phase = children( obj( targetGuid ), "buildPhases" ).Select( obj ).FirstOrDefault( p => str( p, "isa" ) == phaseType );
			// A file that the phase already builds is not added again, so repeated calls add
			// nothing.
			if( phase == null || children( phase, "files" ).Any( b => str( obj( b ), "fileRef" ) == fileGuid ) )
				return;

			var buildFile = new NSDictionary { { "fileRef", fileGuid } };
			// The settings entry is written only when it holds something, so an empty dictionary
			// is left out of the file.
			if( settings.Count > 0 )
				buildFile.Add( "settings", settings );
			( (NSArray)phase["files"] ).Add( new NSString( add( "PBXBuildFile", buildFile ) ) );
		}


		static string phaseFor( string fileType )
		{
			switch( kindOf( fileType ) )
			{
				case PBXFileType.Source: return "PBXSourcesBuildPhase";
				case PBXFileType.Framework: return "PBXFrameworksBuildPhase";
				case PBXFileType.Resource: return "PBXResourcesBuildPhase";
				default: return null;
			}
		}


		static PBXFileType kindOf( string fileType )
		{
			// Starting with sourcecode while not ending in .h keeps headers (sourcecode.c.h) out
			// of the compile phase.
			if( fileType.StartsWith( "sourcecode" ) && !fileType.EndsWith( ".h" ) )
				return PBXFileType.Source;
			if( fileType.StartsWith( "wrapper.framework" ) || fileType.StartsWith( "compiled.mach-o" ) || fileType == "archive.ar" || fileType == "sourcecode.text-based-dylib-definition" )
				return PBXFileType.Framework;
			if( fileType == "sourcecode.c.h" || fileType == "text" )
				return PBXFileType.NotBuildable;
			// Any other type, such as image.png, text.plist.xml, or wrapper.plug-in for a .bundle,
			// is copied as a resource.
			return PBXFileType.Resource;
		}


		static string fileTypeOf( string path )
		{
			// GetExtension keeps the dot and lowering lets .PNG match .png; a name with no
			// extension gives an empty string and so text.
			switch( Path.GetExtension( path ).ToLowerInvariant() )
			{
				case ".m": return "sourcecode.c.objc";
				case ".mm": return "sourcecode.cpp.objcpp";
				case ".c": return "sourcecode.c.c";
				case ".cpp": return "sourcecode.cpp.cpp";
				case ".swift": return "sourcecode.swift";
				case ".h": return "sourcecode.c.h";
				case ".framework": return "wrapper.framework";
				case ".a": return "archive.ar";
				case ".dylib": return "compiled.mach-o.dylib";
				case ".tbd": return "sourcecode.text-based-dylib-definition";
				case ".bundle": return "wrapper.plug-in";
				case ".png": return "image.png";
				case ".plist": return "text.plist.xml";
				default: return "text";
			}
		}


		NSDictionary groupFor( IEnumerable<string> folders )
		{
			// rootObject leads to the project object, and its mainGroup leads to the top group of
			// the tree.
			var group = obj( str( obj( str( _root, "rootObject" ) ), "mainGroup" ) );
			foreach( var folder in folders )
			{
				// An existing group matches by its name, or by its path when it has no name; an
				// empty folder list returns the main group itself.
				var child = children( group ).Select( obj ).FirstOrDefault( g => str( g, "isa" ) == "PBXGroup" && ( str( g, "name" ) ?? str( g, "path" ) ) == folder );
				if( child == null )
				{
					// A created group gets a name and an empty children list but no path.
					var guid = add( "PBXGroup", new NSDictionary { { "children", new NSArray() }, { "name", folder }, { "sourceTree", "<group>" } } );
					( (NSArray)group["children"] ).Add( new NSString( guid ) );
					child = obj( guid );
				}
				group = child;
			}
			return group;
		}


		string add( string isa, NSDictionary entry )
		{
			// The 32 hex digits of a random Guid, cut to 24 and upper-cased, the length and form
			// of Xcode object ids.
			var guid = Guid.NewGuid().ToString( "N" ).Substring( 0, 24 ).ToUpperInvariant();
			// isa is added here, so callers pass entries without it; the entry object itself is
			// stored, so later edits to it show in the project.
			entry.Add( "isa", isa );
			_objects.Add( guid, entry );
			return guid;
		}


		IEnumerable<KeyValuePair<string, NSObject>> objectsOf( string isa )
		{
			// Every call scans all objects; entries that are not dictionaries have no isa for str
			// to read and are skipped.
			return _objects.Where( o => str( o.Value, "isa" ) == isa );
		}


		NSDictionary obj( string guid )
		{
			// The cast throws InvalidCastException when the object is not a dictionary.
			return (NSDictionary)_objects[guid];
		}


		static IEnumerable<string> children( NSDictionary entry, string key = "children" )
		{
			NSObject list;
			// The guids are copied into a new list, so a caller may add to the underlying array
			// afterwards; a missing key gives an empty list.
			return entry.TryGetValue( key, out list ) ? ( (NSArray)list ).Select( c => c.ToString() ).ToList() : new List<string>();
		}


		static string str( NSObject entry, string key )
		{
			NSObject value;
			// Gives null when entry is not a dictionary or lacks the key; any other value comes
			// back through its ToString.
			return entry is NSDictionary && ( (NSDictionary)entry ).TryGetValue( key, out value ) ? value.ToString() : null;
		}
	}
}
