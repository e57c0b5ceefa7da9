/*
 * Describes a quarantined file. Backup fills it and ZipOperations stores it as metadata.xml
 * through XmlSerializer, so each public read-write property not marked XmlIgnore is saved.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Xml.Serialization;
using RemediationServiceContractLib;

namespace RemediationCommon.Entities
{
    // what an archive keeps about the file it holds (stored in the archive as XML)
    public class FileMetadata
    {
        public string OriginalPath { get; set; }
        public string QuarantinePath { get; set; }
        public string MD5HashString { get; set; }
        public ulong? OriginalFileSize { get; set; }
        public FileAttributes? Attributes { get; set; }
        public DateTime? LastModificationTime { get; set; }
        public string Sddl { get; set; }
        public ClientIdentifier ClientId { get; set; }
        public string MachineName { get; set; }
        public DateTime? QuarantineDate { get; set; }
        public bool IsFileStream { get; set; }

        /// <summary>
        /// Not serialized, so it exists only in memory; RestoreFile applies it when set.
        /// </summary>
        [XmlIgnore]
        public FileSecurity FileSecurity { get; set; }
    }
}
