/*
 * Writes an object as Newtonsoft JSON in UTF-8 without a byte-order mark, serialized into one
 * buffer and written once; the stream is neither flushed nor closed.
 */
using Newtonsoft.Json;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Quantum
{
    public static class StreamExtensions
    {
        /// <summary>
        /// 把对象以JSON(UTF-8)写入流
        /// </summary>
        public static async Task WriteContent(this Stream stream, object content)
        {
            var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(content));
            await stream.WriteAsync(bytes, 0, bytes.Length);
        }
    }
}
