using System;
using System.Linq;
using System.Collections.Generic;
using TQ.ArzLib;

namespace TQ.ArzUtils
{
    /// <summary>
    /// **Extension methods**:
    /// 
    /// - **Diff** – Returns record of fields which are part of specific record but not the other.
    ///   Used to create database record file.
    /// - **Combine** – Combines two records, preferring fields from the first one. Used to create readable
    ///   database record file.
    /// - **ClearNullFields** – Removes all null fields from record. Used to create readable database record file.
    /// 
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Creates record which has only fields which are not present on base record, or their value
        /// is different from those in base record. If base record is null, all fields from changed record
        /// will be returned.
        /// </summary>
        /// <param name="changedRecord">Changed record</param>
        /// <param name="baseRecord">Base record</param>
        public static Record Diff(this Record changedRecord, Record baseRecord)
        {
            // The diff stamps the current time rather than copying Modified from either input.
            var record = new Record
                             {
                                 Id = changedRecord.Id,
                                 Type = changedRecord.Type,
                                 Modified = DateTime.Now
                             };
            var fields = new LinkedList<Field>();
            // A null base record gives an empty lookup, so every changed field is copied and
            // nothing is marked removed. Duplicate keys in the base record make ToDictionary
            // throw.
            var baseFields = (baseRecord == null)
                                   ? new Dictionary<string, Field>()
                                   : baseRecord.Fields.ToDictionary(x => x.Key);
            foreach (Field field in changedRecord.Fields)
            {
                Field baseField;
                if (baseFields.TryGetValue(field.Key, out baseField))
                {
                    if (!field.Equals(baseField)) 
                        fields.AddLast(field);
                    // Removing matched keys leaves the dictionary holding exactly the base fields
                    // that the changed record dropped.
                    baseFields.Remove(field.Key);
                }
                else
                {
                    fields.AddLast(field);
                }
            }
            foreach (var kv in baseFields)
            {
                // Base fields left over after the loop exist only in the base record, so they are
                // emitted as null fields to mark them as removed.
                fields.AddLast(kv.Value.GetNullField());
            }
            // Output order is changed-record order first, then removed base fields.
            record.Fields = fields.ToArray();
            return record;
        }

        /// <summary>
        /// Returns record with all fields from two records. If same field is present on both records then
        /// the field is taken from main record. Clean is set as true only and only if there were no same
        /// fields with different values
        /// </summary>
        public static Record Combine(this Record mainRecord, Record fillerRecord, out bool clean)
        {
            var record = new Record
                             {
                                 Id = mainRecord.Id,
                                 Type = mainRecord.Type,
                                 Modified = DateTime.Now
                             };
            // Keys from the main record are loaded first, so on a key clash the filler field is
            // never added and the main one wins. Duplicate keys in the main record make
            // ToDictionary throw.
            var fields = mainRecord.Fields.ToDictionary(f => f.Key);
            clean = true;
            foreach (Field field in fillerRecord.Fields)
            {
                if (!fields.ContainsKey(field.Key))
                {
                    fields.Add(field.Key, field);
                }
                else if (!field.Equals(fields[field.Key]))
                {
                    // A clash with equal values keeps clean true; only a differing value clears
                    // it.
                    clean = false;
                }
            }
            record.Fields = fields.Values.ToArray();
            return record;
        }

        /// <summary>
        /// Returns record with all fields from two records. If same field is present on both records then
        /// the field is taken from main record.
        /// </summary>
        public static Record Combine(this Record mainRecord, Record fillerRecord)
        {
            bool clean;
            return Combine(mainRecord, fillerRecord, out clean);
        }

        /// <summary>
        /// Remove all fields that have null value.
        /// </summary>
        public static Record ClearNullFields(this Record record)
        {
            var cleaned = new Record
                              {
                                  Id = record.Id,
                                  Type = record.Type,
                                  Modified = DateTime.Now,
                                  Fields = record.Fields.Where(x => !x.IsNullField()).ToArray(),
                              };
            return cleaned;
        }

        /// <summary>
        /// Records are matched by Id only; a changed record with no base counterpart is kept whole,
        /// not diffed. Duplicate Ids in baseRecords make ToDictionary throw.
        /// </summary>
        public static Record[] Diff(this IEnumerable<Record> changedRecords, Record[] baseRecords)
        {
            var baseRecordsDictionary = baseRecords.ToDictionary(x => x.Id);
            // Set membership relies on Record equality, which is defined outside these methods.
            var set = new HashSet<Record>();
            foreach (Record newRecord in changedRecords)
            {
                Record oldRecord;
                if (baseRecordsDictionary.TryGetValue(newRecord.Id, out oldRecord))
                {
                    set.Add(Diff(newRecord, oldRecord));
                }
                else
                {
                    set.Add(newRecord);
                }
            }
            return set.ToArray();
        }

    }
}
