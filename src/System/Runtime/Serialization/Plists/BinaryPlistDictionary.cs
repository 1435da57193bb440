/*
 * Represents one binary property list dictionary as two parallel index lists, keys and values,
 * pointing into a shared object table. ToDictionary pairs the lists by position and expands nested
 * arrays and dictionaries recursively into ordinary .NET collections. ToString renders the same
 * pairs as text. Both methods index ObjectReference with the positions of KeyReference, so the two
 * lists must hold the same number of entries.
 */
using System.Collections.Generic;
using System.Text;
using System;

namespace System.Runtime.Serialization.Plists
{
    internal class BinaryPlistDictionary
    {
        /// <summary>
        /// size is only the initial capacity of both reference lists, which start empty.
        /// </summary>
        public BinaryPlistDictionary(IList<BinaryPlistItem> objectTable, int size)
        {
            KeyReference = new List<int>(size);
            ObjectReference = new List<int>(size);
            ObjectTable = objectTable;
        }
        public IList<int> KeyReference { get; private set; }
        public IList<int> ObjectReference { get; private set; }
        public IList<BinaryPlistItem> ObjectTable { get; private set; }
        public Dictionary<object, object> ToDictionary()
        {
            var d = new Dictionary<object, object>();
            for (int i = 0;i < KeyReference.Count;i++)
            {
                int keyRef = KeyReference[i];
                int objRef = ObjectReference[i];
                // A pair is skipped when either index is outside the table, or when either entry's
                // value is this dictionary itself.
                if ((keyRef >= 0) && (keyRef < ObjectTable.Count))
                {
                    var keyItem = ObjectTable[keyRef];
                    if ((keyItem == null) || (keyItem.Value != this))
                    {
                        if ((objRef >= 0) && (objRef < ObjectTable.Count))
                        {
                            var objItem = ObjectTable[objRef];
                            if ((objItem == null) || (objItem.Value != this))
                            {
                                var key = keyItem == null ? null : keyItem.Value;
                                var value = objItem == null ? null : objItem.Value;
                                var dict = value as BinaryPlistDictionary;
                                if (dict != null)
                                {
                                    value = dict.ToDictionary();
                                }
                                else
                                {
                                    var array = value as BinaryPlistArray;
                                    if (array != null)
                                    {
                                        value = array.ToArray();
                                    }
                                }
                                // Assigning through the indexer means a repeated key keeps the
                                // value from its last pair instead of throwing.
                                d[key] = value;
                            }
                        }
                    }
                }
            }
            return d;
        }
        public override string ToString()
        {
            var str = new System.Text.StringBuilder("{");
            for (int i = 0;i < KeyReference.Count;i++)
            {
                if (i > 0)
                {
                    str.Append(",");
                }
                int keyRef = KeyReference[i];
                int objRef = ObjectReference[i];
                // Out-of-range indices print as "#" plus the index, and self-references as "*"
                // plus the index. For keys 0 and 9 in a 5-entry table, the second key shows as
                // "#9".
                if ((keyRef < 0) || (keyRef >= ObjectTable.Count))
                {
                    str.Append("#" + keyRef.ToString());
                }
                else if ((ObjectTable[keyRef] != null) && (ObjectTable[keyRef].Value == this))
                {
                    str.Append("*" + keyRef.ToString());
                }
                else
                {
                    str.Append(ObjectTable[keyRef]);
                }
                str.Append(":");
                if ((objRef < 0) || (objRef >= ObjectTable.Count))
                {
                    str.Append("#" + objRef.ToString());
                }
                else if ((ObjectTable[objRef] != null) && (ObjectTable[objRef].Value == this))
                {
                    str.Append("*" + objRef.ToString());
                }
                else
                {
                    str.Append(ObjectTable[objRef]);
                }
            }
            return str.ToString() + "}";
        }
    }
}
