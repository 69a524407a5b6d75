/*
 * Decoded record: id and type strings, modification time and fields in their stored order.
 */
using System;

namespace TQ.ArzLib
{
    public class Record
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public DateTime Modified;

        public Field[] Fields { get; set; }
    }
}
