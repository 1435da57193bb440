/*
 * Converts an object to and from a property-list dictionary.
 */
using System.Collections;
using System.Collections.Generic;

namespace System.Runtime.Serialization.Plists
{
	public interface IPlistSerializable
	{
		void FromPlistDictionary (IDictionary plist);
		IDictionary ToPlistDictionary ();
	}
}
