/*
 * Abstracts downloading bytes from a URL under a byte limit, timeout and cancellation token,
 * returning a code with the bytes.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Bars.Online
{
    public interface IBarsBankDownload
    {
        Task<(int code, byte[] bytes)> GetBytesAsync(string url, long maxBytes, int timeoutMillis, CancellationToken cancel);
    }
}
