/*
 * Path helpers: unique temp file names and file paths taken under a base folder.
 */
namespace QuaraNo.Common.IO;

public static class PathHelpers
{
    /// <summary>A new unique path in the temp folder, ending in the given extension (without its dot).</summary>
    public static string GetTempFileName(string extension)
    {
        return Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.{extension}");
    }

    /// <summary>The path taken under basePath; a null basePath means the current folder.</summary>
    public static FileInfo FileInfo(string basePath, string path)
    {
        return new FileInfo(Path.Combine(basePath ?? Directory.GetCurrentDirectory(), path));
    }

    public static FileInfo FileInfo(this string path)
    {
        return new FileInfo(path);
    }
}
