/*
 * Compresses text, byte arrays or streams with GZip and prepends a 4-byte length prefix, and
 * reverses that format. The compress methods write the uncompressed length with BitConverter in
 * machine byte order and then the gzip bytes. The decompress methods skip those 4 bytes and
 * inflate the rest. If inflating throws, they hand back the input unchanged instead of failing.
 * DecompressToString and the string overload of Compress pair up through UTF-8.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace RensaZa.Database;

public static class NorsavanCompress
{
    public static byte[] Compress(string plainText)
    {
        return Compress(Encoding.UTF8.GetBytes(plainText));
    }

    public static byte[] Compress(byte[] buffer)
    {
        // Empty input becomes four zero bytes: a prefix stating length 0 and no gzip body.
        if (buffer.Length == 0)
            return new byte[4];
        using (var memoryStream = new MemoryStream())
        {
            // leaveOpen is true so memoryStream can still be read after the gzip stream is closed.
            using (var gzipStream = new GZipStream(memoryStream, CompressionMode.Compress, true))
            {
                gzipStream.Write(buffer, 0, buffer.Length);
                // Closing flushes the last deflate block and the gzip footer into memoryStream, so
                // the stream must be closed before its bytes are copied.
                gzipStream.Close();
                memoryStream.Position = 0;
                // Room for the prefix plus the gzip bytes; for example, 1000 input bytes that
                // compress to 120 give a 124-byte result.
                var destArray = new byte[memoryStream.Length + 4];
                // BitConverter.GetBytes(int) yields exactly 4 bytes, which fill the prefix.
                Buffer.BlockCopy(BitConverter.GetBytes(buffer.Length), 0, destArray, 0, 4);
                Buffer.BlockCopy(memoryStream.ToArray(), 0, destArray, 4, destArray.Length - 4);
                return destArray;
            }
        }
    }

    public static byte[] Compress(Stream stream)
    {
        if (stream.Length <= 0)
            return new byte[4];
        using (var memoryStream = new MemoryStream())
        {
            using (var gzipStream = new GZipStream(memoryStream, CompressionMode.Compress, true))
            {
                // CopyTo reads from the stream's current position to its end.
                stream.CopyTo(gzipStream);
                gzipStream.Close();
                memoryStream.Position = 0;
                var destArray = new byte[memoryStream.Length + 4];
                // stream.Length is a long, so GetBytes returns 8 bytes and only the first 4 go
                // into the prefix; on little-endian machines these are the low 32 bits.
                Buffer.BlockCopy(BitConverter.GetBytes(stream.Length), 0, destArray, 0, 4);
                Buffer.BlockCopy(memoryStream.ToArray(), 0, destArray, 4, destArray.Length - 4);
                return destArray;
            }
        }
    }

    /// <summary>
    /// Returns a new stream holding the inflated bytes, positioned at 0. If inflating throws, the
    /// stream wraps the whole input, prefix included.
    /// </summary>
    public static MemoryStream DecompressToMS(byte[] gzBuffer)
    {
        var bitLength = BitConverter.ToInt32(gzBuffer, 0);
        var memoryStream = new MemoryStream();
        // Copies everything after the 4-byte prefix, which is then inflated.
        memoryStream.Write(gzBuffer, 4, gzBuffer.Length - 4);
        try
        {
            memoryStream.Position = 0;
            var gzipStream = new GZipStream(memoryStream, CompressionMode.Decompress, true);
            try
            {
                MemoryStream unCompressedStream = new MemoryStream();
                gzipStream.CopyTo(unCompressedStream);

                gzipStream.Close();
                unCompressedStream.Position = 0;
                return unCompressedStream;
            }
            catch
            {
                return new MemoryStream(gzBuffer);
                //better than exploding
            }
        }
        catch
        {
            return new MemoryStream(gzBuffer);
            //better than exploding
        }
    }

    /// <summary>
    /// Allocates exactly as many bytes as the prefix states and fills them from the gzip stream. A
    /// single Read may return fewer bytes than asked, so the loop keeps reading until the buffer is
    /// full or the stream ends.
    /// </summary>
    public static byte[] Decompress(byte[] gzBuffer)
    {
        using (var memoryStream = new MemoryStream())
        {
            var num = BitConverter.ToInt32(gzBuffer, 0);
            memoryStream.Write(gzBuffer, 4, gzBuffer.Length - 4);
            byte[] buffer;
            try
            {
                // A negative prefix makes this allocation throw, and the outer catch then returns
                // the input.
                buffer = new byte[num];
                memoryStream.Position = 0L;
                using (var gzipStream = new GZipStream(memoryStream, CompressionMode.Decompress))
                {
                    try
                    {
                        int offset = 0, read;
                        while (offset < buffer.Length &&
                               (read = gzipStream.Read(buffer, offset, buffer.Length - offset)) > 0)
                            offset += read;
                    }
                    catch
                    {
                        // An error while inflating replaces the result with the raw input, prefix
                        // included.
                        buffer = gzBuffer;
                    }
                }
            }
            catch
            {
                buffer = gzBuffer;
            }

            return buffer;
        }
    }

    /// <summary>
    /// Counterpart of Compress(string): inflates and then decodes the bytes as UTF-8.
    /// </summary>
    public static string DecompressToString(byte[] gzBuffer)
    {
        return Encoding.UTF8.GetString(Decompress(gzBuffer));
    }
}
