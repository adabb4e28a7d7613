/*
 * Key/value parts for a multipart request body: string values that may be URL-encoded, or a
 * content-typed stream with a file name.
 */
using Windows.Storage.Streams;

namespace DaltaNia.Services.Core.Common
{
    internal abstract class MultipartParameter
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
    internal class StreamParameter : MultipartParameter
    {
        /// <summary>
        /// This stream-typed Value hides the string Value inherited from the base class.
        /// </summary>
        public IRandomAccessStreamWithContentType Value { get; set; }

        public string FileName { get; set; }
    }
    internal class StringParameter : MultipartParameter
    {
        public bool UrlEncoded { get; set; }
    }
}
