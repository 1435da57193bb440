/*
 * Wraps one object-table entry of a binary property list: its decoded value, flags for array and
 * dictionary entries, and the marker and payload bytes whose combined count gives Size.
 */
using System.Collections.Generic;

namespace System.Runtime.Serialization.Plists
{
    internal class BinaryPlistItem
    {
        private List<byte> byteValue;
        private List<byte> marker;
        public BinaryPlistItem()
        {
            byteValue = new List<byte>();
            marker = new List<byte>();
        }
        public BinaryPlistItem(object value)
            : this()
        {
            Value = value;
        }
        public IList<byte> ByteValue { get { return byteValue; } }
        public bool IsArray { get; set; }
        public bool IsDictionary { get; set; }
        public IList<byte> Marker { get { return marker; } }
        public int Size
        {
            get
            {
                return Marker.Count + ByteValue.Count;
            }
        }
        public object Value { get; set; }
        /// <summary>
        /// Replaces the payload rather than appending to it; a null buffer leaves the payload
        /// empty.
        /// </summary>
        public void SetByteValue(IEnumerable<byte> buffer)
        {
            byteValue.Clear();
            if (buffer != null)
            {
                byteValue.AddRange(buffer);
            }
        }
        /// <summary>
        /// A null Value prints as "null", which shows up in the array and dictionary text forms
        /// when they append an item.
        /// </summary>
        public override string ToString()
        {
            if (Value == null)
            {
                return "null";
            }
            else
            {
                return Value.ToString();
            }
        }
    }
}
