// DataLoggerDevice.cs
// Plain stand-in for a DataLogger device: an in-process IService that keeps the service's state
// variables, runs its actions and samples on a timer, so that DataLogger can be used without a
// device. It has no sensor: each field of a sample is the sample's number.

using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace XDOPLib
{
    public class DataLoggerDevice : IService
    {
        private readonly object lockDevice = new object();
        private readonly List<IServiceCallback> callbacks = new List<IServiceCallback>();
        private readonly Dictionary<string, object> variables = new Dictionary<string, object>();
        private readonly List<KeyValuePair<string, object>> pendingNotices = new List<KeyValuePair<string, object>>();
        private StringBuilder dataFile;
        private int sampleCount;
        private Timer sampleTimer;

        public DataLoggerDevice(string serviceId, string serviceTypeIdentifier)
        {
            Id = serviceId;
            ServiceTypeIdentifier = serviceTypeIdentifier;
            variables["ColumnDelimiter"] = ',';
            variables["RecordColumns"] = "Temperature";
            variables["RecordEventPeriod"] = (byte)1;
            variables["Record"] = "";
        }

        public string ServiceTypeIdentifier { get; private set; }
        public string Id { get; private set; }
        public bool ServiceLoaded { get; private set; }
        public event ILoadServiceCallback ServiceLoading;

        public void LoadService()
        {
            ServiceLoading?.Invoke(Id, true);
            ServiceLoaded = true;
            ServiceLoading?.Invoke(Id, false);
        }

        public void AddCallback(IServiceCallback callback)
        {
            lock (lockDevice)
                callbacks.Add(callback);
        }

        public void RemoveCallback(IServiceCallback callback)
        {
            lock (lockDevice)
                callbacks.Remove(callback);
        }

        public object QueryVariable(string variableName)
        {
            lock (lockDevice)
                return variables[variableName];
        }

        public object InvokeAction(string actionName, Dictionary<string, object> inputParameters, ref Dictionary<string, object> outputParameters)
        {
            lock (lockDevice)
            {
                switch (actionName)
                {
                    case "SetColumnDelimiter":
                        SetVariable("ColumnDelimiter", inputParameters["delimiter"]);
                        break;
                    case "SetRecordColumns":
                        SetVariable("RecordColumns", inputParameters["columnList"]);
                        break;
                    case "SetRecordEventPeriod":
                        SetVariable("RecordEventPeriod", inputParameters["period"]);
                        break;
                    case "StartLogging":
                        sampleTimer?.Dispose();
                        dataFile = new StringBuilder(string.Join(Delimiter, Columns));
                        sampleCount = 0;
                        int periodMs = Convert.ToInt32(variables["RecordEventPeriod"]) * 1000;
                        sampleTimer = new Timer(state => { Sample(state); Notify(); });
                        Sample(sampleTimer);
                        sampleTimer.Change(periodMs, periodMs);
                        break;
                    case "StopLogging":
                        sampleTimer?.Dispose();
                        sampleTimer = null;
                        break;
                    default:
                        throw new ArgumentException("Unknown action: " + actionName);
                }
            }
            Notify();
            return null;
        }

        private string Delimiter
        {
            get { return variables["ColumnDelimiter"].ToString(); }
        }

        private string[] Columns
        {
            get { return ((string)variables["RecordColumns"]).Split(','); }
        }

        private void Sample(object state)
        {
            lock (lockDevice)
            {
                // A tick of a timer that StopLogging or a new StartLogging disposed takes no sample.
                if (state != sampleTimer)
                    return;
                sampleCount++;
                string[] fields = new string[Columns.Length];
                for (int i = 0; i < fields.Length; i++)
                    fields[i] = sampleCount.ToString();
                dataFile.Append(Environment.NewLine).Append(string.Join(Delimiter, fields));
                SetVariable("Record", dataFile.ToString());
            }
        }

        private void SetVariable(string name, object value)
        {
            variables[name] = value;
            pendingNotices.Add(new KeyValuePair<string, object>(name, value));
        }

        // Sends the pending notices outside lockDevice, so that a callback that takes its own lock
        // cannot deadlock with a thread that holds that lock and calls AddCallback or RemoveCallback.
        private void Notify()
        {
            KeyValuePair<string, object>[] notices;
            IServiceCallback[] targets;
            lock (lockDevice)
            {
                notices = pendingNotices.ToArray();
                pendingNotices.Clear();
                targets = callbacks.ToArray();
            }
            foreach (KeyValuePair<string, object> notice in notices)
                foreach (IServiceCallback callback in targets)
                    callback("VariableChanged", this, notice.Key, notice.Value);
        }
    }
}
