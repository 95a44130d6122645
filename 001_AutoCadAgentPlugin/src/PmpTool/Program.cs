/*
 * Converts between plain text and a deflate-compressed container marked by a pmzlibcodec string.
 * CompressToPmp writes an ASCII header ending in the marker, a 12-byte zero block, two bytes, the
 * compressed text and a 4-byte zero trailer. DecompressPmp depends on that layout, finding the
 * marker and cutting out the payload by fixed offsets. Main picks the direction from the optional
 * third argument.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace PmpTool
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: PmpTool.exe <input.pmp> <output.pmp> [action]");
                Console.WriteLine("  action: decompress (default) - extract to .txt file");
                Console.WriteLine("  action: compress - create .pmp from .txt file");
                return;
            }
            string input = args[0];
            string output = args[1];
            // Only "decompress" and "compress" do anything; any other action string ends without
            // output.
            string action = args.Length > 2 ? args[2] : "decompress";

            try
            {
                if (action == "decompress")
                {
                    string content = DecompressPmp(input);
                    // Decompressed output always ends in .txt: out.pmp becomes out.pmp.txt, while
                    // out.txt stays as given.
                    string txtPath = output.EndsWith(".txt") ? output : output + ".txt";
                    File.WriteAllText(txtPath, content, Encoding.UTF8);
                    Console.WriteLine($"Decompressed to: {txtPath}");
                }
                else if (action == "compress")
                {
                    string content = File.ReadAllText(input, Encoding.UTF8);
                    CompressToPmp(content, output);
                    Console.WriteLine($"Compressed to: {output}");
                }
            }
            catch (Exception ex)
            {
                // Every failure, including a missing file or a missing marker, is reported as one
                // message line instead of being thrown.
                Console.WriteLine($"Error: {ex.Message}");
            }
        }

        public static string DecompressPmp(string filePath)
        {
            byte[] fileBytes = File.ReadAllBytes(filePath);
            string marker = "pmzlibcodec";
            // ASCII decoding maps each byte to one char, so the index of the first occurrence
            // equals its byte offset in the file.
            int markerPos = Encoding.ASCII.GetString(fileBytes).IndexOf(marker);
            if (markerPos < 0)
            {
                throw new Exception("Invalid PMP file format: marker not found");
            }

            // Payload begins after the marker and a 12-byte block, as CompressToPmp writes them; a
            // marker at 40 gives a start of 40 + 11 + 12 = 63.
            int compressedStart = markerPos + marker.Length + 12;
            int trailingSize = 4;
            // The 4-byte trailer is left out: a 200-byte file with a payload start of 63 gives 200
            // - 63 - 4 = 133 bytes.
            int compressedLength = fileBytes.Length - compressedStart - trailingSize;

            byte[] compressedData = new byte[compressedLength];
            Array.Copy(fileBytes, compressedStart, compressedData, 0, compressedLength);

            // DeflateStream reads raw deflate data, so the two bytes CompressToPmp writes before
            // it are skipped by starting the view at offset 2.
            using (var ms = new MemoryStream(compressedData, 2, compressedData.Length - 2))
            using (var ds = new DeflateStream(ms, CompressionMode.Decompress))
            using (var sr = new StreamReader(ds, Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }

        public static void CompressToPmp(string content, string outputPath)
        {
            byte[] contentBytes = Encoding.UTF8.GetBytes(content);

            using (var outputMs = new MemoryStream())
            {
                // leaveOpen keeps outputMs usable after this inner using disposes the
                // DeflateStream, which flushes its final block; ToArray must come after that
                // disposal or the data would be incomplete.
                using (var ds = new DeflateStream(outputMs, CompressionMode.Compress, true))
                {
                    ds.Write(contentBytes, 0, contentBytes.Length);
                }

                byte[] compressed = outputMs.ToArray();

                using (FileStream fs = File.Create(outputPath))
                {
                    string header = "PIAFILEVERSION_2.0,PC3VER1,compress\r\npmzlibcodec";
                    byte[] headerBytes = Encoding.ASCII.GetBytes(header);
                    fs.Write(headerBytes, 0, headerBytes.Length);

                    byte[] padding = new byte[12];
                    fs.Write(padding, 0, padding.Length);
                    fs.Write(new byte[] { 0x78, 0xDA }, 0, 2);

                    fs.Write(compressed, 0, compressed.Length);

                    byte[] trailing = new byte[4];
                    fs.Write(trailing, 0, trailing.Length);
                }
            }
        }
    }
}
