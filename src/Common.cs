/*
 * Holds the shared log levels, the WebSocket opcodes as they appear on the wire, a timestamped
 * console logger, and an adapter that subscribes an F# function to an observable.
 */
using System;
using System.Threading;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

[CompilationMapping(SourceConstructFlags.Module)]
public static class Common
{
    public enum LogLevel
    {
        Message,
        Warning,
        Error
    }

    public enum WebSocketOpcode
    {
        /// <summary>
        /// These are the opcode numbers carried in a frame's first byte. WebSocketFrame rejects any
        /// value not listed here, such as 3.
        /// </summary>
        CONTINUATION = 0,
        TEXT_FRAME = 1,
        BINARY_FRAME = 2,
        CONNECTION_CLOSE = 8,
        PING = 9,
        PONG = 10
    }

    /// <summary>
    /// One console line: time, level, the current thread's name and the text.
    /// </summary>
    public static void Log(Common.LogLevel level, string str)
    {
        Console.WriteLine("[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "][" + level.ToString() + "][" + Thread.CurrentThread.Name + "] " + str);
    }
}

[CompilationMapping(SourceConstructFlags.Module)]
public static class CommonExtensions
{
    public static void AddToObservable<T>(IObservable<T> source, FSharpFunc<T, Unit> callback)
    {
        ObservableModule.Add<T>(callback, source);
    }
}
