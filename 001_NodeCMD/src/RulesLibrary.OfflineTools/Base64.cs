/*
 * Packs a file and its name into one base64 string. The layout is a fixed header of little-endian
 * 32-bit fields, then the file name as UTF-16 followed by two zero bytes, then the raw file bytes.
 */
using System;
using System.IO;
using System.Text;

namespace Norrevik.Tools.RulesLibrary
{
    static class Base64
    {
        internal static string GetBase64Attachment(Byte[] file, string fileName)
        {
            Byte[] fileNameBytes = Encoding.Unicode.GetBytes(fileName);
            using (MemoryStream ms = new MemoryStream())
            {
                BinaryWriter writer = new BinaryWriter(ms);
                writer.Write(new Byte[] { 199, 73, 70, 65 });
                writer.Write(20u);
                writer.Write(1u);    // 1: File Attachment; 2: Embedded Picture
                writer.Write(0u);    // Unused
                writer.Write((UInt32)file.Length);
                // The length is counted in characters plus one. For example, "a.txt" gives 6,
                // while its UTF-16 name takes 10 bytes.
                writer.Write((UInt32)(fileName.Length + 1));
                writer.Write(fileNameBytes);
                writer.Write(new Byte[2]);    // Unused
                writer.Write(file);
                ms.Position = 0;
                return Convert.ToBase64String((new BinaryReader(ms)).ReadBytes((Int32)ms.Length));
            }
        }
    }
}
