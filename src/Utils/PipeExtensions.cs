/*
 * Serializes an object to JSON and writes it to a PipeWriter in one of two ways. The first goes
 * through StringUtils.JsonStringify and then UTF-8 encoding. The second uses Utf8Json straight to
 * bytes, with camel-case names and private members included. Each returns the ValueTask of
 * PipeWriter.WriteAsync, which writes and flushes.
 */
using System.IO.Pipelines;
using System.Text;
using System.Threading;
using Utf8Json.Resolvers;
using JsonSerializer = Utf8Json.JsonSerializer;

namespace ZalleZo.LocalApp.Utils;

public static class PipeExtensions
{
    public static ValueTask<FlushResult> WriteObjectAsync(this PipeWriter pipeWriter, object data, CancellationToken cancellationToken = default)
    {
        var bytes = Encoding.UTF8.GetBytes(StringUtils.JsonStringify(data));
        return pipeWriter.WriteAsync(bytes, cancellationToken);
    }

    public static ValueTask<FlushResult> WriteObjectAsyncFast(this PipeWriter pipeWriter, object data, CancellationToken cancellationToken = default)
    {
        var bytes = JsonSerializer.Serialize(data, StandardResolver.AllowPrivateCamelCase);
        return pipeWriter.WriteAsync(bytes, cancellationToken);
    }
}
