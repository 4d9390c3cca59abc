using System.Security.Cryptography;
using System.Text;
using Ralvotor.Core.Model;

namespace Ralvotor.Core.Input;

/// Turns dragged files and clipboard pictures into note attachments.
public static class AttachmentFiles
{
    public static readonly IReadOnlyDictionary<string, string> MimeTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["png"] = "image/png", ["jpg"] = "image/jpeg", ["jpeg"] = "image/jpeg",
        ["gif"] = "image/gif", ["webp"] = "image/webp",
    };

    public static string Folder => Path.Combine(RalvotorPaths.Support, "attachments");

    public static string Extension(string path) => Path.GetExtension(path).TrimStart('.');

    public static bool IsImage(string path) => ImageExtensions.Contains(Extension(path));

    public static string? MimeType(string path) => MimeTypes.GetValueOrDefault(Extension(path));

    /// The content hash decides the name, so the same file or the same picture always lands on
    /// one file instead of a fresh copy.
    public static string FileName(string base64, string mimeType)
    {
        // Only the first 12 bytes of the SHA-256 digest are kept, so the name is 24 hex characters
        // plus the extension.
        var hash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(base64)).AsSpan(0, 12));
        // "image/jpeg" gives "jpeg", which becomes "jpg"; a MIME type with nothing but slashes or
        // nothing at all falls back to "png".
        var extension = mimeType.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        extension = extension == null ? "png" : extension == "jpeg" ? "jpg" : extension;
        return $"{hash}.{extension}";
    }

    /// Copies the bytes under attachments/ and returns the path. A failure to write gives null,
    /// not a crash.
    public static string? Store(byte[] data, string mimeType)
    {
        var path = Path.Combine(Folder, FileName(Convert.ToBase64String(data), mimeType));
        // A file with this name already holds the same content, so writing again would only
        // produce the same bytes.
        if (File.Exists(path))
        {
            return path;
        }

        // A unique temp name per process and call lets two writers of one picture each finish
        // their own file; the move then swaps in a complete file, so a reader never sees a
        // half-written one.
        var temp = $"{path}.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp";
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllBytes(temp, data);
            // Overwrite lets a racing writer that already produced the same name lose harmlessly,
            // since both carry the same content.
            File.Move(temp, path, overwrite: true);
            return path;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Log.Write("attachments: could not keep a picture: " + error.Message);
            // Cleanup errors are swallowed so that the caller still gets null instead of an
            // exception.
            try { File.Delete(temp); } catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException) { }
            return null;
        }
    }

    /// The file may have been renamed or removed since the caller saw it, so a failure to read
    /// it gives null.
    public static string? Keep(string path)
    {
        var mime = MimeType(path);
        // Only extensions in MimeTypes are kept, so many image extensions that IsImage accepts,
        // such as heic or bmp, give null here.
        if (mime == null)
        {
            return null;
        }
        try
        {
            return Store(File.ReadAllBytes(path), mime);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static string Name(ImageAttachment image)
    {
        var source = image.Source;
        // A picture without a source, such as one pasted from the clipboard, gets a generic
        // localized label.
        return source == null ? Localizer.L("图片", "Picture") : Path.GetFileName(source);
    }

    /// The file as the model sees it: relative to the folder when it lies inside it, quoted
    /// when the text contains spaces.
    public static string PathText(string file, string folder)
    {
        var path = Standardize(file);
        var root = Standardize(folder);
        // A root such as "C:\" already ends in a separator; adding another would never match.
        var prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        // The length check keeps the folder itself from turning into an empty relative path.
        // Example: folder C:\work and file C:\work\a b\c.txt give "a b/c.txt", which is then
        // quoted.
        var relative = path.Length > prefix.Length && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? path[prefix.Length..].Replace(Path.DirectorySeparatorChar, '/')
            : path;
        return relative.Contains(' ') ? "\"" + relative + "\"" : relative;
    }

    /// Strips trailing separators of either kind. "/" and "C:/" keep their single separator:
    /// stripping it would leave a drive with no root, which Windows resolves against the
    /// process working directory.
    private static string Standardize(string path)
    {
        var full = Path.GetFullPath(path);
        var root = Path.GetPathRoot(full) ?? "";
        while (full.Length > root.Length && (full.EndsWith(Path.DirectorySeparatorChar) || full.EndsWith(Path.AltDirectorySeparatorChar)))
        {
            full = full[..^1];
        }
        return full;
    }

    /// The file extensions treated as images.
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "3fr", "ai", "arw", "astc", "avci", "avcs", "avif", "axr", "bmp", "bmpf", "cgm",
        "cr2", "cr3", "crw", "dcm", "dcr", "dds", "dib", "dicom", "dng", "drawing", "dxf",
        "dxo", "efx", "emf", "erf", "exr", "fff", "fpx", "gif", "hdr", "heic", "heics",
        "heif", "heifs", "hif", "icns", "ico", "iiq", "j2c", "j2k", "jfx", "jp2", "jpe",
        "jpeg", "jpf", "jpg", "jpx", "jxl", "ktx", "lsr", "minc", "mnc", "mos", "mpo",
        "mrw", "nef", "nefx", "nrw", "odi", "orf", "ori", "oti", "pbm", "pct", "pef",
        "pfm", "pgm", "pic", "pict", "pictclipping", "png", "pntg", "ppm", "psb", "psd",
        "pvr", "pwl", "qti", "qtif", "raf", "raw", "rw2", "rwl", "sgi", "sr2", "srf",
        "srw", "svg", "svgz", "tga", "tif", "tiff", "webp", "wmf", "xbm",
    };
}
