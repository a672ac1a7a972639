/*
 * Tests the utility rules that the servers rely on. Settings save the properties of the runtime
 * type and load them while skipping comment lines and unknown names. Templates replace the longest
 * property name first. URLs keep the encoded path but decode the query. A log file that is full
 * starts over. Record items take their tag and program name from tvdb.txt and get stable GUIDs.
 */
using System.IO;
using System.Linq;
using ojo3Utility.Common;
using ojo3Utility.Common.Data;
using ojo3Utility.Items;
using ojo3Utility.Net;
using Xunit;

namespace norleRen.Tests
{
    /// <summary>The rules of the utility library that the servers' jobs rest on.</summary>
    public class UtilityTests
    {
        /// <summary>
        /// NameX begins with Name, so replacing the shorter name first would corrupt "$NameX".
        /// </summary>
        class Named
        {
            public string Name { get; set; } = "short";
            public string NameX { get; set; } = "long";
        }

        [Fact]
        public void SettingsSaveEveryPropertyOfTheRuntimeTypeAndLoadSkipsCommentsAndUnknownNames()
        {
            var dir = Work.Folder("");
            // The log path resolves under the folder just made, as the last assertion checks.
            var path = Settings.GetLogPath("media.txt");
            // Load returns false when the file doesn't exist yet.
            Assert.False(Settings.Load(path, new MediaServerConfigure()));

            // Saved through the base type, the file still holds DisplayCount, which only the
            // runtime type has, preceded by its description comment.
            Settings.Save<ServerConfigure>(path, new MediaServerConfigure { DisplayCount = 7 });
            var text = File.ReadAllText(path);
            Assert.Matches("# 表示件数\r?\nDisplayCount=7", text);
            // "#Port=1" is a comment and "Unknown" matches no property, so Port keeps its saved
            // value while the other known names are applied.
            File.AppendAllText(path, "#Port=1\nUnknown=1\nUseGpu=True\nSocketPort=50001\n");
            var loaded = new MediaServerConfigure();
            Assert.True(Settings.Load<ServerConfigure>(path, loaded));
            Assert.Equal(new object[] { 7, true, 50001, 49152 }, new object[] { loaded.DisplayCount, loaded.UseGpu, loaded.SocketPort, loaded.Port });
            Assert.Equal(Path.Combine(dir, "log", "media.txt"), path);
        }

        [Fact]
        public void TemplatesTakeTheLongestPropertyNameFirst()
        {
            // "$NameX" becomes "long" before "$Name" is replaced; done the other way it would read
            // "shortX". "$Other" matches nothing and is left as it is.
            Assert.Equal("long short $Other", new Named().ReplaceProperty("$NameX $Name $Other"));
        }

        [Fact]
        public void UrlsSplitIntoPathSegmentsAndDecodedQueryPairs()
        {
            var url = new Ojo3Url("http://127.0.0.1:49152/a%20b/c.dir?tg=x%20y&reload");
            Assert.Equal("/a%20b/c.dir", url.Path);
            // Path and its segments stay percent-encoded; only query values are decoded.
            Assert.Equal(new[] { "a%20b", "c.dir" }, url.Pathes);
            Assert.Equal("tg=x%20y&reload", url.Query);
            Assert.Equal("x y", url.ParseArgs()["tg"]);
            // A key without "=" maps to an empty string, and a null URL gives an empty query.
            Assert.Equal("", url.ParseArgs()["reload"]);
            Assert.Equal("", new Ojo3Url(null).Query);
        }

        [Fact]
        public void AFullLogStartsAfresh()
        {
            var path = Path.Combine(Work.Folder(""), "log", "sub", "a.log");
            // The first write fills the file to exactly 10 characters; the second, with a limit of
            // 100, appends.
            Log.Write(path, "0123456789", true, 10);
            Log.Write(path, "ab", true, 100);
            Assert.Equal("0123456789ab", File.ReadAllText(path));
            // The file is already 12 characters, over the limit of 10, so it is started over and
            // holds only the new text.
            Log.Write(path, "cd", true, 10);
            Assert.Equal("cd", File.ReadAllText(path));
        }

        [Fact]
        public void RecordItemsTakeTheirProgramFromTvdbAndShareASeriesNameAcrossEpisodes()
        {
            var dir = Work.Folder("");
            // Each tvdb.txt line gives a tag and a series name; a file whose name holds "Space
            // Show" takes both.
            File.WriteAllText(Path.Combine(dir, "tvdb.txt"), "anime,Space Show\n");
            Directory.CreateDirectory(Path.Combine(dir, "media", "drama"));
            foreach (var name in new[] { "news 02.ts", "news 01.ts", "The Space Show 3.ts" })
                File.WriteAllText(Path.Combine(dir, "media", "drama", name), "x");
            TVDB.Reload();

            var items = RecordItem.GetAllRecordItems(Path.Combine(dir, "media"), SearchOption.AllDirectories, SortKey.Default, OrderBy.FileName).ToList();
            // Sorted by file name, "news" comes before "The" even though 'T' is lower than 'n' by
            // character code, so the order isn't an ordinal one.
            Assert.Equal(new[] { "news 01.ts", "news 02.ts", "The Space Show 3.ts" }, items.Select(i => i.FileName));
            Assert.Equal(new[] { "drama", "drama", "anime" }, items.Select(i => i.Tag));
            Assert.Equal(new[] { "news 01", "news 02", "Space Show" }, items.Select(i => i.ProgramName));
            Assert.Equal(new[] { false, false, true }, items.Select(i => i.HasSeries));
            // The two news episodes share "news" as their sub-program name.
            Assert.Equal("news", items[0].SubProgramName);
            Assert.Equal(items[0].SubProgramName, items[1].SubProgramName);
            // A second scan gives the same GUID for the same file.
            Assert.Equal(items[0].Guid, RecordItem.GetAllRecordItems(Path.Combine(dir, "media"), SearchOption.AllDirectories, SortKey.Default, OrderBy.FileName).First().Guid);
        }
    }
}
