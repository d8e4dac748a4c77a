// Program.cs
// Example: drives DataLogger on the stand-in DataLogger device from stubs/XDOPLib.

using System;
using System.Threading;
using XDOPLib;
using XDOP.schemas_galdevia_org.service;

namespace XDOP.Example
{
    class Program
    {
        static void Main()
        {
            // Keeping the device in its own variable is not needed later; only the logger uses it,
            // through the constructor on the next line.
            DataLoggerDevice device = new DataLoggerDevice("DataLogger1", DataLogger.CodeGeneratorServiceType);
            DataLogger logger = new DataLogger(device);
            // The query names version 2 of the type, and the tests expect IsServiceOfType to
            // compare the type without its version.
            Console.WriteLine("IsServiceOfType(DataLogger:2): " + logger.IsServiceOfType("urn:schemas-galdevia-org:service:DataLogger:2"));

            // The handler is attached before LoadService because the device raises ServiceLoading
            // inside that call, first with true and then with false once it is loaded.
            logger.ServiceLoading += (serviceId, startLoading) =>
                Console.WriteLine("ServiceLoading " + serviceId + (startLoading ? ": started" : ": finished"));
            logger.LoadService();
            Console.WriteLine("ServiceLoaded: " + logger.ServiceLoaded);

            OnChangeDataLoggerRecord printRecord = record => Console.WriteLine("RecordChanged:\n" + record);
            logger.RecordChanged += printRecord;
            logger.SetColumnDelimiter(';');
            logger.SetRecordColumns("Time,Temperature");
            // With a period of 1, StartLogging writes one sample at once and then one a second, so
            // the three-second sleep lets several rows build up before Record is read.
            logger.SetRecordEventPeriod(1);
            logger.StartLogging();
            Thread.Sleep(3000);
            Console.WriteLine("Record:\n" + logger.Record);
            logger.StopLogging();
            logger.RecordChanged -= printRecord;

            try
            {
                // A Thermometer service type makes the DataLogger constructor throw
                // XDOPAPIException.
                new DataLogger(new DataLoggerDevice("Other1", "urn:schemas-galdevia-org:service:Thermometer:1"));
            }
            catch (XDOPAPIException e)
            {
                Console.WriteLine("Thermometer service refused: " + e.Message);
            }
        }
    }
}
