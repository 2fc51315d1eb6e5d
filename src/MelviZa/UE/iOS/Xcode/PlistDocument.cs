/*
 * An XML property list (Info.plist, a plugin's config.plist, plistAdditions.plist) as a tree of
 * PlistElements, read and written with plist-cil. Values of the kinds that have no element class
 * here are kept as they were read.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Claunia.PropertyList;

namespace UE.iOS.Xcode
{
	public class PlistDocument
	{
		/// <summary>
		/// The root starts as an empty dictionary, so calling WriteToFile without ReadFromFile
		/// writes an empty plist.
		/// </summary>
		public PlistElementDict root = new PlistElementDict();


		public void ReadFromFile( string path )
		{
			// The cast throws InvalidCastException when the file's top level is not a dictionary,
			// and the old root is kept.
			root = (PlistElementDict)PlistElement.from( PropertyListParser.Parse( path ) );
		}


		public void WriteToFile( string path )
		{
			// Always written as XML, whatever format the file was read in.
			PropertyListParser.SaveAsXml( root.toNative(), new FileInfo( path ) );
		}
	}


	public abstract class PlistElement
	{
		public PlistElementDict AsDict()
		{
			// Throws InvalidCastException for any element that is not a dictionary.
			return (PlistElementDict)this;
		}


		internal abstract NSObject toNative();


		internal static PlistElement from( NSObject value )
		{
			if( value is NSDictionary )
			{
				var dict = new PlistElementDict();
				foreach( var pair in (NSDictionary)value )
					dict[pair.Key] = from( pair.Value );
				return dict;
			}
			if( value is NSArray )
				return new PlistElementArray { values = ( (NSArray)value ).Select( from ).ToList() };
			if( value is NSString )
				return new PlistElementString( value.ToString() );
			// Booleans are tested before integers, so a true or false value stays a
			// PlistElementBoolean; reals, dates and data fall through to PlistElementOther.
			var number = value as NSNumber;
			if( number != null && number.isBoolean() )
				return new PlistElementBoolean( number.ToBool() );
			if( number != null && number.isInteger() )
				return new PlistElementInteger( number.ToInt() );
			return new PlistElementOther( value );
		}
	}


	public class PlistElementDict : PlistElement
	{
		public IDictionary<string, PlistElement> values = new Dictionary<string, PlistElement>();

		public PlistElement this[string key]
		{
			get
			{
				PlistElement value;
				// A missing key gives null instead of throwing; set adds a key or replaces its
				// value.
				return values.TryGetValue( key, out value ) ? value : null;
			}
			set { values[key] = value; }
		}

		internal override NSObject toNative()
		{
			var dict = new NSDictionary();
			foreach( var pair in values )
				dict.Add( pair.Key, pair.Value.toNative() );
			return dict;
		}
	}


	public class PlistElementArray : PlistElement
	{
		public List<PlistElement> values = new List<PlistElement>();

		internal override NSObject toNative()
		{
			return new NSArray( values.Select( v => v.toNative() ).ToArray() );
		}
	}


	public class PlistElementString : PlistElement
	{
		public string value;

		public PlistElementString( string v ) { value = v; }

		internal override NSObject toNative() { return new NSString( value ); }

		/// <summary>
		/// PlistHelperWizard shows values through ToString; the dictionary and array classes do not
		/// override it and so show their type name.
		/// </summary>
		public override string ToString() { return value; }
	}


	public class PlistElementBoolean : PlistElement
	{
		public bool value;

		public PlistElementBoolean( bool v ) { value = v; }

		internal override NSObject toNative() { return new NSNumber( value ); }

		public override string ToString() { return value.ToString(); }
	}


	public class PlistElementInteger : PlistElement
	{
		public int value;

		public PlistElementInteger( int v ) { value = v; }

		internal override NSObject toNative() { return new NSNumber( value ); }

		public override string ToString() { return value.ToString(); }
	}


	/// <summary>
	/// A real, date or data value, kept unchanged.
	/// </summary>
	class PlistElementOther : PlistElement
	{
		readonly NSObject _value;

		public PlistElementOther( NSObject value ) { _value = value; }

		/// <summary>
		/// The very object that was read is returned, so it is written back as it came.
		/// </summary>
		internal override NSObject toNative() { return _value; }

		public override string ToString() { return _value.ToString(); }
	}
}
