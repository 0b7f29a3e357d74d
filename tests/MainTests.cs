using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

public class MainTests
{
    const string GOOD = "1700000000_42_10_20_30_40_95.jpg";

    // Starts SendFileImage in a fresh folder, against a listener that answers every post with status.
    static (List<string> posts, string dir) Run(int status, bool config, params string[] images)
    {
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        var server = "http://127.0.0.1:" + ((IPEndPoint)tcp.LocalEndpoint).Port + "/";
        tcp.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(server);
        listener.Start();
        var posts = new List<string>();
        Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.Latin1))
                    lock (posts) posts.Add(reader.ReadToEnd());
                context.Response.StatusCode = status;
                context.Response.Close();
            }
        });
        var dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(dir, "images"));
        Directory.CreateDirectory(Path.Combine(dir, "logs"));
        if (config)
            File.WriteAllText(Path.Combine(dir, "app.config"),
                "<add key=\"shop id\" value=\"shop7\"/>\n<add key=\"camera id\" value=\"cam3\"/>\n" +
                "<add key=\"server url\" value=\"" + server + "api/post_image\"/>\n");
        foreach (var image in images)
            File.WriteAllText(Path.Combine(dir, "images", image), "jpeg " + image);
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "SendFileImage.dll")) { WorkingDirectory = dir };
        using (var process = Process.Start(start)!)
            process.WaitForExit();
        listener.Stop();
        return (posts, dir);
    }

    static string Log(string dir) =>
        File.ReadAllText(Path.Combine(dir, "logs", "sendfile_" + DateTime.Now.ToString("yyyy_MM_dd", CultureInfo.InvariantCulture) + ".log"));

    [Fact]
    public void PostsEachGoodImageWithItsMetadataAndDeletesWhatWasTakenOrBadlyNamed()
    {
        string[] good = { GOOD, "1700000001_43_11_21_31_41_88.jpg" };
        var (posts, dir) = Run(201, true, good[0], good[1], "bad.jpg");

        Assert.Equal(2, posts.Count);
        var names = posts.Select(post =>
        {
            var json = JsonDocument.Parse(Regex.Match(post, "\\{ \"shop_id\".*\\}").Value).RootElement;
            string Field(string name) => json.GetProperty(name).GetString()!;
            Assert.Equal("shop7", Field("shop_id"));
            Assert.Equal("cam3", Field("cam_id"));
            var name = string.Join("_", Field("time"), Field("id"), Field("top"), Field("left"), Field("right"), Field("bot"), Field("score")) + ".jpg";
            Assert.Contains("jpeg " + name, post);
            return name;
        });
        Assert.Equal(good.Order(), names.Order());
        Assert.Empty(Directory.GetFiles(Path.Combine(dir, "images")));
        Assert.Contains("shop: shop7", Log(dir));
        Assert.Contains("cam: cam3", Log(dir));
    }

    [Fact]
    public void KeepsAnImageTheServerRefused()
    {
        var (posts, dir) = Run(500, true, GOOD);

        Assert.Single(posts);
        Assert.True(File.Exists(Path.Combine(dir, "images", GOOD)));
    }

    [Fact]
    public void StopsAndLogsWithoutAppConfig()
    {
        var (posts, dir) = Run(201, false, GOOD);

        Assert.Empty(posts);
        Assert.True(File.Exists(Path.Combine(dir, "images", GOOD)));
        Assert.Contains("FileNotFoundException", Log(dir));
    }
}
