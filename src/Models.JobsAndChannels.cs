/*
 * Plain data records for recording jobs, their subtitle files, channels and programme entries. A
 * job's constructor values are fixed, but its state, byte counts, note and subtitle list can be
 * reassigned after creation.
 */
using System;
using System.Collections.Generic;

namespace Alletia
{

    /// <summary>
    /// Samenvatting van een opname-job.
    /// </summary>
    internal record Job(
        string Id, string Kind, string Title, string Url, string File,
        DateTime Start, DateTime Stop, bool Live, string Key, string Type, string Sid, string Ep,
        bool Subs, string ChannelId = "")
    {
        /// <summary>
        /// Starts as "wacht" and can be changed later, unlike the positional values.
        /// </summary>
        public string State { get; set; } = "wacht";
        public long Bytes { get; set; }
        public long Total { get; set; }
        public string Note { get; set; } = "";
        public List<SubFile> SubFiles { get; set; } = new();
    }

    internal record SubFile(string Lang, string Url);

    internal record Channel(string Id, int Num, string Name, string Logo, string EpgId, string Cat, int ArchiveDays)
    {
        /// <summary>
        /// Recomputed on each read from Id, so an Id of "12" gives "live:12".
        /// </summary>
        public string Key => "live:" + Id;
    }

    internal record Prog(DateTime Start, DateTime Stop, string Title, string Desc);
}
