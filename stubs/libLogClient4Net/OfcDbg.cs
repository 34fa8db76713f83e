// Stand-in for the log client library libLogClient4Net, which no registry serves: it writes each
// log call as one line to standard error.
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace libLogClient4Net
{
public static class OfcDbg
{
    public static void DLOGEX(int level, string module, string callerInfo, string message)
    {
        Console.Error.WriteLine(level + " " + module + " " + callerInfo + " " + message);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetCallerInfo()
    {
        MethodBase caller = new StackFrame(1).GetMethod();
        return caller.DeclaringType.Name + "." + caller.Name;
    }
}
}
