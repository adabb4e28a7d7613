// Stand-in for the DaltaNia ad service: the pages and media files of its web sites, served from data/www.
namespace DaltaNiaAdService;

public static class StaticFiles
{
    static readonly Dictionary<string, string> ContentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html; charset=utf-8",
        [".js"] = "text/javascript; charset=utf-8",
        [".css"] = "text/css; charset=utf-8",
        [".json"] = "application/json; charset=utf-8",
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".gif"] = "image/gif",
        [".mp4"] = "video/mp4",
    };

    /// <summary>The file at <paramref name="path"/> in a site folder; "/" and "dir/" mean index.html.</summary>
    public static Reply Serve(string siteFolder, string path)
    {
        var relative = Uri.UnescapeDataString(path).TrimStart('/');
        if (relative == "" || relative.EndsWith('/'))
            relative += "index.html";

        var root = Path.GetFullPath(siteFolder);
        var file = Path.GetFullPath(Path.Combine(root, relative));
        if (relative.Split('/').Any(part => part is "." or "..") || !file.StartsWith(root + Path.DirectorySeparatorChar)
            || !File.Exists(file))
            return Reply.Text(404, $"not found: {path}");

        var type = ContentTypes.GetValueOrDefault(Path.GetExtension(file), "application/octet-stream");
        var body = File.ReadAllBytes(file);
        return new Reply(200, type, body, $"{type.Split(';')[0]} {body.Length} bytes");
    }
}
