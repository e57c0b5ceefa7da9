/*
 * Writes and reads the quarantine archives. Each is a zip with two AES-256 entries, the raw
 * content and the metadata as XML, both under one password. Write and the readers agree only
 * through the entry names. QuarantineImport uses GetMetadata to bring an outside archive into the
 * quarantine folder.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using EPNetUtils.Helper.Log;
using ICSharpCode.SharpZipLib.Zip;
using RemediationCommon.Entities;

namespace QuarantineOperationsLib
{
    // an archive is a password-protected (AES) zip holding the file's content and its metadata
    public static class ZipOperations
    {
        /// <summary>
        /// Write and Read meet only through these names; renaming one leaves existing archives
        /// unreadable.
        /// </summary>
        const string ContentEntry = "content";
        const string MetadataEntry = "metadata.xml";
        static readonly XmlSerializer _serializer = new XmlSerializer(typeof(FileMetadata));

        public static void Write(string archive, string password, byte[] content, FileMetadata metadata)
        {
            using (var zip = new ZipOutputStream(File.Create(archive)))
            {
                zip.Password = password;
                AddEntry(zip, ContentEntry, content);
                var xml = new MemoryStream();
                _serializer.Serialize(xml, metadata);
                AddEntry(zip, MetadataEntry, xml.ToArray());
            }
        }

        static void AddEntry(ZipOutputStream zip, string name, byte[] data)
        {
            // Each entry is encrypted with a 256-bit AES key derived from the password set on the
            // stream.
            zip.PutNextEntry(new ZipEntry(name) { AESKeySize = 256, DateTime = DateTime.Now });
            zip.Write(data, 0, data.Length);
            zip.CloseEntry();
        }

        public static FileMetadata GetMetadata(string archive, string password)
        {
            // The stored QuarantinePath is replaced by the archive actually read, since a copied
            // or moved archive would still name its old place.
            var metadata = (FileMetadata)_serializer.Deserialize(new MemoryStream(Read(archive, password, MetadataEntry)));
            metadata.QuarantinePath = archive;
            return metadata;
        }

        public static byte[] GetContent(string archive, string password)
        {
            return Read(archive, password, ContentEntry);
        }

        static byte[] Read(string archive, string password, string name)
        {
            using (var zip = new ZipFile(archive))
            {
                zip.Password = password;
                ZipEntry entry = zip.GetEntry(name);
                // A zip lacking the entry fails here rather than returning empty data.
                if (entry == null)
                {
                    throw new InvalidDataException(string.Format("{0} holds no {1}", archive, name));
                }
                using (Stream stream = zip.GetInputStream(entry))
                {
                    var data = new MemoryStream();
                    stream.CopyTo(data);
                    return data.ToArray();
                }
            }
        }
    }

    public static class QuarantineImport
    {
        static readonly Type _source = typeof(QuarantineImport);

        // places the archive in the quarantine folder; null for an archive that can't be read
        public static FileMetadata Import(string archive, string password, string folderForImported, string quarantineFolder, bool changeOriginalPath)
        {
            FileMetadata metadata;
            try
            {
                // Any failure, such as a wrong password, a file that isn't a zip, or bad XML,
                // gives a warning and null, and nothing is copied.
                metadata = ZipOperations.GetMetadata(archive, password);
            }
            catch (Exception e)
            {
                CallbackLogManager.Instance.Warn(_source, "Can't read the archive " + archive, e);
                return null;
            }
            string target = Path.Combine(quarantineFolder, Path.GetFileName(archive));
            // An archive already in the quarantine folder is used where it lies. Any other is
            // copied in under a new GUID name so it can't replace an archive there: "D:\in\a.zip"
            // becomes "<quarantine folder>\<32 hex digits>.zip".
            if (!string.Equals(Path.GetFullPath(archive), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            {
                target = Path.Combine(quarantineFolder, Guid.NewGuid().ToString("N") + ".zip");
                Directory.CreateDirectory(quarantineFolder);
                File.Copy(archive, target, true);
            }
            metadata.QuarantinePath = target;
            if (changeOriginalPath)
            {
                // Points the later restore into folderForImported, keeping only the file name:
                // "C:\data\report.doc" with folder "F" becomes "F\report.doc".
                metadata.OriginalPath = Path.Combine(folderForImported, Path.GetFileName(metadata.OriginalPath));
            }
            return metadata;
        }
    }
}
