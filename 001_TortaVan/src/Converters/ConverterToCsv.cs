/*
 * Writes one archive to a CSV file in destDir, starting with device key/value lines. ADC archives
 * then get sample rate, start time, sync flag, a coefficient table and one row per sample with
 * values, quality and optional digital inputs. Other archives get one row per phasor or analog
 * record, chosen by WritePhasorValues, with headers taken from the first record. Progress goes out
 * through ChangePercent every PercentCheckCount rows and once more at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TortaVan.Adc;
using TortaVan.Archive;

namespace TortaVan.Converters {
  /// <summary>Конвертер архива в CSV формат</summary>
  public class ConverterToCsv : BasePercentChanged {
    /// <summary>
    /// Assigned at the start of every Convert, before validation, so it holds the target path even
    /// when Convert then throws.
    /// </summary>
    public string CsvPath { get; private set; }

    /// <summary>
    /// Used both between row cells and inside the key/value pattern of the header lines.
    /// </summary>
    public string CsvSeparator { get; set; } = ";";

    /// <summary>
    /// Picks Phasors over Analogs for non-ADC archives; ignored for ADC archives.
    /// </summary>
    public bool WritePhasorValues { get; set; }

    /// <summary>Конвертирование архива</summary>
    /// <param name="arch">Сконвертированный архив</param>
    /// <param name="destDir">Папка конвертации</param>
    public void Convert(ArchiveFile arch, string destDir, string namePrefix = "") {
      string csvPath = Path.Combine(destDir, ConverterStatic.GetOutFileName(namePrefix, arch.FileName, ConverterStatic.CSV));
      CsvPath = csvPath;

      // Throws when the list the chosen branch will read is null or empty, which also guarantees
      // that the First() calls below have an element.
      if (arch.IsAdcArchive && (arch.AdcSamples?.Count ?? 0) == 0
        || !arch.IsAdcArchive && WritePhasorValues && (arch.Phasors?.Count ?? 0) == 0
        || !arch.IsAdcArchive && !WritePhasorValues && (arch.Analogs?.Count ?? 0) == 0)
          throw new InvalidOperationException("Данные отсутствуют.");

      if (!Directory.Exists(destDir))
        Directory.CreateDirectory(destDir);

      using (FileStream fs = File.Create(csvPath))
      using (StreamWriter sw = new StreamWriter(fs, Encoding.UTF8)) {
        string patt = "{0}" + this.CsvSeparator + "{1}";
        sw.WriteLine(patt, "Device", ConverterStatic.GetDeviceName(arch.Device));
        sw.WriteLine(patt, "DeviceSerial", arch.SerialNumber);
        // A null Version becomes "", and a failed match yields an empty "ver" group, so the cell
        // is empty rather than an error.
        sw.WriteLine(patt, "DeviceVersion", ConverterStatic.VersionReg.Match(arch.Version??"").Groups["ver"].Value);

        List<string> headers = new List<string> { "Timestamp [UTC]" };

        if (arch.IsAdcArchive) {

          // Throws KeyNotFoundException if a type has no entry in Param.Names.
          string[] names = arch.Types.Select(type => Param.Names[type]).ToArray();

          sw.WriteLine(patt, "SamplesPerPeriod", arch.SamplesPerPeriod);
          sw.WriteLine(patt, "Timestamp", ConverterStatic.Epoch.AddSeconds(arch.Second).AddMilliseconds(arch.Millisecond).ToString(ConverterStatic.DateTimeFormat, ConverterStatic.IC));
          sw.WriteLine(patt, "TimeSynchronization", arch.TimeOk);

          // Digital columns appear only when the archive has at least one digital record.
          bool hasDigital = (arch.DigitalRecords?.Count ?? 0) > 0;
          int digitalCount = 0;

          headers.AddRange(names);
          headers.Add(ConverterStatic.QualityTitle);

          sw.WriteLine($"Coefficients{this.CsvSeparator}{string.Join(this.CsvSeparator, names)}");
          // Starts with an empty cell so each coefficient lines up under its name in the row
          // above.
          sw.WriteLine($"{this.CsvSeparator}{string.Join(this.CsvSeparator, arch.Coefficients)}");
          sw.WriteLine();

          if (hasDigital) {
            // The "DI n" columns are numbered from 1 and come after the quality column.
            headers.AddRange(Enumerable.Range(0, ConverterStatic.DigitalCount).Select(x => $"DI {x + 1}"));
            digitalCount = ConverterStatic.DigitalCount;
          }

          sw.WriteLine("Samples");
          sw.WriteLine(string.Join(this.CsvSeparator, headers));

          int count = arch.AdcSamples.Count;
          for (int i = 0; i < count; i++) {
            AdcSample sample = arch.AdcSamples[i];
            int valueCount = sample.Values.Length;
            DateTime dt = ConverterStatic.Epoch.AddSeconds(sample.Second);
            dt = dt.AddMilliseconds(sample.Millisecond);
            // Row layout is timestamp, values, quality, digitals; with 3 values, cells 1–3 hold
            // values, cell 4 holds quality and digitals start at cell 5 (valueCount + 2).
            string[] data = new string[1 + valueCount + 1 + digitalCount];
            data[0] = dt.ToString(ConverterStatic.UtcTimeFormat);
            sample.Values.Select(v => v.ToString(ConverterStatic.IC)).ToArray().CopyTo(data, 1);
            data[valueCount + 1] = sample.Quality ? "1" : "0";

            if (hasDigital) {
              DigitalRecord record = ArchiveFile.FindDigitalRecord(arch.DigitalRecords, sample.Second, sample.Millisecond);
              // When no digital record is found, every DI cell gets the EmptyDigital placeholder
              // instead of 0 or 1.
              if (record.IsEmpty)
                Enumerable.Range(0, ConverterStatic.DigitalCount).Select(k => ConverterStatic.EmptyDigital).ToArray().CopyTo(data, valueCount + 2);
              else
                Enumerable.Range(0, ConverterStatic.DigitalCount).Select(k => record[k] ? "1" : "0").ToArray().CopyTo(data, valueCount + 2);
            }

            sw.WriteLine(string.Join(this.CsvSeparator, data));

            // Fires on row 0 and then on every PercentCheckCount-th row.
            if (i % ConverterStatic.PercentCheckCount == 0)
              this.ChangePercent(i, count);
          }

        }
        else if (WritePhasorValues) {

          int count = arch.Phasors.Count;

          // Every record must carry as many values as the first, because data is sized from these
          // headers and reused from row to row.
          headers.AddRange(arch.Phasors.First().Values.Select(x => Param.Names[x.Type]));

          sw.WriteLine("Samples");
          sw.WriteLine(string.Join(this.CsvSeparator, headers));

          string[] data = new string[headers.Count];

          for (int i = 0; i < count; i++) {
            ArchParam item = arch.Phasors[i];
            DateTime dt = ConverterStatic.Epoch.AddSeconds(item.sec);
            dt = dt.AddMilliseconds(item.ms);

            data[0] = dt.ToString(ConverterStatic.UtcTimeFormat);

            // Chooses between the raw uint reading and the float reading of the same four bytes.
            if (ConverterStatic.UseIntValues)
              item.Values.Select(x => x.Int.ToString(ConverterStatic.IC)).ToArray().CopyTo(data, 1);
            else
              item.Values.Select(x => x.Float.ToString(ConverterStatic.IC)).ToArray().CopyTo(data, 1);

            sw.WriteLine(string.Join(this.CsvSeparator, data));

            if (i % ConverterStatic.PercentCheckCount == 0)
              this.ChangePercent(i, count);
          }

        }
        else {

          int count = arch.Analogs.Count;

          headers.AddRange(arch.Analogs.First().Values.Select(x => Param.Names[x.Type]));

          sw.WriteLine("Samples");
          sw.WriteLine(string.Join(this.CsvSeparator, headers));

          string[] data = new string[headers.Count];

          for (int i = 0; i < count; i++) {
            ArchParam item = arch.Analogs[i];
            DateTime dt = ConverterStatic.Epoch.AddSeconds(item.sec);
            dt = dt.AddMilliseconds(item.ms);

            data[0] = dt.ToString(ConverterStatic.UtcTimeFormat);

            if (ConverterStatic.UseIntValues)
              item.Values.Select(x => x.Int.ToString(ConverterStatic.IC)).ToArray().CopyTo(data, 1);
            else
              item.Values.Select(x => x.Float.ToString(ConverterStatic.IC)).ToArray().CopyTo(data, 1);

            sw.WriteLine(string.Join(this.CsvSeparator, data));

            if (i % ConverterStatic.PercentCheckCount == 0)
              this.ChangePercent(i, count);
          }

        }
        // Reports completion once all rows are written, because the loop reports only on every
        // PercentCheckCount-th row.
        this.ChangePercent(1, 1);
      }
    }
  }
}
