// XDOPLib.cs
// Stand-in for the device maker's XDOPLib library, which no package registry serves: only the
// types and members that src/DataLogger.cs calls.

using System;
using System.Collections.Generic;

namespace XDOPLib
{
    public delegate void ILoadServiceCallback(string serviceId, bool startLoading);

    public delegate void IServiceCallback(string reason, IService service, string varName, object value);

    public interface IService
    {
        string ServiceTypeIdentifier { get; }
        string Id { get; }
        bool ServiceLoaded { get; }
        void LoadService();
        event ILoadServiceCallback ServiceLoading;
        void AddCallback(IServiceCallback callback);
        void RemoveCallback(IServiceCallback callback);
        object InvokeAction(string actionName, Dictionary<string, object> inputParameters, ref Dictionary<string, object> outputParameters);
        object QueryVariable(string variableName);
    }

    public enum XDOPAPIExceptionID
    {
        c_ERROR_WRONG_SERVICE
    }

    public class XDOPAPIException : Exception
    {
        public XDOPAPIException(XDOPAPIExceptionID id)
            : base("XDOP API error: " + id)
        {
        }
    }
}

namespace CodeGenerator
{
    public interface IServiceObject
    {
    }
}
