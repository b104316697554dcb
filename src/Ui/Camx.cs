using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Cam.Downgrade.Ui
{
    /// <summary>What a .camx says about itself, readable without unpacking the model.</summary>
    public class CamxHeader
    {
        public int SourceVersion;
        public int TargetVersion;
        public string Ticket;
        public string Model;
        public string Created;
    }

    /// <summary>
    /// A .camx is one text line, "CAMX1 " and the <see cref="CamxHeader"/> as JSON, followed by
    /// the interchange model's JSON as it was written.
    /// </summary>
    public static class Camx
    {
        private const string Magic = "CAMX1 ";

        // "Tower" for Revit 2022 gives "Tower (Revit 2022).camx".
        public static string ExportName(string model, int target)
        {
            string name = string.IsNullOrEmpty(model) ? "Model" : model;
            if (name.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 4);
            return name + " (Revit " + target + ").camx";
        }

        // Next to the .camx, named for the Revit that builds it: "Tower (Revit 2024).camx" built
        // in 2023 gives "Tower (Revit 2023).rvt".
        public static string BuildPath(string camx, int version)
        {
            string name = Path.GetFileNameWithoutExtension(camx);
            string tag = " (Revit ";
            int i = name.LastIndexOf(tag, StringComparison.Ordinal);
            if (i > 0 && name.EndsWith(")")) name = name.Substring(0, i);
            return Path.Combine(Path.GetDirectoryName(camx) ?? "", name + tag + version + ").rvt");
        }

        // An existing file is replaced. The header JSON has no line breaks, so it stays one line.
        public static void Write(string camx, CamxHeader head, string jsonPath)
        {
            using (var o = File.Create(camx))
            {
                var line = Encoding.UTF8.GetBytes(Magic + JsonConvert.SerializeObject(head, Formatting.None) + "\n");
                o.Write(line, 0, line.Length);
                using (var i = File.OpenRead(jsonPath)) i.CopyTo(o);
            }
        }

        /// <summary>Null for a file that is missing, does not start as a .camx, or has no readable header.</summary>
        public static CamxHeader ReadHeader(string camx)
        {
            try
            {
                using (var fs = File.OpenRead(camx))
                {
                    var line = HeadLine(fs);
                    return line == null ? null : JsonConvert.DeserializeObject<CamxHeader>(line.Substring(Magic.Length));
                }
            }
            catch { return null; }
        }

        // Writes the model inside the .camx to jsonPath.
        public static void Unpack(string camx, string jsonPath)
        {
            using (var fs = File.OpenRead(camx))
            {
                if (HeadLine(fs) == null) throw new InvalidDataException("This is not a .camx file.");
                using (var o = File.Create(jsonPath)) fs.CopyTo(o);
            }
        }

        // Reads the first line and leaves the stream just after it; null when the file does not
        // start with the mark or has no line end.
        private static string HeadLine(Stream s)
        {
            var mark = new byte[Magic.Length];
            if (s.Read(mark, 0, mark.Length) != mark.Length || Encoding.ASCII.GetString(mark) != Magic) return null;
            var line = new MemoryStream();
            line.Write(mark, 0, mark.Length);
            int b;
            while ((b = s.ReadByte()) >= 0 && b != '\n') line.WriteByte((byte)b);
            return b < 0 ? null : Encoding.UTF8.GetString(line.ToArray());
        }
    }
}
