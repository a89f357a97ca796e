/*
 * Tests ConverterToComtrade and ConverterToCsv on archives read by ArchiveReader. They check the
 * output file names made from the prefix and the archive name, every cfg line, and the .dat and
 * .csv rows. They also check the choice between phasors and analogs through WritePhasorValues, the
 * digital channels, the sorting of unsorted records, integer output through the static
 * ConverterStatic.UseIntValues, and the refusal of an archive with no data. Expected outputs are
 * written out as whole lines, so any change in formatting breaks these tests.
 */
using TortaVan.Converters;
using Xunit;

namespace TortaVan.Tests
{
    /// <summary>
    /// One class, so that the tests that set ConverterStatic.UseIntValues run one at a time.
    /// </summary>
    public class ConverterTests
    {
        /// <summary>
        /// Tail of a .dat row whose sample comes before every digital record: the sixteen DI fields
        /// are left blank instead of 0 or 1.
        /// </summary>
        static readonly string NoDigitals = string.Concat(Enumerable.Repeat(", ", 16));
        static readonly string NoDigitalsCsv = string.Concat(Enumerable.Repeat("; ", 16));

        [Fact]
        public void ComtradeFromFaultArchive()
        {
            var dir = Archives.NewDir();
            var converter = new ConverterToComtrade();
            var percents = new List<double>();
            converter.PercentChanged += (s, e) => percents.Add(e.Value);

            // The prefix "rec_" goes in front of the archive's own name, which gives rec_fault.cfg
            // and rec_fault.dat.
            converter.Convert(new ArchiveReader().ReadFile(Archives.Fault()), dir, "rec_");

            Assert.Equal(Path.Combine(dir, "rec_fault.cfg"), converter.CfgPath);
            var cfg = File.ReadAllLines(converter.CfgPath);
            Assert.Equal(28, cfg.Length);
            // "19,2A,17D" is 2 analog channels plus Quality and DI 1 to DI 16. The limits are made
            // symmetric from the larger magnitude: Ua has samples from -400 to 300, giving
            // -400,400, and Ia has -200 to 10, giving -200,200.
            Assert.Equal(new[] { "EnmuA,1,1999", "19,2A,17D", "1,Ua,,,В,0.01,0,0,-400,400,1,1,S", "2,Ia,,,A,0.002,0,0,-200,200,1,1,S", "1,Quality,,,1", "2,DI 1,,,1" }, cfg.Take(6));
            // "200,3" gives the sample rate and the sample count, and "1" is the time multiplier.
            // The trigger time is one second and 250 ms after the start time.
            Assert.Equal(new[] { "50", "1", "200,3", "01/08/2026,00:00:00.000000", "01/08/2026,00:00:01.250000", "ASCII", "1" }, cfg.Skip(21));
            var dat = File.ReadAllLines(Path.Combine(dir, "rec_fault.dat"));
            // Each row holds the index, the time in µs, the raw samples, Quality and 16 DI bits.
            // The digital record at 3 ms with State 0b101 first applies to the 5 ms sample, giving
            // 1,0,1. The 0 ms sample precedes it, so its DI fields are blank.
            Assert.Equal(new[]
            {
                "0,0,100,-200,1" + NoDigitals,
                "1,5000,300,-50,1,1,0,1" + string.Concat(Enumerable.Repeat(",0", 13)),
                "2,10000,-400,10,0,1,0,1" + string.Concat(Enumerable.Repeat(",0", 13))
            }, dat);
            Assert.Equal(100, percents.Last());
        }

