using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;

namespace DorreTor.eDocLib
{
    /// <summary>
    /// Reads and writes the eDoc package: a ZIP in the Open Packaging Conventions layout holding
    /// each file as a part under /files/ and each XAdES signature as a part under /signatures/,
    /// all related from the package root.
    /// </summary>
    public class OpenXMLFileProvider
    {
        private const string FilesFolder = "/files/";
        private const string FileRelationship = "urn:dorretor:edoc:relationship:file";
        private const string SignatureRelationship = "urn:dorretor:edoc:relationship:signature";
        private const string FileContentType = "application/octet-stream";
        private const string SignatureContentType = "application/vnd.openxmlformats-package.digital-signature-xmlsignature+xml";

        private static readonly char[] InvalidNameChars = Path.GetInvalidFileNameChars()
            .Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }).ToArray();

        /// <summary>
        /// The part name of a file, e.g. "/files/a%20b.txt"; signatures refer to files by it.
        /// </summary>
        internal static string PartName(string fileName)
        {
            return PackUriHelper.CreatePartUri(new Uri(FilesFolder + Uri.EscapeDataString(fileName), UriKind.Relative)).OriginalString;
        }

        /// <summary>
        /// A name can go in when it is a single path segment that the package can hold: not
        /// empty, no separators or characters that file systems refuse, and not ending in a dot
        /// (which also refuses "." and "..").
        /// </summary>
        internal static bool IsValidFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name) || name.EndsWith(".") || name.IndexOfAny(InvalidNameChars) >= 0)
                return false;
            try
            {
                PartName(name);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes a new package holding the files and the signature parts.
        /// </summary>
        internal byte[] Write(IEnumerable<SignedFiles> files, IEnumerable<byte[]> signatures)
        {
            var stream = new MemoryStream();
            using (var package = Package.Open(stream, FileMode.Create, FileAccess.ReadWrite))
            {
                foreach (var file in files)
                    AddPart(package, PartName(file.Name), FileContentType, FileRelationship, file.Bytes);
                var number = 0;
                foreach (var signature in signatures)
                    AddPart(package, $"/signatures/signature{++number}.xml", SignatureContentType, SignatureRelationship, signature);
            }
            return stream.ToArray();
        }

        /// <summary>
        /// Reads the files and the signature parts of a package; anything that is not a package
        /// of this layout with at least one file throws EDocException.
        /// </summary>
        internal void Read(byte[] data, out List<SignedFiles> files, out List<byte[]> signatures)
        {
            try
            {
                using (var package = Package.Open(new MemoryStream(data, false), FileMode.Open, FileAccess.Read))
                {
                    files = ReadParts(package, FileRelationship)
                        .Select(part => new SignedFiles
                        {
                            Name = part.Key.StartsWith(FilesFolder) ? Uri.UnescapeDataString(part.Key.Substring(FilesFolder.Length)) : null,
                            Bytes = part.Value
                        })
                        .ToList();
                    signatures = ReadParts(package, SignatureRelationship).Select(part => part.Value).ToList();
                }
            }
            catch (Exception ex) when (ex is IOException || ex is FormatException || ex is ArgumentException || ex is InvalidOperationException || ex is UnauthorizedAccessException)
            {
                throw new EDocException(EDocMessages.Open_InvalidContainer, ex);
            }
            if (files.Count == 0 || files.Any(file => !IsValidFileName(file.Name)))
                throw new EDocException(EDocMessages.Open_InvalidContainer);
        }

        private static void AddPart(Package package, string partName, string contentType, string relationship, byte[] bytes)
        {
            var part = package.CreatePart(new Uri(partName, UriKind.Relative), contentType, CompressionOption.Normal);
            using (var stream = part.GetStream())
            {
                stream.Write(bytes, 0, bytes.Length);
            }
            package.CreateRelationship(part.Uri, TargetMode.Internal, relationship);
        }

        private static List<KeyValuePair<string, byte[]>> ReadParts(Package package, string relationship)
        {
            var result = new List<KeyValuePair<string, byte[]>>();
            foreach (var related in package.GetRelationshipsByType(relationship))
            {
                var part = package.GetPart(PackUriHelper.ResolvePartUri(new Uri("/", UriKind.Relative), related.TargetUri));
                using (var stream = part.GetStream(FileMode.Open, FileAccess.Read))
                using (var bytes = new MemoryStream())
                {
                    stream.CopyTo(bytes);
                    result.Add(new KeyValuePair<string, byte[]>(part.Uri.OriginalString, bytes.ToArray()));
                }
            }
            return result;
        }
    }
}
