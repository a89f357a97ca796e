/*
 * Holds the constants and helpers that the converters share. These cover the COMTRADE date format,
 * the progress step, the file extensions, device display names, and output file and folder naming.
 * Some static fields here are mutable and process-wide. ConverterToComtrade reads UseIntValues on
 * every dat value it writes, so changing it affects every later conversion.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace TortaVan.Converters
{
  public class ConverterStatic
  {
    #region Const

    /// <summary>
    /// Формат времени для комтрейда
    /// </summary>
    public const string DateTimeFormat = "dd/MM/yyyy,HH:mm:ss.ffffff";

    /// <summary>
    /// UTC формат времени
    /// </summary>
    public const string UtcTimeFormat = "dd'/'MM'/'yyyy HH:mm:ss.fff";

    /// <summary>
    /// Частота отображения процесса конвертирования
    /// </summary>
    public const int PercentCheckCount = 25;

    /// <summary>
    /// Заголовок качества
    /// </summary>
    public const string QualityTitle = "Quality";

    /// <summary>
    /// The extensions already include the leading dot, so GetOutFileName uses them unchanged.
    /// </summary>
    public const string CSV = ".csv";
    public const string CFG = ".cfg";

    #endregion

    #region Public methods

    /// <summary>
    /// Several device types share one display name. Any type without a case falls back to its enum
    /// member name.
    /// </summary>
    public static string GetDeviceName(DeviceType device)
    {
      switch (device)
      {
        case DeviceType.Pmu30A:
        case DeviceType.Pmu31A:
          return @"ЭНИП-2 PMU (А)";
        case DeviceType.Pmu31D:
          return @"ЭНИП-2 PMU (Ц)";
        case DeviceType.EnmuA:
        case DeviceType.EnmuD:
          return "ENMU";
        case DeviceType.EnmuAS0:
          return "ENMU S0";
        case DeviceType.None:
          return "?";
        default:
          return device.ToString();
      }
    }

    public static string GetOutFileName(string prefix, string fileName, string extension)
    {
      // Accepts an extension with or without the dot, so "cfg" becomes ".cfg".
      if (!extension.StartsWith("."))
        extension = "." + extension;
      // The directory part and old extension of fileName are dropped, and a null prefix counts as
      // empty. Example: prefix "x_", fileName "data\rec.arc", ".cfg" gives "x_rec.cfg".
      return string.Format("{0}{1}{2}", prefix ?? "", Path.GetFileNameWithoutExtension(fileName), extension);
    }

    public static string GetDestinationDir(string destinationDirectory, string hostDirName)
    {
      if (string.IsNullOrEmpty(hostDirName))
        return destinationDirectory;
      // Colons are replaced so that a host:port name can serve as a folder name. Example:
      // "host:21" becomes the subfolder "host_21".
      return Path.Combine(destinationDirectory, hostDirName.Replace(':', '_'));
    }
    #endregion

    #region Static fields

    /// <summary>
    /// The base for converting archive second counts into DateTime values. It has DateTimeKind
    /// Unspecified.
    /// </summary>
    public static DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0);

    /// <summary>
    /// The number of discrete input columns written per ADC sample when digital records exist.
    /// </summary>
    public static readonly int DigitalCount = 16;
    public static readonly string EmptyDigital = " ";
    public static bool UseIntValues = false;
    public static bool WritePhasorValues = true;
    /// <summary>
    /// Matches two digits, a point, then captures the remaining digits and points as "ver".
    /// Example: "01.2.3" gives ver "2.3".
    /// </summary>
    public static readonly Regex VersionReg = new Regex(@"\d{2}\.(?<ver>[\d\.]+)");
    public static readonly CultureInfo IC = CultureInfo.InvariantCulture;

    #endregion
  }
}
