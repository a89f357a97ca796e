using System;
using System.Threading;
using System.Windows;
using Es.Common;

namespace TortaVanConverter
{
    /// <summary>
    /// Логика взаимодействия для App.xaml
    /// </summary>
    public partial class App : Application
    {
        public const string OperationStopped = "Операция была остановлена";
        /// <summary>
        /// Обработчик сигналов
        /// </summary>
        public static ManualResetEvent MainHandler = new ManualResetEvent(false);

        public App()
        {
            // Hooked before EsApplication.Initialize so that assembly lookups failing from here
            // on, including during initialization, reach this resolver.
            AppDomain.CurrentDomain.AssemblyResolve += TortaVan.FTP.WinSCPResolver.ResolveWinSCP;
            EsApplication.Initialize("bugs@converter.example", null, true, false);
            EsApplication.Register(this, false);
        }

        /// <summary>
        /// Ожидает сигнала в течение заданного времени
        /// </summary>
        /// <param name="ms">Время ожидания в мс</param>
        /// <returns>true, если сигнал задан; иначе false</returns>
        /// <exception cref="CancelException">Операция была остановлена</exception>
        public static bool Wait(int ms, bool exception = true)
        {
            bool res = MainHandler.WaitOne(ms);
            if (res && exception)
                throw new CancelException(OperationStopped);
            return res;
        }

        /// <summary>
        /// A ManualResetEvent stays set, so until this is called every Wait ends at once.
        /// </summary>
        public static void ResetHandler()
        {
            MainHandler.Reset();
        }

        public static void SetHandler()
        {
            MainHandler.Set();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            string[] args = e.Args;
            // Fewer than two arguments opens the window. Otherwise conversion runs from the
            // arguments and Shutdown ends the app.
            if (args.Length < 2)
            {
                 base.OnStartup(e);
                 return;
            }
            string sourceFilename = args[0]; //первый аргумент - файл источник
            string destinationDir = args[1]; //второй аргумент - директория назначения
            string formatName = args.Length > 2 ? args[2].ToLowerInvariant() : "cfg"; //третий аргумент - формат файла (значения: cfg, csv)
            string archiveTypeName = args.Length > 3 ? args[3].ToLowerInvariant() : "lv"; //четвертый аргумент - линейный архив: фазные измерения(значения: la, lv)
            string csvSeparator = args.Length > 4 ? args[4] : ";"; //пятый аргумент - разделить csv файла
            FileViewModel fvm = new FileViewModel(sourceFilename);
            PathManager.DestinationDirectory = destinationDir;
            bool isPhasor = archiveTypeName != "la";
            // Only "la" or "lv" is accepted, in any letter case; anything else throws before any
            // conversion starts.
            switch (archiveTypeName)
            {
                case "la":
                    isPhasor = false;
                    break;
                case "lv":
                    isPhasor = true;
                    break;
                default:
                    throw new InvalidOperationException("неверные значения линейного архива");
            }
            // This is a static setting rather than a conversion parameter, so it is set before
            // either conversion call.
            TortaVan.Converters.ConverterStatic.WritePhasorValues = isPhasor;
            fvm.CSVSeparator = csvSeparator;
            switch (formatName)
            {
                case "cfg":
                    fvm.TryConvertToComtrade();
                    break;
                case "csv":
                    fvm.TryConvertToCsv();
                    break;
                // An unknown format converts nothing, and the app still shuts down.
                default:
                    break;
            }
            this.Shutdown();
        }
    }
}
