using System.Collections.Generic;
using TortaVan.Adc;
using TortaVan.Archive;

namespace TortaVan {
  /// <summary>
  /// One archive as ArchiveReader gives it: only the header after CheckFile, all data after
  /// ReadFile. The lists are never null.
  /// </summary>
  public class ArchiveFile {
    public string FileName { get; set; }

    public string FtpPath { get; set; }

    public DeviceType Device { get; set; }

    public string SerialNumber { get; set; }

    public string Version { get; set; }

    /// <summary>Время архива (UTC), например "01.08.2026 00:00:00"</summary>
    public string Date { get; set; }

    /// <summary>Время синхронизировано</summary>
    public bool TimeOk { get; set; }

    public bool IsAdcArchive { get; set; }

    public uint Second { get; set; }

    public ushort Millisecond { get; set; }

    /// <summary>Время пуска аварийного архива</summary>
    public uint StartSecond { get; set; }

    public ushort SamplesPerPeriod { get; set; }

    /// <summary>Types, Coefficients, MaxSamples and MinSamples have one entry per ADC channel.</summary>
    public ParamType[] Types { get; set; } = new ParamType[0];

    public float[] Coefficients { get; set; } = new float[0];

    public int[] MaxSamples { get; set; } = new int[0];

    public int[] MinSamples { get; set; } = new int[0];

    public List<AdcSample> AdcSamples { get; } = new List<AdcSample>();

    public List<DigitalRecord> DigitalRecords { get; } = new List<DigitalRecord>();

    public List<ArchParam> Phasors { get; } = new List<ArchParam>();

    public List<ArchParam> Analogs { get; } = new List<ArchParam>();

    /// <summary>Largest Float of each type over all phasor and analog records.</summary>
    public Dictionary<ParamType, float> MaxFloatValues { get; } = new Dictionary<ParamType, float>();

    public Dictionary<ParamType, float> MinFloatValues { get; } = new Dictionary<ParamType, float>();

    /// <summary>
    /// Frees the data read by ReadFile; the header stays.
    /// </summary>
    public void Clear() {
      this.AdcSamples.Clear();
      this.DigitalRecords.Clear();
      this.Phasors.Clear();
      this.Analogs.Clear();
      this.MaxFloatValues.Clear();
      this.MinFloatValues.Clear();
    }

    /// <summary>
    /// The last record whose time is not after the sample's time; DigitalRecord.Empty when the
    /// sample comes before every record.
    /// </summary>
    public static DigitalRecord FindDigitalRecord(List<DigitalRecord> records, int second, double millisecond) {
      double time = second * 1000.0 + millisecond;
      DigitalRecord result = DigitalRecord.Empty;
      foreach (DigitalRecord record in records) {
        if (record.Second * 1000.0 + record.Millisecond <= time)
          result = record;
      }
      return result;
    }
  }
}
