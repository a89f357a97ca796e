/*
 * Turns an ArchiveFile into a COMTRADE pair: an ASCII cfg describing the channels, rate and start
 * times, and a dat file with one line per sample. Convert builds the channel lists with GetAnalogs
 * and GetDigitals first, then derives the start time and sample rate, then writes the cfg and
 * finally the dat. The cfg channel order must match the dat column order: analog values, then for
 * ADC archives a quality flag and optionally 16 inputs. ADC archives use raw samples; other
 * archives use Phasors or Analogs, chosen by WritePhasorValues. Progress is reported through
 * ChangePercent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TortaVan.Adc;
using TortaVan.Archive;

namespace TortaVan.Converters
{
  public class ConverterToComtrade : BasePercentChanged
  {
    #region Propeties

    /// <summary>
    /// Путь к файлу cfg
    /// </summary>
    public string CfgPath { get; private set; }

    /// <summary>
    /// Путь к файлу dat
    /// </summary>
    public string DatPath { get; private set; }

    /// <summary>
    /// Индекс регистрирующего устройства
    /// </summary>
    public int RecordingDeviceIndex { get; set; } = 1;

    /// <summary>
    /// Год версии формата cfg
    /// </summary>
    public int VersionYear { get; set; } = 1999;

    /// <summary>
    /// Множитель времени
    /// </summary>
    public string TimeMultiplier { get; set; } = "1";

    /// <summary>
    /// Номинальная частота
    /// </summary>
    public double Frequency { get; set; } = 50;

    /// <summary>
    /// Chooses Phasors over Analogs for non-ADC archives. It is separate from the static
    /// ConverterStatic.WritePhasorValues, and only this instance property is read here. It defaults
    /// to false.
    /// </summary>
    public bool WritePhasorValues { get; set; }
    #endregion

    #region Methods

    /// <summary>
    /// Existing cfg and dat files with the same names are overwritten, and the destination folder
    /// is created if missing. Throws InvalidOperationException when the list chosen for this
    /// archive kind is null or empty.
    /// </summary>
    public void Convert(ArchiveFile arch, string destinationDirectory, string namePrefix = "")
    {
      // Example: an empty prefix and arch.FileName "rec.arc" give "rec.cfg", and the dat path
      // becomes "rec.dat" in the same folder.
      var name = ConverterStatic.GetOutFileName(namePrefix, arch.FileName, ConverterStatic.CFG);
      var cfgPath = Path.Combine(destinationDirectory, name);
      var datPath = Path.ChangeExtension(cfgPath, "dat");
      // The paths are set before the data check, so they hold the intended names even when Convert
      // throws.
      CfgPath = cfgPath;
      DatPath = datPath;

      // && binds tighter than ||, so each line is one complete case. The ADC sample list, the
      // phasor list or the analog list is checked, depending on the archive kind and
      // WritePhasorValues.
      if (arch.IsAdcArchive && (arch.AdcSamples?.Count ?? 0) == 0
        || !arch.IsAdcArchive && WritePhasorValues && (arch.Phasors?.Count ?? 0) == 0
        || !arch.IsAdcArchive && !WritePhasorValues && (arch.Analogs?.Count ?? 0) == 0)
      {
        throw new InvalidOperationException("Данные отсутствуют.");
      }


      if (!Directory.Exists(destinationDirectory))
        Directory.CreateDirectory(destinationDirectory);

      var analogs = GetAnalogs(arch);
      var digitals = GetDigitals(arch);
      // For ADC archives the start comes from arch.Second, and the trigger from StartSecond plus
      // Millisecond. Both are replaced below for other archives.
      var startTime = ConverterStatic.Epoch.AddSeconds(arch.Second);
      var triggerTime = ConverterStatic.Epoch.AddSeconds(arch.StartSecond).AddMilliseconds(arch.Millisecond);
      // Example: 256 samples per period at 50 Hz gives a cfg rate of 12800 samples per second.
      var rate = (int)Math.Round(arch.SamplesPerPeriod * Frequency);
      var totalSamples = arch.AdcSamples?.Count ?? 0;
      if (!arch.IsAdcArchive)
      {
        // Non-ADC archives take start time and rate from the first and last records. Phasors are
        // sorted in place first, so the caller's list order changes.
        if (WritePhasorValues)
          arch.Phasors.Sort(new ArchParamComparer());
        var firstParam = WritePhasorValues ? arch.Phasors.FirstOrDefault() : arch.Analogs.FirstOrDefault();
        var lastParam = WritePhasorValues ? arch.Phasors.LastOrDefault() : arch.Analogs.LastOrDefault();
        // The list was checked as non-empty above, so the first and last records exist here.
        startTime = ConverterStatic.Epoch.AddSeconds(firstParam.sec).AddMilliseconds(firstParam.ms);
        triggerTime = startTime;
        var duration = (ConverterStatic.Epoch.AddSeconds(lastParam.sec).AddMilliseconds(lastParam.ms) - triggerTime).TotalMilliseconds;
        totalSamples = WritePhasorValues ? arch.Phasors.Count : arch.Analogs.Count;
        // Example: 500 records over 10000 ms gives a rate of 50 Hz. A zero duration, from one
        // record or equal timestamps, gives rate 0: no fixed rate, the dat timestamps count.
        rate = duration > 0 ? (int)Math.Round(totalSamples / (duration / 1000)) : 0;
      }

      using (var sw = File.CreateText(cfgPath))
      {
        // The first cfg line holds the device's enum value as text (not GetDeviceName's display
        // name), the recording device index and the format year.
        sw.WriteLine(string.Format("{0},{1},{2}", arch.Device, RecordingDeviceIndex, VersionYear));
        // Example: 6 analog and 17 digital channels give "23,6A,17D".
        sw.WriteLine(string.Format("{0},{1}A,{2}D", analogs.Count + digitals.Count, analogs.Count, digitals.Count));
        for (var i = 0; i < analogs.Count; i++)
        {
          var s = analogs[i];
          // Numbers use the current culture, and any decimal comma is changed to a point. The
          // range is written symmetrically as min -|Value|, max |Value|.
          sw.WriteLine(string.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},{11},{12}",
            i + 1,
            s.Name ?? "",
            s.Phase ?? "",
            s.PhaseId ?? "",
            GetUnitStr(s.Unit),
            s.Coefficient.ToString().Replace(',', '.'),
            0,
            0,
            (-Math.Abs(s.Value)).ToString().Replace(',', '.'),
            Math.Abs(s.Value).ToString().Replace(',', '.'),
            1,
            1,
            s.ValueType == ValueType.Secondary ? "S" : "P"));
        }
        // Digital channel numbers start at 1, as analog numbers do.
        for (var i = 0; i < digitals.Count; i++)
        {
          var s = digitals[i];
          // Each digital line holds its number, name, phase id, circuit component, and normal
          // state as 1 or 0.
          sw.WriteLine(string.Format("{0},{1},{2},{3},{4}", i + 1,
            s.Name ?? "",
            s.PhaseId ?? "",
            s.CircuitComponent ?? "",
            s.NormalState ? 1 : 0));
        }
        // The invariant culture keeps a decimal point in the nominal frequency.
        sw.WriteLine(Frequency.ToString(ConverterStatic.IC));
        // Declares a single sampling-rate block, which is described by the next line.
        sw.WriteLine("1");
        // Example: "12800,5000" means 5000 samples at 12800 per second. A non-ADC archive with
        // zero duration writes rate 0.
        sw.WriteLine(string.Format("{0},{1}", rate, totalSamples));
        // With the invariant culture, the "/" and ":" placeholders in the pattern print as a
        // literal slash and colon.
        sw.WriteLine(string.Format(ConverterStatic.IC, "{0:" + ConverterStatic.DateTimeFormat + "}", startTime));
        sw.WriteLine(string.Format(ConverterStatic.IC, "{0:" + ConverterStatic.DateTimeFormat + "}", triggerTime));
        sw.WriteLine("ASCII");
        // A null multiplier is written as "1.0".
        sw.WriteLine(TimeMultiplier ?? "1.0");
      }
      // Each dat line starts with the sample number and a timestamp in microseconds, followed by
      // one column per analog channel in cfg order.
      using (var sw = File.CreateText(datPath))
      {
        if (arch.IsAdcArchive)
        {
          // Each sample step equals 1000 / rate ms. The dat timestamps are in microseconds (times
          // the cfg's time multiplier).
          var durationSeconds = (double)totalSamples / rate;
          // The digital record count controls whether 16 digital columns are written after the
          // quality flag.
          var digitalRecordsCount = arch.DigitalRecords.Count;
          // Example: rate 12800 gives 0.078125 ms per sample. Sample 100 is then at 7.8125 ms and
          // is written as 7812.5.
          var millisecondsPerSample = durationSeconds * 1000 / totalSamples;
          for (var i = 0; i < totalSamples; i++)
          {
            var x = arch.AdcSamples[i];
            var duration = i * millisecondsPerSample;
            sw.Write(i);//номер отсчета
            sw.Write(',');
            sw.Write((duration * 1000).ToString(ConverterStatic.IC));

            foreach (var value in x.Values)
            {
              sw.Write(',');
              sw.Write(value);
            }
            sw.Write(',');
            // This column is the "Quality" channel that GetDigitals always adds first for ADC
            // archives.
            sw.Write(x.Quality ? "1" : "0");

            if (digitalRecordsCount > 0)
            {
              // The record is looked up by the sample's second and millisecond. If none matches,
              // all 16 columns get EmptyDigital instead of 0 or 1.
              var digitalRecord = ArchiveFile.FindDigitalRecord(arch.DigitalRecords, x.Second, x.Millisecond);
              for (int j = 0; j < ConverterStatic.DigitalCount; j++)
              {
                sw.Write(',');
                // Bit j of the record fills column DI j+1.
                sw.Write(digitalRecord.IsEmpty ? ConverterStatic.EmptyDigital : digitalRecord[j] ? "1" : "0");
              }
            }
            sw.WriteLine();
            // Progress is reported at samples 0, 25, 50 and so on, not on every line.
            if (i % ConverterStatic.PercentCheckCount == 0)
              ChangePercent(i, totalSamples);
          }
        }
        else
        {
          if (WritePhasorValues)
          {
            var firstSnap = arch.Phasors.First();
            // fms is the first record's time in milliseconds since the epoch. Phasors were sorted
            // above, so later offsets are measured from the earliest record.
            var fms = firstSnap.sec * 1000 + firstSnap.ms;
            for (var i = 0; i < totalSamples; i++)
            {
              var x = arch.Phasors[i];
              // Offset in ms from the first record, written in microseconds as the dat timestamp.
              var xms = x.sec * 1000 + x.ms - fms;
              sw.Write(i);//номер отсчета
              sw.Write(',');
              // Example: a record 40 ms after the first is written as 40000. The 1000L literal
              // makes the product a long.
              sw.Write((xms * 1000L).ToString(ConverterStatic.IC));

              foreach (var value in x.Values)
              {
                sw.Write(',');
                // The static UseIntValues chooses between each value's integer and floating
                // representations for every value written.
                sw.Write(ConverterStatic.UseIntValues ? value.Int.ToString(ConverterStatic.IC) : value.Float.ToString(ConverterStatic.IC));
              }
              sw.WriteLine();
              if (i % ConverterStatic.PercentCheckCount == 0)
                ChangePercent(i, totalSamples);
            }
          }
          else {
            // Analogs are not sorted before this loop, so rows and their offsets follow the list's
            // own order.
            var firstSnap = arch.Analogs.First();
            var fms = firstSnap.sec * 1000 + firstSnap.ms;
            for (var i = 0; i < totalSamples; i++)
            {
              var x = arch.Analogs[i];
              var xms = x.sec * 1000 + x.ms - fms;
              sw.Write(i);//номер отсчета
              sw.Write(',');
              sw.Write((xms * 1000L).ToString(ConverterStatic.IC));

              foreach (var value in x.Values)
              {
                sw.Write(',');
                sw.Write(ConverterStatic.UseIntValues ? value.Int.ToString(ConverterStatic.IC) : value.Float.ToString(ConverterStatic.IC));
              }
              sw.WriteLine();
              if (i % ConverterStatic.PercentCheckCount == 0)
                ChangePercent(i, totalSamples);
            }
          }
        }
        // The final call reports completion, since the loop reports only every PercentCheckCount
        // samples.
        ChangePercent(totalSamples, totalSamples);
      }
    }

    /// <summary>
    /// Аналоговые сигналы
    /// </summary>
    private List<Analog> GetAnalogs(ArchiveFile arch)
    {
      var result = new List<Analog>();
      // In ADC archives, index i aligns arch.Types with MaxSamples, MinSamples and Coefficients.
      // The range is the larger magnitude: max 300 and min -450 give 450.
      if (arch.IsAdcArchive)
      {
        var length = arch.Types.Length;
        if (length == 0)
          return result;

        for (var i = 0; i < length; i++)
        {
          var type = arch.Types[i];
          var maxValue = Math.Max(Math.Abs(arch.MaxSamples[i]), Math.Abs(arch.MinSamples[i]));
          var unit = GetUnit(type);
          // Voltage channels scale by 0.01 and all others by 0.001, times the channel's own
          // coefficient. Pmu31A devices replace both factors with their own constants.
          double coeff = unit == Units.V ? 1e-2 : 1e-3;
          if (arch.Device == DeviceType.Pmu31A)
          {
            coeff = unit == Units.V ? 0.0048637881 : 0.0004328764;
          }
          // ADC channels are named from Param.Names by type and are always marked Secondary, with
          // no phase or phase id.
          result.Add(new Analog(Param.Names[type], null, null, arch.Coefficients[i] * coeff, unit, maxValue, ValueType.Secondary));
        }
      }
      else
      {
        // The cfg channels follow the first record's value types. The dat columns come from each
        // record's own Values, so both should share one order.
        var paramTypes = (WritePhasorValues ? arch.Phasors : arch.Analogs).First().Values.Select(x => x.Type).ToArray();
        if (paramTypes.Length == 0)
          return result;
        foreach (var paramType in paramTypes)
        {
          var unit = GetUnit(paramType);
          // The range comes from the per-type float extremes. The multiplier is 1 because the dat
          // holds the values as they are.
          var maxValue = arch.MaxFloatValues[paramType];
          var minValue = arch.MinFloatValues[paramType];
          maxValue = Math.Max(Math.Abs(maxValue), Math.Abs(minValue));
          result.Add(new Analog(Param.Names[paramType], null, null, 1, unit, maxValue, ValueType.Secondary));
        }
      }

      return result;
    }

    /// <summary>
    /// Цифровые сигналы
    /// </summary>
    private List<Digital> GetDigitals(ArchiveFile info)
    {
      var result = new List<Digital>();
      // Non-ADC archives have no digital channels, so their dat rows carry no quality or input
      // columns.
      if (!info.IsAdcArchive)
        return result;

      // Quality is written for every sample; the 16 inputs follow only when digital records exist.
      result.Add(new Digital(ConverterStatic.QualityTitle));
      // Without digital records only the Quality channel exists, matching the dat loop, which
      // skips the 16 input columns.
      if (info.DigitalRecords.Count <= 0)
        return result;
      for (var i = 0; i < ConverterStatic.DigitalCount; i++)
        result.Add(new Digital(string.Format("DI {0}", i + 1)));
      return result;
    }

    /// <summary>
    /// Returns the unit text written into each analog cfg line. Units.None gives an empty field,
    /// and any unlisted value throws.
    /// </summary>
    protected static string GetUnitStr(Units unit)
    {
      switch (unit)
      {
        case Units.None: return string.Empty;
        case Units.V: return "В";
        case Units.A: return "A";
        case Units.Deg: return "°";
        case Units.Hz: return "Гц";
        case Units.HzPerSec: return "Гц/с";
        case Units.W: return "Вт";
        case Units.Var: return "вар";
        case Units.VA: return "ВА";
        default: throw new InvalidOperationException();
      }
    }

    /// <summary>
    /// Cosine and None types are unitless, and any unlisted type throws with the type in the
    /// message. GetAnalogs runs before any file is created, so an unmapped type stops Convert with
    /// no cfg or dat written.
    /// </summary>
    protected static Units GetUnit(ParamType type)
    {
      switch (type)
      {
        case ParamType.Ua1:
        case ParamType.Ub1:
        case ParamType.Uc1:
        case ParamType.U0:
        case ParamType.U1:
        case ParamType.U2:
        case ParamType.Ua:
        case ParamType.Ub:
        case ParamType.Uc:
        case ParamType.Uab:
        case ParamType.Ubc:
        case ParamType.Uca:
        case ParamType.aU0:
          return Units.V;
        case ParamType.Ia1:
        case ParamType.Ib1:
        case ParamType.Ic1:
        case ParamType.I0:
        case ParamType.I1:
        case ParamType.I2:
        case ParamType.Ia:
        case ParamType.Ib:
        case ParamType.Ic:
        case ParamType.Ia1_rel:
        case ParamType.Ib1_rel:
        case ParamType.Ic1_rel:
        case ParamType.I01_rel:
        case ParamType.Ia_rel:
        case ParamType.Ib_rel:
        case ParamType.Ic_rel:
        case ParamType.aI0:
          return Units.A;
        case ParamType.Ua1_phase:
        case ParamType.Ub1_phase:
        case ParamType.Uc1_phase:
        case ParamType.Ia1_phase:
        case ParamType.Ib1_phase:
        case ParamType.Ic1_phase:
        case ParamType.U0_phase:
        case ParamType.U1_phase:
        case ParamType.U2_phase:
        case ParamType.I0_phase:
        case ParamType.I1_phase:
        case ParamType.I2_phase:
        case ParamType.Ia1_rel_phase:
        case ParamType.Ib1_rel_phase:
        case ParamType.Ic1_rel_phase:
        case ParamType.I01_rel_phase:
          return Units.Deg;
        case ParamType.F:
        case ParamType.Fa:
        case ParamType.Fb:
        case ParamType.Fc:
          return Units.Hz;
        case ParamType.dF:
        case ParamType.dFa:
        case ParamType.dFb:
        case ParamType.dFc:
          return Units.HzPerSec;
        case ParamType.Pa:
        case ParamType.Pb:
        case ParamType.Pc:
        case ParamType.P:
        case ParamType.P0:
          return Units.W;
        case ParamType.Qa:
        case ParamType.Qb:
        case ParamType.Qc:
        case ParamType.Q:
        case ParamType.Q0:
          return Units.Var;
        case ParamType.Sa:
        case ParamType.Sb:
        case ParamType.Sc:
        case ParamType.S:
          return Units.VA;
        case ParamType.None:
        case ParamType.cosA:
        case ParamType.cosB:
        case ParamType.cosC:
          return Units.None;
        default:
          throw new InvalidOperationException($"Не определена единица измерения для {type}");
      }
    }

    #endregion
  }
}
