/*
 * MountSim: a stand-in for the mount device, so the driver's serial jobs run without hardware.
 * It opens a pseudo-terminal pair, prints the path of the end the driver opens as its COM port
 * (for example /dev/pts/3) as the first stdout line, and answers the driver's commands there from
 * a simulated mount (SimulatedMount) until it is killed, or, with --exit-on-eof, until its stdin
 * closes. The driver's Mono SerialPort needs build/libptyfix.so preloaded to open a pty.
 *
 *   mono build/MountSim.exe [--slew-ms N] [--park-ms N] [--home-ms N] [--exit-on-eof] [--log]
 *
 * Frames end at '#'. An unterminated frame (a raw command) is taken as whole after 100 ms of
 * quiet, or when the next write starts with ':' or '@'. Each reply goes out in one write, at once.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading;

namespace BELLELIX.MountSim
{
    internal static class Program
    {
        private const string Usage =
            "usage: mono MountSim.exe [options]\n"
            + "  --slew-ms N, --park-ms N, --home-ms N   one motion's time (default 3000)\n"
            + "  --exit-on-eof     exit when stdin closes (default: serve until killed)\n"
            + "  --log             print each command and reply to stderr\n";

        /// <summary>Quiet time after which an unterminated frame is handled as it is.</summary>
        private const int RawFrameQuietMs = 100;

        private static bool _log;
        private static readonly DateTime _started = DateTime.UtcNow;

        private static int Main(string[] args)
        {
            var options = new MountOptions();
            bool exitOnEof = false;
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "--slew-ms": options.SlewMs = Milliseconds(args, ++i); break;
                        case "--park-ms": options.ParkMs = Milliseconds(args, ++i); break;
                        case "--home-ms": options.HomeMs = Milliseconds(args, ++i); break;
                        case "--exit-on-eof": exitOnEof = true; break;
                        case "--log": _log = true; break;
                        default: throw new FormatException("unknown option " + args[i]);
                    }
                }
            }
            catch (FormatException e)
            {
                Console.Error.WriteLine("MountSim: " + e.Message);
                Console.Error.Write(Usage);
                return 2;
            }

            using (PseudoTerminal pty = PseudoTerminal.Open())
            {
                Console.Out.WriteLine(pty.SlavePath);
                Console.Out.Flush();

                var mount = new SimulatedMount(options);
                var server = new Thread(() => Serve(pty, mount)) { IsBackground = true, Name = "MountSim serve" };
                server.Start();
                if (exitOnEof)
                {
                    while (Console.In.Read() >= 0)
                    {
                    }
                }
                else
                {
                    server.Join();
                }
            }
            return 0;
        }

        /// <summary>
        /// Reads the driver's bytes, cuts them into frames and writes each reply.
        /// </summary>
        private static void Serve(PseudoTerminal pty, SimulatedMount mount)
        {
            var buffer = new byte[4096];
            var frame = new StringBuilder();
            while (true)
            {
                int n = pty.Read(buffer, frame.Length > 0 ? RawFrameQuietMs : -1);
                if (n == 0)
                {
                    Handle(pty, mount, frame.ToString());
                    frame.Clear();
                    continue;
                }
                // A raw command has no '#'; when the next write starts a new command, it ends there.
                if (frame.Length > 0 && (buffer[0] == (byte)':' || buffer[0] == (byte)'@'))
                {
                    Handle(pty, mount, frame.ToString());
                    frame.Clear();
                }
                for (int i = 0; i < n; i++)
                {
                    frame.Append((char)buffer[i]);
                    if (buffer[i] == (byte)'#')
                    {
                        Handle(pty, mount, frame.ToString());
                        frame.Clear();
                    }
                }
            }
        }

        private static void Handle(PseudoTerminal pty, SimulatedMount mount, string frame)
        {
            byte[] reply;
            try
            {
                reply = mount.Execute(frame);
            }
            catch (Exception e)
            {
                // A command the simulator cannot handle gets no reply rather than ending it.
                Console.Error.WriteLine("MountSim: {0}: {1}", frame.Trim(), e.Message);
                return;
            }
            if (reply != null)
            {
                pty.Write(reply);
            }
            if (_log)
            {
                string shown = reply == null ? "-" : frame.Trim() == "@ST#" ? BitConverter.ToString(reply).Replace('-', ' ') : Encoding.ASCII.GetString(reply);
                Log(frame, shown);
            }
        }

        private static void Log(string frame, string reply)
        {
            if (_log)
            {
                Console.Error.WriteLine("{0,9:0.000} {1} -> {2}", (DateTime.UtcNow - _started).TotalSeconds, frame.Trim(), reply);
            }
        }

        private static string Value(string[] args, int i)
        {
            if (i >= args.Length)
            {
                throw new FormatException(args[i - 1] + " needs a value");
            }
            return args[i];
        }

        private static int Milliseconds(string[] args, int i)
        {
            return int.Parse(Value(args, i), CultureInfo.InvariantCulture);
        }
    }
}
