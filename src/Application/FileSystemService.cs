/*
 * Gives callers file access through a stream callback: the service opens a FileStream with the
 * caller's options, awaits the callback on it and disposes the stream afterwards, so callers never
 * own the stream.
 */
using FunctionalProgramming;

namespace SvgVisualization.Application;

public interface IFileSystemService
{
    void CreateDirectoryIfNotExist(string path);

    Task Execute(Func<Stream, Task> action, string path, FileStreamOptions options);

    Task<T> Execute<T>(Func<Stream, Task<T>> action, string path, FileStreamOptions options);
}

/// <summary>Runs each action on a file opened with the given options, on the real file system.</summary>
public sealed class FileSystemService : IFileSystemService
{
    public void CreateDirectoryIfNotExist(string path) => Directory.CreateDirectory(path);

    /// <summary>
    /// Wrapped to return Unit so opening and disposal live only in the generic overload.
    /// </summary>
    public Task Execute(Func<Stream, Task> action, string path, FileStreamOptions options)
        => Execute(async stream =>
        {
            await action(stream);
            return Unit.Default;
        }, path, options);

    public async Task<T> Execute<T>(Func<Stream, Task<T>> action, string path, FileStreamOptions options)
    {
        await using var stream = new FileStream(path, options);
        return await action(stream);
    }
}
