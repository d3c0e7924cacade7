/*
 * Small stateless helpers. One builds a readable Windows version string from the registry. One
 * indents compact JSON. One converts a Chromium Bookmarks JSON tree to Netscape bookmark HTML.
 * WindowsVersion reads the registry on every get; the other methods depend only on their input.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace VELNENEX.ProfileBackup.Core;

// ---------------------------------------------------------------------------
public static class AppInfo
{
    public const string Version = "1.0.0";
    public static string WindowsVersion
    {
        get
        {
            // Any exception, such as one from opening the key, makes the getter return
            // Environment.OSVersion.VersionString instead.
            try
            {
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    var name = (k?.GetValue("ProductName") as string) ?? "Windows";
                    int.TryParse(k?.GetValue("CurrentBuildNumber") as string, out var build);
                    // A missing or non-numeric build leaves build at 0. Example: ProductName
                    // "Windows 10 Pro" at build 22100, with no DisplayVersion or ReleaseId,
                    // becomes "Windows 11 Pro  (build 22100)". The final Replace then collapses
                    // the double space left by the missing version.
                    if (build >= 22000) name = name.Replace("Windows 10", "Windows 11");
                    var ver = (k?.GetValue("DisplayVersion") as string) ?? (k?.GetValue("ReleaseId") as string);
                    return $"{name} {ver} (build {build})".Replace("  ", " ");
                }
            }
            catch { return Environment.OSVersion.VersionString; }
        }
    }
}

// ---------------------------------------------------------------------------
public static class Json
{
    // Indents compact JSON so it can be read by a person.
    public static string Pretty(string json)
    {
        // Whitespace outside strings is copied unchanged, so the input should be compact. Example:
        // {"a":[1,2]} becomes six lines, {, "a": [, 1,, 2, ], }, indented 0, 2, 4, 4, 2 and 0
        // spaces.
        var sb = new StringBuilder(json.Length * 2);
        int depth = 0;
        bool quoted = false;
        for (int i = 0; i < json.Length; i++)
        {
            char c = json[i];
            if (quoted)
            {
                sb.Append(c);
                // A backslash copies the next character as well, so an escaped quote does not end
                // the string.
                if (c == '\\' && i + 1 < json.Length) sb.Append(json[++i]);
                else if (c == '"') quoted = false;
                continue;
            }
            switch (c)
            {
                case '"': quoted = true; sb.Append(c); break;
                case '{': case '[': sb.Append(c).Append('\n').Append(' ', ++depth * 2); break;
                case '}': case ']': sb.Append('\n').Append(' ', --depth * 2).Append(c); break;
                case ',': sb.Append(c).Append('\n').Append(' ', depth * 2); break;
                case ':': sb.Append(": "); break;
                default: sb.Append(c); break;
            }
        }
        return sb.ToString();
    }
}

// ---------------------------------------------------------------------------
public static class Bookmarks
{
    // Chromium's Bookmarks file is a JSON tree - convert it to the classic
    // Netscape bookmark HTML that every browser can import.
    public static string ChromiumToHtml(string json)
    {
        // MaxJsonLength is raised so that large Bookmarks files are not rejected by the
        // serializer's default limit. Invalid JSON is not caught here, so the serializer's
        // exception reaches the caller.
        var root = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }
            .Deserialize<Dictionary<string, object>>(json);
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE NETSCAPE-Bookmark-file-1>");
        sb.AppendLine("<META HTTP-EQUIV=\"Content-Type\" CONTENT=\"text/html; charset=UTF-8\">");
        sb.AppendLine("<TITLE>Bookmarks</TITLE>");
        sb.AppendLine("<H1>Bookmarks</H1>");
        sb.AppendLine("<DL><p>");
        // Only these three roots are read, in this order. A file without "roots" still yields a
        // valid but empty list. Only the bookmark bar folder itself carries the toolbar flag,
        // because children are written with the default false.
        if (root.TryGetValue("roots", out var r) && r is Dictionary<string, object> roots)
            foreach (var key in new[] { "bookmark_bar", "other", "synced" })
                if (roots.TryGetValue(key, out var n) && n is Dictionary<string, object> node)
                    Node(sb, node, 1, toolbar: key == "bookmark_bar");
        sb.AppendLine("</DL><p>");
        return sb.ToString();
    }

    /// <summary>
    /// Indents by depth*4 spaces. Names and URLs are HTML-encoded so quotes or angle brackets in
    /// them cannot break the markup. A non-url node without enumerable children is dropped, and
    /// children that are not objects are skipped.
    /// </summary>
    private static void Node(StringBuilder sb, Dictionary<string, object> n, int depth, bool toolbar = false)
    {
        var pad = new string(' ', depth * 4);
        var name = WebUtility.HtmlEncode((n.TryGetValue("name", out var x) ? x as string : null) ?? "");
        var type = n.TryGetValue("type", out var t) ? t as string : "";

        if (type == "url")
        {
            var url = WebUtility.HtmlEncode((n.TryGetValue("url", out var u) ? u as string : null) ?? "");
            sb.Append(pad).Append("<DT><A HREF=\"").Append(url).Append("\">").Append(name).AppendLine("</A>");
            return;
        }

        // "folder", or a node that simply has children.
        if (!n.TryGetValue("children", out var c) || !(c is System.Collections.IEnumerable children)) return;

        sb.Append(pad).Append("<DT><H3").Append(toolbar ? " PERSONAL_TOOLBAR_FOLDER=\"true\"" : "").Append('>')
          .Append(name).AppendLine("</H3>");
        sb.Append(pad).AppendLine("<DL><p>");
        foreach (var child in children)
            if (child is Dictionary<string, object> cn) Node(sb, cn, depth + 1);
        sb.Append(pad).AppendLine("</DL><p>");
    }
}
