/*
 * Stores and reads user files under a root directory on disk, and falls back to HTTP requests
 * against a configured CDN base address when a file is not found on disk. The settings-based
 * constructor finds the root the same way Startup does and marks the instance as the root.
 * OpenFolder builds child providers that share the root, client factory and CDN URL but carry a
 * longer relative path. Reads and Exists check the disk first and then the CDN; saves and deletes
 * only touch the disk.
 */
#nullable enable
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using static Quasar.Common.Userfiles.Startup;

namespace Quasar.Common.Userfiles;

public class PhysicalUserFilesProvider: UserFilesProvider
{
    private readonly string root;
    private readonly string path;
    /// <summary>
    /// Set only by the settings-based constructor, so only the top-level provider has it;
    /// DeleteFolder uses it to refuse deleting the whole root.
    /// </summary>
    private readonly bool isRoot;
    private readonly bool useCDN;
    private readonly string cdnUrl;
    private readonly IHttpClientFactory factory;

    public PhysicalUserFilesProvider(string root,string path, IHttpClientFactory factory, string cdnUrl)
    {
        this.root = root;
        this.path = path;
        this.factory = factory;
        this.cdnUrl = cdnUrl;
        // IsBlank counts null, empty and whitespace as blank, so any of these turns off the CDN
        // fallback.
        useCDN = !cdnUrl.IsBlank();
    }

    public PhysicalUserFilesProvider(IOptionsSnapshot<Settings> options, IHostEnvironment environment, IHttpClientFactory factory)
    {
        isRoot = true;
        root = options.Value.Folder ?? "userfiles";
        path = "";
        root = Environment.ExpandEnvironmentVariables(root);
        if (!Path.IsPathRooted(root))
        {
            root = Path.Combine(environment.ContentRootPath, root);
        }
        this.factory = factory;
        this.cdnUrl = options.Value.CDN;
        this.useCDN = !cdnUrl.IsBlank();
    }
    
    public UserFilesProvider OpenFolder(string folder)
    {
        // The child is built with the four-argument constructor, so its isRoot stays false. With
        // path "a" and folder "b", the child's path becomes "a/b" (or "a\b" on Windows).
        return new PhysicalUserFilesProvider(root, Path.Combine(path,folder), factory, cdnUrl); 
    }

    public string GetFullPath(string fileName, string? folder = null)
    {
        // Blank parts are dropped before joining. For example, root "/data/userfiles", an empty
        // path, folder null and "x.txt" give "/data/userfiles/x.txt".
        return Path.Combine(new []{root,path,folder,fileName}.Where(x=>!x.IsBlank()).ToArray());
    }

    public async Task<string> ReadAllText(string fileName, string? folder = null)
    {
        if (IsLocalFile(fileName, folder))
        {
            return await File.ReadAllTextAsync(GetFullPath(fileName, folder));
        }
        if (useCDN)
        {
            var client = GetClient();
            return await client.GetStringAsync(GetRemotePath(fileName, folder));
        }
        // Neither on disk nor on a CDN gives an empty string, not an exception.
        return "";
    }

    public async Task<byte[]> ReadAllBytes(string fileName, string? folder = null)
    {

        if (IsLocalFile(fileName, folder))
        {
            return await File.ReadAllBytesAsync(GetFullPath(fileName, folder));
        }
        if (useCDN)
        {
            var client = GetClient();
            var remotePath = GetRemotePath(fileName, folder);
            using var response = await client.GetAsync(remotePath);
            // An HTTP error status gives the same empty array as having no CDN, so callers cannot
            // tell the two apart.
            if (!response.IsSuccessStatusCode)
            {
                return Array.Empty<byte>();
            }
            return await response.Content.ReadAsByteArrayAsync();
        }
        return Array.Empty<byte>();
    }

