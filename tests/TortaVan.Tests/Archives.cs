using System.Text;

namespace TortaVan.Tests
{
    /// <summary>
    /// Writes archive files in the format that ArchiveReader reads.
    /// </summary>
    internal static class Archives
    {
        /// <summary>01.08.2026 00:00:00 UTC</summary>
        public const uint Second = 1785542400;

        public static string NewDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), "tortavan-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// The header (serial 123456, version "02.1.4.7", 250 ms, time synchronized), then body.
        /// </summary>
        public static string Write(string name, DeviceType device, Action<BinaryWriter> body)
        {
            var path = Path.Combine(NewDir(), name);
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write((uint)MarkerType.StartArchive);
                w.Write((uint)device);
                w.Write(123456u);
                w.Write(Encoding.ASCII.GetBytes("02.1.4.7".PadRight(16, '\0')));
                w.Write(Second);
                w.Write((ushort)250);
                w.Write((byte)1);
                body(w);
            }
            return path;
        }

        public static void Record(BinaryWriter w, ushort ms, bool phasor, ulong mask, params float[] values)
        {
            w.Write(Second);
            w.Write(ms);
            w.Write((ushort)values.Length);
            w.Write((byte)(phasor ? 1 : 0));
            w.Write(mask);
            foreach (var value in values)
                w.Write(value);
        }

        /// <summary>
        /// PMU 31A: phasors F, Ua1, Ua1_phase and analog values Pa, Qa at 0 and 20 ms.
        /// </summary>
        public static string Line() => Write("line.bin", DeviceType.Pmu31A, w =>
        {
            Record(w, 0, true, 0b111, 50f, 57.25f, 10f);
            Record(w, 0, false, 3UL << 25, 100f, -5f);
            Record(w, 20, true, 0b111, 49.9f, 57.5f, -20f);
            Record(w, 20, false, 3UL << 25, 120f, -7f);
            w.Write((uint)MarkerType.EndArchive);
        });

        /// <summary>
        /// ENMU, 4 samples per period, triggered at Second + 1; channels Ua (coefficient 1) and Ia
        /// (2); samples at 0, 5 and 10 ms; with digitals, one digital record at 3 ms with DI 1 and DI 3
        /// set.
        /// </summary>
        public static string Fault(bool digitals = true) => Write("fault.bin", DeviceType.EnmuA, w =>
        {
            w.Write((uint)MarkerType.StartAdc);
            w.Write((ushort)4);
            w.Write(Second + 1);
            w.Write((byte)2);
            foreach (var (name, coefficient) in new[] { ("Ua", 1f), ("Ia", 2f) })
            {
                w.Write(Encoding.ASCII.GetBytes(name.PadRight(8, '\0')));
                w.Write(coefficient);
            }
            w.Write(3u);
            foreach (var (us, ua, ia, quality) in new[] { (0u, 100, -200, 1), (5000u, 300, -50, 1), (10000u, -400, 10, 0) })
            {
                w.Write(Second);
                w.Write(us);
                w.Write((short)ua);
                w.Write((short)ia);
                w.Write((byte)quality);
            }
            w.Write((uint)MarkerType.EndAdc);
            if (digitals)
            {
                w.Write((uint)MarkerType.StartDigitals);
                w.Write(1u);
                w.Write(Second);
                w.Write((ushort)3);
                w.Write((ushort)0b101);
                w.Write((uint)MarkerType.EndDigitals);
            }
            w.Write((uint)MarkerType.EndArchive);
        });
    }
}
