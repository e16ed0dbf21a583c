/*
 * Builds the image in one zeroed buffer and writes it to disk, creating the parent folder when
 * needed. The single section holds only the import descriptors and the DLL names they point to.
 */
using System;
using System.IO;
using System.Text;

namespace GameFix.Tests
{
    /// <summary>Writes a minimal PE file whose import table names the given DLLs (enough for PeReader).</summary>
    static class PeBuilder
    {
        public static string Write(string path, bool is64, params string[] dlls)
        {
            // Headers fill the first 0x200 bytes, and the section starts at file offset 0x200,
            // mapped to RVA 0x1000. Each DLL gets 40 bytes for its descriptor and name, so three
            // DLLs give 0x478 bytes.
            byte[] d = new byte[0x200 + 0x200 + dlls.Length * 40];
            d[0] = (byte)'M'; d[1] = (byte)'Z';
            // Offset 60 is e_lfanew and points at the PE signature at 0x40. The COFF header
            // follows at 0x44 with the machine type: 0x8664 for x64, 0x14c for x86.
            Put32(d, 60, 0x40);
            d[0x40] = (byte)'P'; d[0x41] = (byte)'E';
            Put16(d, 0x44, is64 ? 0x8664 : 0x14c);
            Put16(d, 0x46, 1);                       // one section
            int optSize = is64 ? 240 : 224;
            // SizeOfOptionalHeader is 240 for PE32+ and 224 for PE32. This places the section
            // table directly after the optional header.
            Put16(d, 0x54, optSize);
            int opt = 0x58;
            // The optional header magic is 0x20b for PE32+ or 0x10b for PE32. Offset 68 within the
            // header is the Subsystem field.
            Put16(d, opt, is64 ? 0x20b : 0x10b);
            Put16(d, opt + 68, 2);                   // GUI
            // Data directories begin 96 bytes into a PE32 optional header and 112 into PE32+.
            // Entry 1, at +8, is the import table.
            int dir = opt + (is64 ? 112 : 96);
            // There is one 20-byte descriptor per DLL plus a trailing all-zero descriptor that
            // ends the list. The buffer starts zeroed, so that last descriptor needs no write.
            int descSize = (dlls.Length + 1) * 20;
            Put32(d, dir + 8, 0x1000);               // import table RVA
            Put32(d, dir + 12, descSize);
            int sec = opt + optSize;
            Encoding.ASCII.GetBytes(".idata").CopyTo(d, sec);
            Put32(d, sec + 8, d.Length - 0x200);     // virtual size
            Put32(d, sec + 12, 0x1000);              // virtual address
            Put32(d, sec + 16, d.Length - 0x200);    // raw size
            Put32(d, sec + 20, 0x200);               // raw address
            int name = 0x200 + descSize;
            for (int i = 0; i < dlls.Length; i++)
            {
                // Field 12 of a descriptor is the name RVA, computed as the file offset minus
                // 0x200 plus 0x1000. With three DLLs the first name sits at file offset 0x250,
                // which is RVA 0x1050. Names end with the zero byte left by the +1 step.
                Put32(d, 0x200 + i * 20 + 12, 0x1000 + name - 0x200);
                Encoding.ASCII.GetBytes(dlls[i]).CopyTo(d, name);
                name += dlls[i].Length + 1;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, d);
            return path;
        }

        /// <summary>
        /// PE fields are little-endian, which is what BitConverter produces on a little-endian
        /// host.
        /// </summary>
        static void Put16(byte[] d, int at, int v) { BitConverter.GetBytes((ushort)v).CopyTo(d, at); }
        static void Put32(byte[] d, int at, int v) { BitConverter.GetBytes(v).CopyTo(d, at); }
    }
}
