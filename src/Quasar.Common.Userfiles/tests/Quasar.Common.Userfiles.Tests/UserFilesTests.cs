using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Quasar.Common.Userfiles.Tests;

public class UserFilesTests
{
    private static async Task<WebApplication> Start(HttpMessageHandler? cdn = null, params string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ContentRootPath = Directory.CreateTempSubdirectory().FullName,
            Args = args
        });
        builder.WebHost.UseTestServer();
        builder.Services.AddUserfiles(builder.Configuration);
        if (cdn != null)
        {
            builder.Services.AddHttpClient(PhysicalUserFilesProvider.ClientName).ConfigurePrimaryHttpMessageHandler(() => cdn);
        }
        var app = builder.Build();
        app.UseUserfiles(app.Environment);
        await app.StartAsync();
        return app;
    }

    private static UserFilesProvider Files(WebApplication app) =>
        app.Services.CreateScope().ServiceProvider.GetRequiredService<UserFilesProvider>();

    [Fact]
    public async Task FolderSettingIsRelativeToContentRootExpandedOrAbsolute()
    {
        Environment.SetEnvironmentVariable("USERFILES_TEST", "fromvar");
        var absolute = Directory.CreateTempSubdirectory().FullName;
        foreach (var (folder, expected) in new[] { ("data", "data"), ("%USERFILES_TEST%", "fromvar"), (absolute, absolute) })
        {
            await using var app = await Start(null, "--Userfiles:Folder=" + folder);
            Assert.Equal(Path.Combine(app.Environment.ContentRootPath, expected, "a.txt"), Files(app).GetFullPath("a.txt"));
        }
    }

    [Fact]
    public async Task UseUserfilesServesTheDefaultFolder()
    {
        await using var app = await Start();
        var folder = Path.Combine(app.Environment.ContentRootPath, "userfiles");
        Assert.True(Directory.Exists(folder));
        await Files(app).Save("hello"u8.ToArray(), "a.txt", "sub");
        Assert.True(File.Exists(Path.Combine(folder, "sub", "a.txt")));
        Assert.Equal("hello", await app.GetTestClient().GetStringAsync("/files/sub/a.txt"));
    }

    [Fact]
    public async Task SaveAndReadBack()
    {
        await using var app = await Start();
        var files = Files(app);
        await files.Save(new byte[] { 1, 2 }, "b.bin", "new");
        await files.Save(new MemoryStream("hi"u8.ToArray()), "t.txt", "other/deeper");
        Assert.Equal(new byte[] { 1, 2 }, await files.ReadAllBytes("b.bin", "new"));
        Assert.Equal("hi", await files.ReadAllText("t.txt", "other/deeper"));
        Assert.Equal("hi", File.ReadAllText(files.GetFullPath("t.txt", "other/deeper")));
        Assert.Equal("", await files.ReadAllText("missing.txt"));
        Assert.Empty(await files.ReadAllBytes("missing.txt"));
        Assert.False(files.Exists("missing.txt"));
    }

    [Fact]
    public async Task GetUniqueFilenameCountsUp()
    {
        await using var app = await Start();
        var files = Files(app);
        Assert.Equal("a.txt", files.GetUniqueFilename("a.txt"));
        await files.Save(new byte[0], "a.txt");
        Assert.Equal("a (1).txt", files.GetUniqueFilename("a.txt"));
        await files.Save(new byte[0], "a (1).txt");
        Assert.Equal("a (2).txt", files.GetUniqueFilename("a.txt"));
    }

    [Fact]
    public async Task DeleteAndDeleteFolder()
    {
        await using var app = await Start();
        var files = Files(app);
        await files.Save(new byte[] { 1 }, "a.txt");
        await files.Save(new byte[] { 1 }, "x.txt", "sub");
        files.Delete("a.txt");
        files.Delete("missing.txt");
        Assert.False(files.Exists("a.txt"));
        Assert.Throws<AccessViolationException>(() => files.DeleteFolder());
        Assert.True(files.Exists("x.txt", "sub"));
        files.DeleteFolder("sub");
        Assert.False(Directory.Exists(Path.GetDirectoryName(files.GetFullPath("x.txt", "sub"))));
    }

    [Fact]
    public async Task OpenFolderSavesUnderTheRoot()
    {
        await using var app = await Start();
        var files = Files(app);
        await files.OpenFolder("sub").Save(new byte[] { 1 }, "a.txt", "inner");
        Assert.True(File.Exists(Path.Combine(app.Environment.ContentRootPath, "userfiles", "sub", "inner", "a.txt")));
        Assert.True(files.Exists("a.txt", "sub/inner"));
        Assert.False(files.Exists("b.txt", "sub/inner"));
    }

    private sealed class Cdn : HttpMessageHandler
    {
        public readonly List<string> Requests = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests.Add($"{request.Method} {request.RequestUri}");
            var found = request.Method == HttpMethod.Options || request.RequestUri!.AbsolutePath.EndsWith("/a.txt");
            var status = found ? HttpStatusCode.OK : HttpStatusCode.NotFound;
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent("remote") });
        }
    }

    [Fact]
    public async Task MissingFilesComeFromTheCdn()
    {
        var cdn = new Cdn();
        await using var app = await Start(cdn, "--Userfiles:CDN=http://cdn.test/base/");
        var sub = Files(app).OpenFolder("sub");
        await sub.Save("local"u8.ToArray(), "l.txt");
        Assert.Equal("local", await sub.ReadAllText("l.txt"));
        Assert.Equal("remote", await sub.ReadAllText("a.txt", "in\\ner"));
        Assert.Equal("remote"u8.ToArray(), await sub.ReadAllBytes("a.txt", "inner"));
        Assert.True(sub.Exists("a.txt", "inner"));
        Assert.Empty(await sub.ReadAllBytes("missing.txt"));
        Assert.False(sub.Exists("missing.txt"));
        Assert.Equal("l (1).txt", sub.GetUniqueFilename("l.txt"));
        Assert.Equal(new[]
        {
            "GET http://cdn.test/base/sub/in/ner/a.txt",
            "GET http://cdn.test/base/sub/inner/a.txt",
            "HEAD http://cdn.test/base/sub/inner/a.txt",
            "GET http://cdn.test/base/sub/missing.txt",
            "HEAD http://cdn.test/base/sub/missing.txt",
            "HEAD http://cdn.test/base/sub/l (1).txt"
        }, cdn.Requests);
    }
}
