/*
 * Tests ArchiveReader on archive files built by the Archives helper in new directories. A line
 * archive of phasor and analog records is first only checked and then fully read, and both results
 * must carry the same header. A fault archive must give its ADC samples, per-channel limits and
 * digital records. A file that is no archive, or one cut short, must fail with a stream exception.
 * The last test calls ArchiveFile.FindDigitalRecord directly on a hand-made list.
 */
using TortaVan.Adc;
using TortaVan.Archive;
using Xunit;

namespace TortaVan.Tests
{
    public class ArchiveReaderTests
    {
        [Fact]
        public void ReadsLineArchive()
        {
            var path = Archives.Line();
            var reader = new ArchiveReader();
            var percents = new List<double>();
            reader.PercentChanged += (s, e) => percents.Add(e.Value);

            // CheckFile is expected to read the header only, so it raises no PercentChanged and
            // leaves Phasors empty, while ReadFile on the same path fills them.
            var header = reader.CheckFile(path);
            Assert.Empty(percents);
            Assert.Empty(header.Phasors);
            var arch = reader.ReadFile(path);

            // Header fields must not depend on whether the file was only checked or fully read.
            foreach (var a in new[] { header, arch })
            {
                Assert.Equal(path, a.FileName);
                Assert.Equal(DeviceType.Pmu31A, a.Device);
                Assert.Equal("123456", a.SerialNumber);
                Assert.Equal("02.1.4.7", a.Version);
                Assert.Equal("01.08.2026 00:00:00", a.Date);
                Assert.Equal(250, a.Millisecond);
                Assert.True(a.TimeOk);
                Assert.False(a.IsAdcArchive);
            }
            Assert.Equal(2, arch.Phasors.Count);
            Assert.Equal(2, arch.Analogs.Count);
            var second = arch.Phasors[1];
            Assert.Equal((Archives.Second, (ushort)20, (ushort)3, true), (second.sec, second.ms, second.len, second.isPhasor));
            Assert.Equal(new[] { ParamType.F, ParamType.Ua1, ParamType.Ua1_phase }, second.Values.Select(x => x.Type));
            Assert.Equal(new[] { 49.9f, 57.5f, -20f }, second.Values.Select(x => x.Float));
            Assert.Equal(new[] { ParamType.Pa, ParamType.Qa }, arch.Analogs[0].Values.Select(x => x.Type));
            // Limits are kept per ParamType over all records: Ua1_phase is -20 in the second
            // record and its maximum is 10, so 10 must come from the first record.
            Assert.Equal(10f, arch.MaxFloatValues[ParamType.Ua1_phase]);
            Assert.Equal(-20f, arch.MinFloatValues[ParamType.Ua1_phase]);
            Assert.Equal(-7f, arch.MinFloatValues[ParamType.Qa]);
            // Progress must end at exactly 100 after a full read.
            Assert.Equal(100, percents.Last());
        }

        [Fact]
        public void ReadsFaultArchiveWithDigitals()
        {
            var arch = new ArchiveReader().ReadFile(Archives.Fault());

            Assert.True(arch.IsAdcArchive);
            Assert.Equal(4, arch.SamplesPerPeriod);
            Assert.Equal(Archives.Second + 1, arch.StartSecond);
            Assert.Equal(new[] { ParamType.Ua1, ParamType.Ia1 }, arch.Types);
            Assert.Equal(new[] { 1f, 2f }, arch.Coefficients);
            Assert.Equal(new[] { 300, 10 }, arch.MaxSamples);
            Assert.Equal(new[] { -400, -200 }, arch.MinSamples);
            Assert.Equal(3, arch.AdcSamples.Count);
            var sample = arch.AdcSamples[1];
            Assert.Equal((int)Archives.Second, sample.Second);
            // Sample 1 is at 5.0 ms, the same 5 ms step that the Comtrade .dat rows show as 5000
            // µs in ConverterTests.
            Assert.Equal(5.0, sample.Millisecond);
            Assert.Equal(new short[] { 300, -50 }, sample.Values);
            Assert.True(sample.Quality);
            // The third sample has its quality flag cleared; the converters write it as 0 in the
            // Quality column.
            Assert.False(arch.AdcSamples[2].Quality);
            var record = Assert.Single(arch.DigitalRecords);
            Assert.Equal((Archives.Second, (ushort)3, (ushort)0b101), (record.Second, record.Millisecond, record.State));
        }

        [Fact]
        public void RejectsFileThatIsNoArchive()
        {
            var path = Path.Combine(Archives.NewDir(), "notes.txt");
            File.WriteAllText(path, "not an archive at all");

            // Plain text is refused already at the header check, with InvalidDataException rather
            // than a partial result.
            Assert.Throws<InvalidDataException>(() => new ArchiveReader().CheckFile(path));
        }

        [Fact]
        public void FileCutShortReadsHeaderButNotData()
        {
            var path = Archives.Fault();
            var bytes = File.ReadAllBytes(path);
            // Dropping the last 20 bytes leaves the header whole, so CheckFile still succeeds, but
            // ReadFile runs out of sample data and throws EndOfStreamException.
            File.WriteAllBytes(path, bytes.Take(bytes.Length - 20).ToArray());
            var reader = new ArchiveReader();

            Assert.True(reader.CheckFile(path).IsAdcArchive);
            Assert.Throws<EndOfStreamException>(() => reader.ReadFile(path));
        }

        [Fact]
        public void FindDigitalRecordTakesLastRecordNotAfterSample()
        {
            var first = new DigitalRecord { Second = 10, Bits = 100, State = 1 };
            var second = new DigitalRecord { Second = 10, Bits = 500, State = 2 };
            var records = new List<DigitalRecord> { first, second };

            // Bits is compared with the sample time in ms within a second. At 99.5 no record has
            // started, so the result is empty. At 100 the first record matches, since the bound is
            // inclusive, and it still applies at 499.9. At second 11, ms 0, the last record of
            // second 10 is taken.
            Assert.True(ArchiveFile.FindDigitalRecord(records, 10, 99.5).IsEmpty);
            Assert.Equal(1, ArchiveFile.FindDigitalRecord(records, 10, 100).State);
            Assert.Equal(1, ArchiveFile.FindDigitalRecord(records, 10, 499.9).State);
            Assert.Equal(2, ArchiveFile.FindDigitalRecord(records, 11, 0).State);
        }
    }
}
