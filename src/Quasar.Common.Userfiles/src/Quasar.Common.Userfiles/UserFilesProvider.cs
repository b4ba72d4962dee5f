/*
 * Storage for user files. The optional folder argument names a subfolder under the provider's
 * current folder, and OpenFolder returns a provider bound to that subfolder, so nested calls build
 * longer paths step by step.
 */
using System.IO;
using System.Threading.Tasks;

namespace Quasar.Common.Userfiles;

public interface UserFilesProvider
{
    public UserFilesProvider OpenFolder(string folder);
    
    public string GetFullPath(string fileName, string? folder = null);
    
    public Task<string> ReadAllText(string fileName, string? folder = null);
    
    public Task<byte[]> ReadAllBytes(string fileName, string? folder = null);
    
    public string GetUniqueFilename(string fileName, string? folder = null);
    public bool Exists(string fileName, string? folder = null);
    
    public Task Save(byte[] data, string fileName,string? folder = null);
    public Task Save(Stream stream, string fileName, string? folder = null);

    public void Delete(string fileName, string? folder = null);
    public void DeleteFolder(string? folder = null);
}
