using System;
using System.IO;
using System.Linq;
using System.Text;
using TortaVan.Adc;
using TortaVan.Archive;
using TortaVan.Converters;

namespace TortaVan {
  /// <summary>
  /// Reads archive files. The format is little-endian; times are Unix seconds, UTC.
  /// <para>Header: uint32 MarkerType.StartArchive; uint32 device id (DeviceType); uint32 serial
  /// number; 16 bytes of ASCII version, NUL-padded (e.g. "02.1.4.7"); uint32 second; uint16
  /// millisecond; byte time synchronized. Then a uint32: MarkerType.StartAdc begins a fault (ADC)
  /// archive, any other value is the first line record's second.</para>
  /// <para>Line archive: records until the uint32 MarkerType.EndArchive. A record: uint32 sec,
  /// uint16 ms, uint16 len (the number of values), byte kind (1 phasor, 0 analog value), an 8-byte
  /// mask, then len 4-byte values, one for each set bit of the mask in slot order. The slot table
  /// goes by device and kind (see GetSlots).</para>
  /// <para>Fault archive, after StartAdc: uint16 samples per period; uint32 trigger second; byte
  /// channel count n; n times (8 bytes of ASCII channel name, NUL-padded; float coefficient);
  /// uint32 sample count; each sample: uint32 second, uint32 microsecond, n int16 values, byte
  /// quality (non-zero is true); then uint32 MarkerType.EndAdc. Then, optionally, uint32
  /// StartDigitals, uint32 count, count times (uint32 second, uint16 bits, uint16 state), uint32
  /// EndDigitals. Last, uint32 EndArchive.</para>
  /// A wrong marker throws InvalidDataException, a file cut short EndOfStreamException.
  /// </summary>
  public class ArchiveReader : BasePercentChanged {
    /// <summary>
    /// Reads the header only.
    /// </summary>
    public ArchiveFile CheckFile(string path) {
      using (BinaryReader reader = new BinaryReader(File.OpenRead(path)))
        return ReadHeader(reader, path, out _);
    }

    /// <summary>
    /// Reads the whole file, reporting progress as it goes and 100 at the end.
    /// </summary>
    public ArchiveFile ReadFile(string path) {
      using (BinaryReader reader = new BinaryReader(File.OpenRead(path))) {
        ArchiveFile arch = ReadHeader(reader, path, out uint next);
        if (arch.IsAdcArchive)
          this.ReadAdc(reader, arch);
        else
          this.ReadLines(reader, arch, next);
        this.OnPercentChanged(100);
        return arch;
      }
    }

    private static ArchiveFile ReadHeader(BinaryReader reader, string path, out uint next) {
      CheckMarker(reader.ReadUInt32(), MarkerType.StartArchive);
      ArchiveFile arch = new ArchiveFile {
        FileName = path,
        Device = (DeviceType)reader.ReadUInt32(),
        SerialNumber = reader.ReadUInt32().ToString(ConverterStatic.IC),
        Version = ReadText(reader, 16),
        Second = reader.ReadUInt32(),
        Millisecond = reader.ReadUInt16(),
        TimeOk = reader.ReadByte() != 0
      };
      arch.Date = ConverterStatic.Epoch.AddSeconds(arch.Second).ToString("dd.MM.yyyy HH:mm:ss", ConverterStatic.IC);
      next = reader.ReadUInt32();
      arch.IsAdcArchive = next == (uint)MarkerType.StartAdc;
      return arch;
    }

    private void ReadLines(BinaryReader reader, ArchiveFile arch, uint second) {
      for (int i = 0; second != (uint)MarkerType.EndArchive; i++, second = reader.ReadUInt32()) {
        ArchParam record = new ArchParam { sec = second, ms = reader.ReadUInt16(), len = reader.ReadUInt16() };
        record.isPhasor = reader.ReadByte() == 1;
        ParamType[] slots = GetSlots(arch.Device, record.isPhasor);
        bool[] included = new bool[slots.Length];
        Param.FillBits(ReadBytes(reader, 8), included);
        ParamType[] types = slots.Where((type, slot) => included[slot]).ToArray();
        if (types.Length != record.len)
          throw new InvalidDataException($"Маска записи не соответствует числу значений {record.len}");
        record.Values = types.Select(type => new ParamValue(type, ReadBytes(reader, 4))).ToArray();

        foreach (ParamValue value in record.Values) {
          arch.MaxFloatValues[value.Type] = arch.MaxFloatValues.TryGetValue(value.Type, out float max) ? Math.Max(max, value.Float) : value.Float;
          arch.MinFloatValues[value.Type] = arch.MinFloatValues.TryGetValue(value.Type, out float min) ? Math.Min(min, value.Float) : value.Float;
        }
        (record.isPhasor ? arch.Phasors : arch.Analogs).Add(record);

        if (i % ConverterStatic.PercentCheckCount == 0)
          this.ChangePercent(reader.BaseStream.Position, reader.BaseStream.Length);
      }
    }