    public string GetUniqueFilename(string fileName, string? folder = null)
    {
        if (!GetFileInfo(fileName, folder).Exists)
        {
            return fileName;
        }
        // If "photo.jpg" exists, the loop tries "photo (1).jpg", then "photo (2).jpg", and so on
        // until Exists returns false. The first check looks only at the disk, but Exists in the
        // loop may also ask the CDN.
        var x = 1;
        var result = "";
        do
        {
            result =
                Path.GetFileNameWithoutExtension(fileName) + $" ({x})" + Path.GetExtension(fileName);
            x++;
        } while (Exists(result, folder));
        return result;
    }

    public bool Exists(string fileName, string? folder = null)
    {
        if (IsLocalFile(fileName, folder))
        {
            return GetFileInfo(fileName, folder).Exists;
        }
        if (useCDN)
        {
            var client = GetClient();
            var message = new HttpRequestMessage();
            message.Method = HttpMethod.Head;
            // The relative URI is resolved against the BaseAddress that GetClient sets. The call
            // below blocks until the HEAD response arrives.
            message.RequestUri = new Uri(GetRemotePath(fileName, folder), UriKind.Relative);
            using var response = client.SendAsync(message).Result;
            return response.IsSuccessStatusCode;
        }

        return false;
    }

    public void Delete(string fileName, string? folder = null)
    {
        var fileInfo = GetFileInfo(fileName, folder);
        if (fileInfo.Exists)
        {
            fileInfo.Delete();
        }
    }

    public void DeleteFolder(string? folder = null)
    {
        if (!folder.IsBlank())
        {
            // The child provider has isRoot false, so a non-blank folder always gets past the root
            // guard.
            OpenFolder(folder!).DeleteFolder();
            return;
        }
        if (isRoot)
        {
            throw new AccessViolationException();
        }
        var folderPath = Path.Combine(root, path);
        if (Directory.Exists(folderPath))
        {
            // Deletes recursively, including all files and subfolders.
            Directory.Delete(folderPath, true);
        }
    }

    public async Task Save(byte[] data, string fileName, string? folder = null)
    {
        var fileInfo = GetFileInfo(fileName, folder);
        // The parent directory is created first because File.WriteAllBytesAsync does not create
        // missing directories.
        MakeSureFolderExists(fileInfo.FullName);
        await File.WriteAllBytesAsync(fileInfo.FullName,data);
    }

    public async Task Save(Stream stream, string fileName, string? folder = null)
    {
        var fileInfo = GetFileInfo(fileName, folder);
        
        MakeSureFolderExists(fileInfo.FullName);
        // FileInfo.Create overwrites any existing file. The stream is copied from its current
        // position.
        await using var file = fileInfo.Create();
        await stream.CopyToAsync(file);
    }

    private static void MakeSureFolderExists(string filePath)
    {
        // GetDirectoryName can return null for a root path; the empty-string fallback covers that
        // case.
        var info = new DirectoryInfo(Path.GetDirectoryName(filePath) ?? "");
        if (!info.Exists)
        {
            info.Create();
        }
    }

    private FileInfo GetFileInfo(string fileName, string? folder = null)
    {
        return new FileInfo(GetFullPath(fileName, folder));
    }

    private bool IsLocalFile(string fileName, string? folder = null)
    {
        return GetFileInfo(fileName, folder).Exists;
    }

    private string GetRemotePath(string fileName, string? folder = null)
    {

        // Trims slashes, drops null or blank parts and turns backslashes into '/'. For example,
        // path "a\b", folder "/c/" and "d.png" give "a/b/c/d.png".
        return String.Join('/', new[] { path, folder, fileName }.Select(x => x?.TrimEnd('/')?.TrimStart('/')).Where(x => !x.IsBlank()).Select(x => String.Join('/', x!.Split('\\'))));
    }

    /// <summary>
    /// Startup.AddUserfiles registers the named client under this name.
    /// </summary>
    public const string ClientName = "CDNClient";
    
    private HttpClient GetClient()
    {
        var client = factory.CreateClient(ClientName);
        client.BaseAddress = new Uri(cdnUrl);
        return client;
    }
    
}
