using System;
using System.IO;
using System.Text;

namespace Norrevik.Tools.RulesLibrary
{
    static class Base64
    {
        internal static string GetBase64Attachment(byte[] file, string fileName)
        {
            // header of a base64 attachment
            var fileNameBytes = Encoding.Unicode.GetBytes(fileName); 

            using (var ms = new MemoryStream()) 
            {
                var bw = new BinaryWriter(ms);

                // [00-03]: [C7 49 46 41], content tag
                bw.Write(new byte[] { 199, 73, 70, 65 });

                // [04-07]: header size, 20
                bw.Write((uint)20); 

                // [08-11]: save as 1
                bw.Write((uint)1);

                // [12-15]: 0
                bw.Write((uint)0);

                // [16-19]: file length
                bw.Write((uint)file.Length);

                // [20-23]: file name length in characters, including the terminator
                bw.Write((uint)(fileName.Length + 1)); 

                // fill the file name
                bw.Write(fileNameBytes);

                // end the filename
                bw.Write(new byte[] { 0, 0});

                // fill the file content
                bw.Write(file); 

                ms.Position = 0;
                var br = new BinaryReader(ms);
                return Convert.ToBase64String(br.ReadBytes((int)ms.Length));
            }
        }
    }
}
