/*
 * Runs the trace log service in process, sends it one warning from a TraceSender, and checks the
 * line written to the log file in a fresh directory.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;

namespace StateMirror.Tests
{
    public class TraceLogServiceTests
    {
        /// <summary>Starts and stops the service as mono-service does.</summary>
        class RunningService : TraceLogService
        {
            /// <summary>
            /// OnStart and OnStop are protected, so this subclass exposes them to the test.
            /// </summary>
            public void Start() { OnStart(new string[0]); }
            public void Stop() { OnStop(); }
        }

        [Fact]
        public void TracesOfAClientAreWrittenToTheLog()
        {
            const int port = 27200;
            string dir = Path.Combine(Path.GetTempPath(), "statemirror-trace-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            string oldDir = Environment.CurrentDirectory;
            // The log is looked for in the current directory afterwards, so the current directory
            // is pointed at a fresh temporary one and restored in finally.
            Environment.CurrentDirectory = dir;
            TestRegistry.Set(Settings.Trace.RootKey, Settings.Trace.TracePort, port);
            RunningService service = new RunningService();
            try
            {
                service.Start();
                // The pauses give the service time to start listening and then to write the
                // message.
                Thread.Sleep(500);
                TraceSender tracer = new TraceSender("127.0.0.9", TracerType.Client, "127.0.0.1", port, null, 15);
                tracer.Send(TracePriority.Warning, "request {0} took too long", 7);
                Thread.Sleep(500);
            }
            finally
            {
                service.Stop();
                Environment.CurrentDirectory = oldDir;
            }
            string log = File.ReadAllText(Directory.GetFiles(dir, "StateMirror-*.log")[0]);
            // The line holds the sender type, address and priority, and the message with 7 put in
            // for {0}.
            Assert.Matches(@"Client, +127\.0\.0\.9\(.*\), +Warning, request 7 took too long", log);
        }
    }
}
