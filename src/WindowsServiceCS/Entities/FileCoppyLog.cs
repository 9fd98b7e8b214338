/*
 * Maps one row of the file_coppy_log table through PetaPoco attributes; Program inserts a row for
 * each file copy attempt or missing source folder and later updates its status by id.
 */
using System;
using PetaPoco;

namespace WindowsServiceCS.Entities
{
    /// <summary>
    /// PetaPoco POCO for file_coppy_log table
    /// </summary>
    [TableName("file_coppy_log")]
    public class FileCoppyLog
    {
        [Column("id")]
        public Guid Id { get; set; }

        [Column("source_path")]
        public string SourcePath { get; set; }

        [Column("destination_path")]
        public string DestinationPath { get; set; }

        [Column("file_name")]
        public string FileName { get; set; }

        [Column("file_size")]
        public long? FileSize { get; set; }

        /// <summary>
        /// Program writes PROCESSING before a copy, then SUCCESS or ERROR; only SUCCESS rows stop a
        /// file from being copied again.
        /// </summary>
        [Column("copy_status")]
        public string CopyStatus { get; set; }

        [Column("error_message")]
        public string ErrorMessage { get; set; }

        [Column("copied_at")]
        public DateTime CopiedAt { get; set; }

        [Column("HardwareID")]
        public string HardwareID { get; set; }
    }
}