        [Fact]
        public void ComtradeFromLineArchivePhasorsOrAnalogs()
        {
            var dir = Archives.NewDir();
            var path = Archives.Line();
            var reader = new ArchiveReader();

            // WritePhasorValues selects the phasor records; the default converter below writes the
            // analog records instead.
            var phasors = new ConverterToComtrade { WritePhasorValues = true };
            phasors.Convert(reader.ReadFile(path), dir);
            var cfg = File.ReadAllLines(phasors.CfgPath);
            // The three phasor values become analog channels with no digitals. Ua.Ph gets ±20
            // because |-20| is larger than its maximum of 10.
            Assert.Equal(new[] { "Pmu31A,1,1999", "3,3A,0D", "1,Freq,,,Гц,1,0,0,-50,50,1,1,S", "2,Ua,,,В,1,0,0,-57.5,57.5,1,1,S", "3,Ua.Ph,,,°,1,0,0,-20,20,1,1,S" }, cfg.Take(5));
            // For a line archive the start and trigger timestamps are the same, since there is no
            // fault start second.
            Assert.Equal(new[] { "50", "1", "100,2", "01/08/2026,00:00:00.000000", "01/08/2026,00:00:00.000000", "ASCII", "1" }, cfg.Skip(5));
            Assert.Equal(new[] { "0,0,50,57.25,10", "1,20000,49.9,57.5,-20" }, File.ReadAllLines(phasors.DatPath));

            var analogs = new ConverterToComtrade();
            analogs.Convert(reader.ReadFile(path), dir);
            cfg = File.ReadAllLines(analogs.CfgPath);
            Assert.Equal(new[] { "2,2A,0D", "1,Pa,,,Вт,1,0,0,-120,120,1,1,S", "2,Qa,,,вар,1,0,0,-7,7,1,1,S" }, cfg.Skip(1).Take(3));
            // The analog rows take Pa and Qa from each analog record in order, and the .dat times
            // are 0 and 20000 µs.
            Assert.Equal(new[] { "0,0,100,-5", "1,20000,120,-7" }, File.ReadAllLines(analogs.DatPath));
        }

        [Fact]
        public void ComtradeFromFaultArchiveWithoutDigitalsDeclaresQuality()
        {
            var converter = new ConverterToComtrade();

            converter.Convert(new ArchiveReader().ReadFile(Archives.Fault(digitals: false)), Archives.NewDir());

            var cfg = File.ReadAllLines(converter.CfgPath);
            // With no digital records, only the Quality channel is declared, as "3,2A,1D", and the
            // rows end right after it.
            Assert.Equal(new[] { "3,2A,1D", "1,Ua,,,В,0.01,0,0,-400,400,1,1,S", "2,Ia,,,A,0.002,0,0,-200,200,1,1,S", "1,Quality,,,1", "50" }, cfg.Skip(1).Take(5));
            Assert.Equal(new[] { "0,0,100,-200,1", "1,5000,300,-50,1", "2,10000,-400,10,0" }, File.ReadAllLines(converter.DatPath));
        }

        [Fact]
        public void ComtradeTakesStartAndRateFromSortedPhasorsAndNoRateFromOneTime()
        {
            var dir = Archives.NewDir();
            // The records are written out of time order (20 ms, then 0 ms). The converter must
            // sort them, so the start time and the first .dat row come from the 0 ms record.
            var unsorted = Archives.Write("unsorted.bin", DeviceType.Pmu31A, w =>
            {
                Archives.Record(w, 20, true, 0b1, 49.9f);
                Archives.Record(w, 0, true, 0b1, 50f);
                w.Write((uint)MarkerType.EndArchive);
            });
            var single = Archives.Write("single.bin", DeviceType.Pmu31A, w =>
            {
                Archives.Record(w, 0, true, 0b1, 50f);
                w.Write((uint)MarkerType.EndArchive);
            });
            var converter = new ConverterToComtrade { WritePhasorValues = true };

            converter.Convert(new ArchiveReader().ReadFile(unsorted), dir);
            Assert.Equal(new[] { "100,2", "01/08/2026,00:00:00.000000" }, File.ReadAllLines(converter.CfgPath).Skip(5).Take(2));
            Assert.Equal(new[] { "0,0,50", "1,20000,49.9" }, File.ReadAllLines(converter.DatPath));

            // Zero in the rate means no fixed rate: the dat timestamps give the times.
            converter.Convert(new ArchiveReader().ReadFile(single), dir);
            Assert.Equal("0,1", File.ReadAllLines(converter.CfgPath)[5]);
        }

