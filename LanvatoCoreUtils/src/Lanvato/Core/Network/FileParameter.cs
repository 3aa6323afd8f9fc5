/*
 * Holds one named file payload: its field name, file name, content type, byte length and a
 * callback that writes the bytes to a stream the caller supplies.
 */
namespace Lanvato.Core.Network
{
    using System;
    using System.IO;

    public class FileParameter
    {
        public long ContentLength { get; set; }

        /// <summary>
        /// Receives the destination stream; the factory below writes the whole captured array to it
        /// in a single Write call.
        /// </summary>
        public Action<Stream> Writer { get; set; }

        public string FileName { get; set; }

        public string ContentType { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// ContentLength is the array's length, so it always agrees with what Writer emits; a null
        /// data array fails here when reading its Length.
        /// </summary>
        public static FileParameter Create(string name, byte[] data, string filename, string contentType)
        {
            return new FileParameter
            {
                Writer = s => s.Write(data, 0, data.Length),
                FileName = filename,
                ContentType = contentType,
                ContentLength = data.Length,
                Name = name
            };
        }

        /// <summary>
        /// Leaves ContentType null.
        /// </summary>
        public static FileParameter Create(string name, byte[] data, string filename)
        {
            return Create(name, data, filename, null);
        }
    }
}