    private void ReadAdc(BinaryReader reader, ArchiveFile arch) {
      arch.SamplesPerPeriod = reader.ReadUInt16();
      arch.StartSecond = reader.ReadUInt32();
      int channels = reader.ReadByte();
      arch.Types = new ParamType[channels];
      arch.Coefficients = new float[channels];
      for (int i = 0; i < channels; i++) {
        arch.Types[i] = Param.TypesByAdcName[ReadText(reader, 8)];
        arch.Coefficients[i] = reader.ReadSingle();
      }
      arch.MaxSamples = Enumerable.Repeat((int)short.MinValue, channels).ToArray();
      arch.MinSamples = Enumerable.Repeat((int)short.MaxValue, channels).ToArray();

      uint count = reader.ReadUInt32();
      for (int n = 0; n < count; n++) {
        AdcSample sample = new AdcSample { Second = (int)reader.ReadUInt32(), Millisecond = reader.ReadUInt32() / 1000.0, Values = new short[channels] };
        for (int i = 0; i < channels; i++) {
          short value = sample.Values[i] = reader.ReadInt16();
          arch.MaxSamples[i] = Math.Max(arch.MaxSamples[i], value);
          arch.MinSamples[i] = Math.Min(arch.MinSamples[i], value);
        }
        sample.Quality = reader.ReadByte() != 0;
        arch.AdcSamples.Add(sample);

        if (n % ConverterStatic.PercentCheckCount == 0)
          this.ChangePercent(reader.BaseStream.Position, reader.BaseStream.Length);
      }
      CheckMarker(reader.ReadUInt32(), MarkerType.EndAdc);

      uint next = reader.ReadUInt32();
      if (next == (uint)MarkerType.StartDigitals) {
        count = reader.ReadUInt32();
        for (int n = 0; n < count; n++)
          arch.DigitalRecords.Add(new DigitalRecord { Second = reader.ReadUInt32(), Bits = reader.ReadUInt16(), State = reader.ReadUInt16() });
        CheckMarker(reader.ReadUInt32(), MarkerType.EndDigitals);
        next = reader.ReadUInt32();
      }
      CheckMarker(next, MarkerType.EndArchive);
    }

    /// <summary>
    /// Slot tables of the line records: position i of the table is the type of mask bit i.
    /// </summary>
    private static ParamType[] GetSlots(DeviceType device, bool isPhasor) {
      switch (device) {
        case DeviceType.EnmuAS0:
          return isPhasor ? Param.EnmuS0Phasors : Param.EnmuS0Types;
        case DeviceType.EnmuA:
        case DeviceType.EnmuD:
          return isPhasor ? Param.EnmuPhasors : Param.EnmuTypes;
        default:
          return isPhasor ? Param.EnipPhasors : Param.EnipTypes;
      }
    }

    private static void CheckMarker(uint value, MarkerType marker) {
      if (value != (uint)marker)
        throw new InvalidDataException($"Ожидалась метка {marker}");
    }

    /// <summary>
    /// Unlike BinaryReader.ReadBytes, throws EndOfStreamException when the file ends first.
    /// </summary>
    private static byte[] ReadBytes(BinaryReader reader, int count) {
      byte[] bytes = reader.ReadBytes(count);
      if (bytes.Length < count)
        throw new EndOfStreamException();
      return bytes;
    }

    private static string ReadText(BinaryReader reader, int count) {
      return Encoding.ASCII.GetString(ReadBytes(reader, count)).TrimEnd('\0');
    }
  }
}
