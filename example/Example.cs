/*
 * Configures and starts a wrapped event server, adds one unmanaged event-source block per argument
 * after the first, then prints the language, the start result and both source counts.
 */
#:project ../src/OpcAeManagedWrapper.csproj
using System.Runtime.InteropServices;
using QuataTro;
using QuataTro.Alarms.Common;

var wrapper = new OpcAeManagedWrapper();
wrapper.SetPrimaryLanguage(int.Parse(args[0]));
wrapper.SetVersion(1, 0, 0);
bool started = wrapper.StartServer();
foreach (string name in args[1..])
{
    wrapper.AddEventSourceToOpcAeSymbolMap(new OpcAeSymbolMap { UnmanagedPtr = Marshal.AllocHGlobal(Marshal.SizeOf<COpcAlarmEventSource>()) });
}
Console.WriteLine($"Primary language {wrapper.GetPrimaryLanguage()}, started {started}, event sources {wrapper.EventSourceQty()}, sources {wrapper.SourceQty()}");
wrapper.Dispose();
