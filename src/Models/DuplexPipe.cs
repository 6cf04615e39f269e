using System;
using System.Buffers;
using System.IO.Pipelines;

namespace ZalleZo.LocalApp.Models
{
    /// <summary>
    /// This is required to properly set up bi-directional Pipes. await WriteAsync on one Read will block
    /// If DuplexPipe(CreateConnectionPair) is not correctly set up it will result in a deadlock.
    /// </summary>
    public class DuplexPipe : IDuplexPipe
    {
        public DuplexPipe(PipeReader reader, PipeWriter writer)
        {
            Input = reader;
            Output = writer;
        }

        public PipeReader Input { get; }

        public PipeWriter Output { get; }

        /// <summary>
        /// Two pipes are cross-wired so that each side reads what the other writes.
        /// </summary>
        public static DuplexPipePair CreateConnectionPair(PipeOptions inputOptions, PipeOptions outputOptions)
        {
            var input = new Pipe(inputOptions);
            var output = new Pipe(outputOptions);

            // The transport reads the output pipe and writes the input pipe, the reverse of the
            // application side.
            var transportToApplication = new DuplexPipe(output.Reader, input.Writer);
            var applicationToTransport = new DuplexPipe(input.Reader, output.Writer);

            // Server gets the application end and Client gets the transport end.
            return new DuplexPipePair(applicationToTransport, transportToApplication);
        }

        // This class exists to work around issues with value tuple on .NET Framework
        public readonly struct DuplexPipePair
        {
            public IDuplexPipe Server { get; }
            public IDuplexPipe Client { get; }

            public DuplexPipePair(IDuplexPipe server, IDuplexPipe client)
            {
                Server = server;
                Client = client;
            }
        }
    }
}
