// Stand-in for the Windows Shell automation objects, which exist only on Windows through COM.
// Compiled into SolreVia only when not building on Windows. It answers the members that
// FileTagReader calls from the real file system and the file's own XMP packet, read through
// MetadataExtractor.
namespace Shell32
{
    using System;
    using System.IO;
    using System.Linq;
    using MetadataExtractor;
    using MetadataExtractor.Formats.Xmp;
    using XmpCore;

    /// <summary>
    /// Created for the Shell's CLSID by the stand-in SolreVia.Shell.Marshal.
    /// </summary>
    public class ShellStandIn : Shell
    {
        public Folder NameSpace(object vDir)
        {
            string path = vDir as string;
            return System.IO.Directory.Exists(path) ? new FolderStandIn(path) : null;
        }
    }

    public class FolderStandIn : Folder
    {
        private readonly string _path;

        public FolderStandIn(string path)
        {
            _path = path;
        }

        public string Title => new DirectoryInfo(_path).Name;

        public FolderItem ParseName(string bName)
        {
            string path = Path.Combine(_path, bName);
            return File.Exists(path) ? new FolderItemStandIn(path) : null;
        }

        /// <summary>
        /// Only the Rating column has a value: the star text, one filled star per star of
        /// xmp:Rating and unfilled ones up to five.
        /// </summary>
        public string GetDetailsOf(object vItem, int iColumn)
        {
            int? stars = ((FolderItemStandIn)vItem).Stars;
            if (iColumn != (int)SolreVia.Shell.FileTagReader.FileTagCodes.Rating || stars == null)
                return string.Empty;
            return new string('\u2605', (int)stars) + new string('\u2606', 5 - (int)stars);
        }
    }

    public class FolderItemStandIn : FolderItem2
    {
        private readonly string _path;
        private readonly IXmpMeta _xmp;

        public FolderItemStandIn(string path)
        {
            _path = path;
            try
            {
                _xmp = ImageMetadataReader.ReadMetadata(path).OfType<XmpDirectory>()
                    .FirstOrDefault()?.XmpMeta;
            }
            catch (ImageProcessingException)
            {
                // not an image MetadataExtractor knows: the file has no properties to read
            }
        }

        public string Name
        {
            get => Path.GetFileName(_path);
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// xmp:Rating, the star count from 0 to 5, or null when absent.
        /// </summary>
        internal int? Stars => _xmp != null && _xmp.DoesPropertyExist(XmpConstants.NsXmp, "Rating")
            ? _xmp.GetPropertyInteger(XmpConstants.NsXmp, "Rating") : (int?)null;

        /// <summary>
        /// System.Keywords: dc:subject as string[]; System.Rating: xmp:Rating as the uint that
        /// the Shell sets for that many stars (0, 1, 25, 50, 75, 99);
        /// System.Comment: the default-language exif:UserComment. Null when absent.
        /// </summary>
        public object ExtendedProperty(string bstrPropName)
        {
            if (_xmp == null)
                return null;
            switch (bstrPropName)
            {
                case "System.Keywords":
                    string[] keywords = Enumerable.Range(1, _xmp.CountArrayItems(XmpConstants.NsDC, "subject"))
                        .Select(i => _xmp.GetArrayItem(XmpConstants.NsDC, "subject", i).Value).ToArray();
                    return keywords.Length > 0 ? keywords : null;
                case "System.Rating":
                    return Stars == null ? null : (object)new uint[] { 0, 1, 25, 50, 75, 99 }[(int)Stars];
                case "System.Comment":
                    return _xmp.GetLocalizedText(XmpConstants.NsExif, "UserComment", null, "x-default")?.Value;
                default:
                    return null;
            }
        }
    }
}
