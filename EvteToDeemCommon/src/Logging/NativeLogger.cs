/*
 * A Serilog sink that renders each log event through TextFormatter into a string. It hands that
 * string, with the numeric level and the source context, to a native function resolved once from
 * the macOS native library.
 */
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using EvteTo.Deem.MacOS.NativeWrappers.Utils;

namespace EvteTo.Deem.Common.Logging;

public sealed class NativeLogger : ILogEventSink
{
    private const string DefaultConsoleOutputTemplate =
        "{Message}{NewLine}{Exception}";
    private const int DefaultWriteBufferCapacity = 256;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NativeLog(uint level, string subsystem, string category, string message);

    private readonly NativeLog _nativeLog;

    // Initialise a default, fail-safe output formatter based on
    // DefaultConsoleOutputTemplate. This should be replaced
    // with a formatter based on the OutputTemplate when configuring.
    public ITextFormatter TextFormatter { get; set; } = new MessageTemplateTextFormatter(DefaultConsoleOutputTemplate);

    public NativeLogger(IMacOSNativeLib macOSNativeLib)
    {
        _nativeLog = macOSNativeLib.GetDelegateNamed<NativeLog>("nativeLog");
    }

    public void Emit(LogEvent logEvent)
    {
        // The buffer starts at 256 characters and grows for longer messages.
        var stringWriter = new StringWriter(new StringBuilder(DefaultWriteBufferCapacity));
        TextFormatter.Format(logEvent, stringWriter);
        LogToNative(logEvent, stringWriter.ToString());
    }

    private void LogToNative(LogEvent logEvent, string message)
    {
        // The Properties indexer throws if the event has no source-context property, so every
        // event must carry one.
        var context = logEvent.Properties[Constants.SourceContextPropertyName].ToString();

        // The level is passed as its enum number, and the category is always empty.
        _nativeLog((uint)logEvent.Level, context, string.Empty, message);
    }
}
