// Stand-in for the mod loader's log sources: each line goes to the console and is kept for tests (not the real BepInEx).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Core.Logging.Interpolation;

namespace BepInEx.Logging
{
    public partial class ManualLogSource(string sourceName)
    {
        // Every line of every source, in order, as printed: "[Level  :Source] message".
        public static readonly List<string> AllLines = new();
        public string SourceName { get; } = sourceName;
        // This source's lines, same format.
        public List<string> Lines { get; } = new();

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        // A constant interpolated string (JadeEncounter) would be ambiguous between the two forms above.
        public void LogWarning(string data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogInfo(BepInExLogInterpolatedStringHandler logHandler) => Write("Info", logHandler.ToStringAndClear());
        public void LogWarning(BepInExLogInterpolatedStringHandler logHandler) => Write("Warning", logHandler.ToStringAndClear());
        public void LogError(BepInExLogInterpolatedStringHandler logHandler) => Write("Error", logHandler.ToStringAndClear());

        void Write(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName}] {data}";
            lock (AllLines)
            {
                Lines.Add(line);
                AllLines.Add(line);
                Console.WriteLine(line);
            }
        }
    }
}

namespace BepInEx.Core.Logging.Interpolation
{
    // Builds the message of Log*($"...") exactly as string interpolation would.
    [InterpolatedStringHandler]
    public ref partial struct BepInExLogInterpolatedStringHandler(int literalLength, int formattedCount)
    {
        DefaultInterpolatedStringHandler inner = new(literalLength, formattedCount);
        public void AppendLiteral(string s) => inner.AppendLiteral(s);
        public void AppendFormatted<T>(T value, int alignment = 0, string format = null) => inner.AppendFormatted(value, alignment, format);
        public string ToStringAndClear() => inner.ToStringAndClear();
    }
}
