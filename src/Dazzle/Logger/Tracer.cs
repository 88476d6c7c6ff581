/*
 * Named trace sources that write formatted messages to System.Diagnostics.Trace, using the source
 * name as the category. A message goes out only for kinds enabled in that tracer's Enabled flags.
 * Info and Error are on by default, and DumpKeys is off. Block writes an Enter line at once and a
 * Leave line with the elapsed milliseconds on Dispose, both as Info.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace Dazzle.Logger
{
    [Flags]
    public enum TraceKind
    {
        None = 0,
        Info = 1,
        Error = 2,
        /// <summary>Dumps key material; must be turned on explicitly.</summary>
        DumpKeys = 4
    }

    /// <summary>
    /// A named trace source writing to System.Diagnostics.Trace for the kinds it has enabled.
    /// </summary>
    public sealed class Tracer
    {
        public static readonly Tracer PNA = new Tracer("PNA");
        public static readonly Tracer Misc = new Tracer("Misc");

        private readonly string name;

        public TraceKind Enabled = TraceKind.Info | TraceKind.Error;

        private Tracer(string name)
        {
            this.name = name;
        }

        public bool IsEnabled(TraceKind kind)
        {
            // Every bit of kind must be enabled. With the default Info|Error, Info passes but
            // Info|DumpKeys fails; None always passes.
            return (Enabled & kind) == kind;
        }

        public void Trace(string format, params object[] args)
        {
            Trace(TraceKind.Info, format, args);
        }

        public void Trace(TraceKind kind, string format, params object[] args)
        {
            if (IsEnabled(kind))
            {
                System.Diagnostics.Trace.WriteLine(Format(format, args), name);
            }
        }

        public void Error(string format, params object[] args)
        {
            Trace(TraceKind.Error, format, args);
        }

        public void Error(Exception ex, string format, params object[] args)
        {
            // The text is already formatted and passed with no arguments, so braces in it or in
            // the exception text are not read as format items a second time.
            Trace(TraceKind.Error, Format(format, args) + ": " + ex);
        }

        /// <summary>
        /// Traces entering a block now and leaving it, with the time taken, when the result is disposed.
        /// </summary>
        public IDisposable Block(string format, params object[] args)
        {
            return new TraceBlock(this, Format(format, args));
        }

        private static string Format(string format, object[] args)
        {
            // Without arguments the text is used as it is, so a message with literal braces needs
            // no escaping.
            return args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
        }

        private sealed class TraceBlock : IDisposable
        {
            private readonly Tracer tracer;
            private readonly string label;
            /// <summary>
            /// Timing starts as the block is created, just before the Enter line is written.
            /// </summary>
            private readonly Stopwatch watch = Stopwatch.StartNew();

            public TraceBlock(Tracer tracer, string label)
            {
                this.tracer = tracer;
                this.label = label;
                tracer.Trace("Enter {0}", label);
            }

            public void Dispose()
            {
                tracer.Trace("Leave {0} ({1} ms)", label, watch.ElapsedMilliseconds);
            }
        }
    }
}
