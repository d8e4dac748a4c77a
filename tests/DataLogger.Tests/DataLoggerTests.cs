/*
 * Tests DataLogger against DataLoggerDevice, whose samples write the sample's number into every
 * field, so expected records can be spelled out exactly. Every test builds its logger through
 * NewLogger, which binds a device named DataLogger1 with a chosen service type. They cover binding
 * by type and version, loading notices, the record format, periodic records and their end at
 * StopLogging, and RecordChanged subscriptions, including replay to a late subscriber and
 * subscribing while records arrive on another thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using XDOPLib;
using XDOP.schemas_galdevia_org.service;
using Xunit;

namespace XDOP.Tests
{
    public class DataLoggerTests
    {
        /// <summary>
        /// The default type is version 1; the device Id is DataLogger1 in every case.
        /// </summary>
        private static DataLogger NewLogger(string serviceType = "urn:schemas-galdevia-org:service:DataLogger:1")
        {
            return new DataLogger(new DataLoggerDevice("DataLogger1", serviceType));
        }

        [Fact]
        public void Binding_AcceptsDataLoggerFromVersionOne_RefusesOtherTypeAndVersions()
        {
            Assert.Equal("urn:schemas-galdevia-org:service:DataLogger:1", NewLogger().ServiceType);
            // Version 3, above 1, is accepted, while version 0 and a version that is not a number
            // are refused.
            Assert.Equal("DataLogger1", NewLogger("urn:schemas-galdevia-org:service:DataLogger:3").ServiceId);
            Assert.Throws<XDOPAPIException>(() => NewLogger("urn:schemas-galdevia-org:service:Thermometer:1"));
            Assert.Throws<XDOPAPIException>(() => NewLogger("urn:schemas-galdevia-org:service:DataLogger:0"));
            Assert.Throws<XDOPAPIException>(() => NewLogger("urn:schemas-galdevia-org:service:DataLogger:x"));
        }

        [Fact]
        public void IsServiceOfType_IgnoresVersion()
        {
            DataLogger logger = NewLogger();
            Assert.True(logger.IsServiceOfType("urn:schemas-galdevia-org:service:DataLogger:7"));
            Assert.False(logger.IsServiceOfType("urn:schemas-galdevia-org:service:Thermometer:1"));
            // An empty string and a bare name carry no full type and must both give false.
            Assert.False(logger.IsServiceOfType(""));
            Assert.False(logger.IsServiceOfType("DataLogger"));
        }

        [Fact]
        public void LoadService_LoadsAndForwardsServiceLoadingNotices()
        {
            DataLogger logger = NewLogger();
            List<string> notices = new List<string>();
            logger.ServiceLoading += (serviceId, startLoading) => notices.Add(serviceId + ":" + startLoading);
            Assert.False(logger.ServiceLoaded);
            logger.LoadService();
            Assert.True(logger.ServiceLoaded);
            // Both notices carry the device Id; true comes before loading, false after it.
            Assert.Equal(new[] { "DataLogger1:True", "DataLogger1:False" }, notices);
        }

        [Fact]
        public void StartLogging_SendsRecordWithConfiguredDelimiterAndColumns()
        {
            DataLogger logger = NewLogger();
            List<string> records = new List<string>();
            logger.RecordChanged += records.Add;
            logger.SetColumnDelimiter(';');
            logger.SetRecordColumns("Time,Temperature");
            // Stopping straight after starting disposes the timer before its first tick at one
            // second, so only the immediate sample exists: the header joined by ';', a newline,
            // then 1 in each of the two columns. The list must hold that one entry alone, so the
            // ColumnDelimiter and RecordColumns notices must not reach RecordChanged.
            logger.StartLogging();
            logger.StopLogging();
            Assert.Equal(new[] { "Time;Temperature" + Environment.NewLine + "1;1" }, records);
            Assert.Equal(records[0], logger.Record);
        }

        [Fact]
        public void RecordEventPeriod_SendsFurtherRecords_UntilStopLogging()
        {
            DataLogger logger = NewLogger();
            BlockingCollection<string> records = new BlockingCollection<string>();
            logger.RecordChanged += records.Add;
            logger.SetRecordEventPeriod(1);
            logger.StartLogging();
            // The first record is already there without waiting, since the device sends the
            // immediate sample's notice before StartLogging returns.
            Assert.True(records.TryTake(out _));
            // The timer's first tick, about a second in, adds row 2, so the second record ends in
            // "2".
            Assert.True(records.TryTake(out string second, 3000));
            Assert.EndsWith("2", second);
            logger.StopLogging();
            // Records sent before StopLogging took effect are drained; 1500 ms, longer than one
            // period, must then pass with none.
            while (records.TryTake(out _)) { }
            Assert.False(records.TryTake(out _, 1500));
        }

        [Fact]
        public async Task RecordChanged_ReplaysLastRecord_AndStopsAfterLastSubscriberLeaves()
        {
            DataLogger logger = NewLogger();
            List<string> first = new List<string>(), second = new List<string>(), again = new List<string>();
            OnChangeDataLoggerRecord firstHandler = first.Add, secondHandler = second.Add;
            logger.RecordChanged += firstHandler;
            logger.StartLogging();
            logger.StopLogging();
            // The late subscriber must receive the last record at once, making its list equal the
            // first.
            logger.RecordChanged += secondHandler;
            Assert.Equal(first, second);

            logger.RecordChanged -= firstHandler;
            logger.RecordChanged -= secondHandler;
            logger.StartLogging();
            logger.StopLogging();
            // The run after both handlers left must add nothing to either list.
            Assert.Single(first);
            Assert.Single(second);

            logger.SetRecordColumns("Time,Temperature");
            logger.RecordChanged += again.Add;
            logger.StartLogging();
            logger.StopLogging();
            // The new subscriber must end with exactly one record, the one from this run with the
            // new columns, equal to Record.
            Assert.Equal(logger.Record, Assert.Single(again));

            // Subscribing and unsubscribing while records arrive on another thread, first as the
            // only subscriber and then beside another one, throws on neither thread.
            logger.RecordChanged -= again.Add;
            OnChangeDataLoggerRecord ignore = record => { };
            bool stop = false;
            // This task restarts logging in a loop, so notices arrive on its thread while the loop
            // below adds and removes handlers; Volatile makes the stop flag visible across the two
            // threads.
            Task logging = Task.Run(() => { while (!Volatile.Read(ref stop)) logger.StartLogging(); });
            void SubscribeAndUnsubscribe()
            {
                for (int i = 0; i < 500000; i++)
                {
                    logger.RecordChanged += ignore;
                    logger.RecordChanged -= ignore;
                }
            }
            SubscribeAndUnsubscribe();
            // This handler is never removed, so the second round runs beside a standing
            // subscriber.
            logger.RecordChanged += record => { };
            SubscribeAndUnsubscribe();
            Volatile.Write(ref stop, true);
            // Awaiting the task rethrows any exception raised on the logging thread; StopLogging
            // then disposes the timer the last StartLogging left running.
            await logging;
            logger.StopLogging();
        }
    }
}