        [Fact]
        public void CsvFromFaultArchive()
        {
            var converter = new ConverterToCsv();
            var percents = new List<double>();
            converter.PercentChanged += (s, e) => percents.Add(e.Value);

            converter.Convert(new ArchiveReader().ReadFile(Archives.Fault()), Archives.NewDir());

            var lines = File.ReadAllLines(converter.CsvPath);
            Assert.Equal(new[]
            {
                "Device;ENMU", "DeviceSerial;123456", "DeviceVersion;1.4.7", "SamplesPerPeriod;4",
                "Timestamp;01/08/2026,00:00:00.250000", "TimeSynchronization;True", "Coefficients;Ua;Ia", ";1;2", "", "Samples",
                "Timestamp [UTC];Ua;Ia;Quality;" + string.Join(";", Enumerable.Range(1, 16).Select(i => "DI " + i)),
                "01/08/2026 00:00:00.000;100;-200;1" + NoDigitalsCsv,
                "01/08/2026 00:00:00.005;300;-50;1;1;0;1" + string.Concat(Enumerable.Repeat(";0", 13)),
                "01/08/2026 00:00:00.010;-400;10;0;1;0;1" + string.Concat(Enumerable.Repeat(";0", 13))
            }, lines);
            Assert.Equal(100, percents.Last());
        }

        [Fact]
        public void CsvFromLineArchiveAnalogsWithSeparator()
        {
            // CsvSeparator replaces the default ";". A line archive writes no SamplesPerPeriod,
            // Timestamp or Coefficients lines.
            var converter = new ConverterToCsv { CsvSeparator = "," };

            converter.Convert(new ArchiveReader().ReadFile(Archives.Line()), Archives.NewDir());

            Assert.Equal(new[]
            {
                "Device,ЭНИП-2 PMU (А)", "DeviceSerial,123456", "DeviceVersion,1.4.7", "Samples",
                "Timestamp [UTC],Pa,Qa", "01/08/2026 00:00:00.000,100,-5", "01/08/2026 00:00:00.020,120,-7"
            }, File.ReadAllLines(converter.CsvPath));
        }

        [Fact]
        public void CsvFromEnmuPhasorsAsIntegers()
        {
            // ENMU phasor slots 16 and 17: Ia1_rel and Ia1_rel_phase.
            var path = Archives.Write("enmu.bin", DeviceType.EnmuA, w =>
            {
                Archives.Record(w, 0, true, 3UL << 16, 1f, -90f);
                w.Write((uint)MarkerType.EndArchive);
            });
            var converter = new ConverterToCsv { WritePhasorValues = true };

            // UseIntValues is static and shared, so it is reset in finally; otherwise a failed
            // Convert would leave later tests writing integers.
            ConverterStatic.UseIntValues = true;
            try
            {
                converter.Convert(new ArchiveReader().ReadFile(path), Archives.NewDir());
            }
            finally
            {
                ConverterStatic.UseIntValues = false;
            }

            var lines = File.ReadAllLines(converter.CsvPath);
            Assert.Equal("Device;ENMU", lines[0]);
            // With UseIntValues each float is written as its IEEE 754 bit pattern read as an
            // unsigned integer: 1f is 0x3F800000 = 1065353216, and -90f is 0xC2B40000 =
            // 3266576384.
            Assert.Equal(new[] { "Timestamp [UTC];IaProt;IaProt.Ph", "01/08/2026 00:00:00.000;1065353216;3266576384" }, lines.Skip(4));
        }

        [Fact]
        public void EmptyDataIsRefusedBeforeAnyFile()
        {
            // The archive holds nothing but the end marker, so all four converter setups, phasors
            // or analogs in Comtrade or CSV, must throw InvalidOperationException.
            var path = Archives.Write("empty.bin", DeviceType.Pmu31A, w => w.Write((uint)MarkerType.EndArchive));
            var dir = Path.Combine(Archives.NewDir(), "out");
            var arch = new ArchiveReader().ReadFile(path);
            var csv = new ConverterToCsv { WritePhasorValues = true };

            Assert.Throws<InvalidOperationException>(() => new ConverterToComtrade { WritePhasorValues = true }.Convert(arch, dir));
            Assert.Throws<InvalidOperationException>(() => new ConverterToComtrade().Convert(arch, dir));
            Assert.Throws<InvalidOperationException>(() => csv.Convert(arch, dir));
            Assert.Throws<InvalidOperationException>(() => new ConverterToCsv().Convert(arch, dir));
            // CsvPath is already set when Convert throws, but the output directory must not have
            // been created.
            Assert.Equal(Path.Combine(dir, "empty.csv"), csv.CsvPath);
            Assert.False(Directory.Exists(dir));
        }
    }
}
