/*
 * Stands in for Unity: the attributes by which the editor finds menu items and build callbacks.
 */
using System;

namespace UnityEditor
{
	[AttributeUsage( AttributeTargets.Method, AllowMultiple = true )]
	public class MenuItem : Attribute
	{
		public string menuItem;
		public bool validate;
		public int priority;

		public MenuItem( string itemName ) : this( itemName, false, 1000 ) { }
		public MenuItem( string itemName, bool isValidateFunction ) : this( itemName, isValidateFunction, 1000 ) { }

		public MenuItem( string itemName, bool isValidateFunction, int priority )
		{
			menuItem = itemName;
			validate = isValidateFunction;
			this.priority = priority;
		}
	}
}

namespace UnityEditor.Callbacks
{
	[AttributeUsage( AttributeTargets.Method )]
	public class PostProcessBuildAttribute : Attribute
	{
		public int callbackOrder;

		public PostProcessBuildAttribute() { }

		public PostProcessBuildAttribute( int callbackOrder )
		{
			this.callbackOrder = callbackOrder;
		}
	}


	/// <summary>
	/// Unity's PostProcessSceneAttribute also takes a callback order and a version; this stub takes
	/// neither.
	/// </summary>
	[AttributeUsage( AttributeTargets.Method )]
	public class PostProcessSceneAttribute : Attribute
	{
	}
}
