/*
 * Checks small text helpers: converting browser bookmark JSON to bookmark-file HTML, indenting
 * JSON, resolving a %USERPROFILE% path for a profile, and naming a backup folder.
 */
using System;
using VELNENEX.ProfileBackup.Core;
using Xunit;

namespace VELNENEX.ProfileBackup.Tests;

public class TextTests
{
    [Fact]
    public void Chromium_bookmarks_become_importable_html()
    {
        var html = Bookmarks.ChromiumToHtml(@"{""roots"":{
            ""bookmark_bar"":{""name"":""Bar"",""type"":""folder"",""children"":[
                {""name"":""A & B"",""type"":""url"",""url"":""https://a.example/?x=1&y=2""},
                {""name"":""Sub"",""type"":""folder"",""children"":[{""name"":""<c>"",""type"":""url"",""url"":""https://c.example/""}]}]},
            ""other"":{""name"":""Other"",""type"":""folder"",""children"":[]}}}");

        // The bookmark bar folder is flagged as the toolbar folder, and each folder level adds
        // four spaces of indent.
        Assert.Contains("    <DT><H3 PERSONAL_TOOLBAR_FOLDER=\"true\">Bar</H3>", html);
        // Ampersands are escaped in both the URL and the name, and angle brackets in names.
        Assert.Contains("        <DT><A HREF=\"https://a.example/?x=1&amp;y=2\">A &amp; B</A>", html);
        Assert.Contains("        <DT><H3>Sub</H3>", html);
        Assert.Contains("            <DT><A HREF=\"https://c.example/\">&lt;c&gt;</A>", html);
        // An empty folder is still written.
        Assert.Contains("    <DT><H3>Other</H3>", html);
        Assert.StartsWith("<!DOCTYPE NETSCAPE-Bookmark-file-1>", html);
    }

    [Fact]
    public void Pretty_indents_json_but_not_inside_strings()
    {
        // Uses a two-space indent with \n line ends and a space after each colon; commas and
        // braces inside the string are left alone.
        Assert.Equal("{\n  \"a\": [\n    1,\n    2\n  ],\n  \"b\": \"x,{\\\"y\\\":1}\"\n}",
                     Json.Pretty("{\"a\":[1,2],\"b\":\"x,{\\\"y\\\":1}\"}"));
    }

    [Fact]
    public void Resolve_puts_the_profiles_own_path_in_place_of_USERPROFILE()
    {
        // The variable matches in any letter case, the trailing separator is dropped, and $1 in
        // the profile path stays as written.
        Assert.Equal(@"D:\Users\dana$1\Desktop", ProfileScanner.Resolve(@"%userprofile%\Desktop\", @"D:\Users\dana$1"));
        // Blank input gives null.
        Assert.Null(ProfileScanner.Resolve(" ", @"D:\Users\dana"));
    }

    [Fact]
    public void A_backup_folder_is_named_by_client_pc_and_time_with_the_client_name_cleaned()
    {
        var when = new DateTime(2026, 7, 15, 9, 5, 0);
        var pc = Catalog.Safe(Environment.MachineName);
        // The client name is trimmed, '/' becomes '_' and the trailing dot goes; the time follows
        // as year-month-day_hourminute.
        Assert.Equal("A_B_" + pc + "_2026-07-15_0905", BackupStore.FolderName(" A/B. ", when));
        // A client name that cleans to nothing is left out, together with its underscore.
        Assert.Equal(pc + "_2026-07-15_0905", BackupStore.FolderName(" . ", when));
    }
}
