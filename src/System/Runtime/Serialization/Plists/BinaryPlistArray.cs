/*
 * Holds one array from a binary property list as integer references into a shared object table,
 * and expands those references into plain .NET values. Nested dictionaries and arrays found in the
 * table are expanded recursively through ToDictionary and ToArray. A slot that refers directly
 * back to this same array is left out.
 */
using System.Collections.Generic;
using System;
using System.Text;

namespace System.Runtime.Serialization.Plists
{
    internal class BinaryPlistArray
    {
        public BinaryPlistArray(IList<BinaryPlistItem> objectTable) : this(objectTable, 0)
        {

        }
        /// <summary>
        /// size only sets the initial capacity of ObjectReference, which starts empty.
        /// </summary>
        public BinaryPlistArray(IList<BinaryPlistItem> objectTable, int size)
        {
            ObjectReference = new List<int>(size);
            ObjectTable = objectTable;
        }
        public IList<int> ObjectReference { get; private set; }
        public IList<BinaryPlistItem> ObjectTable { get; private set; }
        public object[] ToArray()
        {
            var items = new object[ObjectReference.Count];
            for (int i = 0;i < items.Length;i++)
            {
                int objRef = ObjectReference[i];
                // A reference outside the table leaves its slot null, as does an entry whose value
                // is this array itself.
                if (objRef >= 0 && objRef < ObjectTable.Count)
                {
                    var item = ObjectTable[objRef];
                    if ((item == null) || (item.Value != this))
                    {
                        object value = item == null ? null : item.Value;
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
                        items[i] = value;
                    }
                }
            }
            return items;
        }
        public override string ToString()
        {
            var str = new System.Text.StringBuilder("[");
            for (int i = 0;i < ObjectReference.Count;i++)
            {
                if (i > 0)
                {
                    str.Append(",");
                }
                int objRef = ObjectReference[i];
                // In the text form, a reference back to this array is shown as "*" followed by the
                // index, e.g. "[a,*3]".
                if ((ObjectTable.Count > objRef) && ((ObjectTable[objRef] == null) || (ObjectTable[objRef].Value != this)))
                {
                    str.Append(ObjectTable[objRef]);
                }
                else
                {
                    str.Append("*" + objRef.ToString());
                }
            }
            return str.ToString() + "]";
        }
    }
}
