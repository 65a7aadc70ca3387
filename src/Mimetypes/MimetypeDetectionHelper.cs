/*
 * Mimetype detection by file extension, from a settings table of the known types.
 */
using QuaraNo.Common.Extensions;

namespace QuaraNo.Common.Mimetypes;

public enum eMimeType
{
    PNG,
    JPEG,
    GIF,
    SVG,
}

public record MimetypeResult(string Mimetype, eMimeType eMimeType);

public static class MimetypeSettingsHelper
{
    /// <summary>The known types by file extension.</summary>
    public static Dictionary<string, MimetypeResult> Create()
    {
        var jpeg = new MimetypeResult("image/jpeg", eMimeType.JPEG);
        return new Dictionary<string, MimetypeResult>(StringComparer.OrdinalIgnoreCase)
        {
            [".png"] = new MimetypeResult("image/png", eMimeType.PNG),
            [".jpg"] = jpeg,
            [".jpeg"] = jpeg,
            [".gif"] = new MimetypeResult("image/gif", eMimeType.GIF),
            [".svg"] = new MimetypeResult("image/svg+xml", eMimeType.SVG),
        };
    }
}

public class MimetypeDetectionHelper(Dictionary<string, MimetypeResult> settings)
{
    /// <summary>The file's type, or null when it is not known.</summary>
    public MimetypeResult FindMimetype(FileInfo file)
    {
        return settings.GetValue(file.Extension);
    }
}
