// Stand-in for the Windows service manager (System.ServiceProcess), not the real one: Mono's
// ServiceController throws NotImplementedException where the OS is not Windows, so the build
// compiles this file into the program there, and into the SQL Server stand-in. A service is
// registered as one file named after it in the folder that the SIAG_SERVICIOS environment
// variable names; the file holds the service's status (Running, Stopped, Paused) and is read
// afresh on each call, so that several processes share it.
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message)
        {
        }
    }

    public class ServiceController
    {
        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; private set; }

        public ServiceControllerStatus Status
        {
            get
            {
                if (!File.Exists(Archivo))
                    throw new InvalidOperationException("Service " + ServiceName + " was not found on computer '.'.");
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(Archivo).Trim());
            }
        }

        public static ServiceController[] GetServices()
        {
            return Directory.GetFiles(Carpeta).Where(archivo => !archivo.EndsWith(".tmp"))
                .Select(archivo => new ServiceController(Path.GetFileName(archivo))).ToArray();
        }

        public void Start()
        {
            Cambiar(ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            Cambiar(ServiceControllerStatus.Stopped);
        }

        public void Continue()
        {
            Cambiar(ServiceControllerStatus.Running);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            WaitForStatus(desiredStatus, TimeSpan.MaxValue);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime inicio = DateTime.UtcNow;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow - inicio > timeout)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(100);
            }
        }

        static string Carpeta
        {
            get { return Environment.GetEnvironmentVariable("SIAG_SERVICIOS"); }
        }

        string Archivo
        {
            get { return Path.Combine(Carpeta, ServiceName); }
        }

        void Cambiar(ServiceControllerStatus estado)
        {
            if (!File.Exists(Archivo))
                throw new InvalidOperationException("Cannot open " + ServiceName + " service on computer '.'.");
            // Written aside and then put in place, so that another process never reads half a file.
            File.WriteAllText(Archivo + ".tmp", estado.ToString());
            File.Replace(Archivo + ".tmp", Archivo, null);
        }
    }
}
