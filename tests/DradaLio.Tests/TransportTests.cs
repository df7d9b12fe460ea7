/*
 * Runs the SCPI transports against a local Sensor whose Start(0) call returns the port it listens
 * on. SensorFixture starts that sensor once for all tests in TransportTests and disposes it after
 * them. The TCP and VISA tests both request a trace block, read it with ReadBlock and decode it
 * with PowerWaveform.FromBuffer. The VISA test maps a USB resource name to the loopback port
 * through the IVI_VISA_RESOURCES variable. A session class whose first poll throws checks that a
 * timed-out status-byte poll is retried.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Calrira.PowerSensor;
using Ivi.Visa;
using SensorStandIn;
using Xunit;

namespace DradaLio.Tests
{
    public class SensorFixture : IDisposable
    {
        public readonly Sensor Sensor = new Sensor();
        public readonly int Port;

        public SensorFixture()
        {
            // Tests must connect to the port Start returns, not to the 0 passed in.
            Port = Sensor.Start(0);
        }

        public void Dispose() => Sensor.Dispose();
    }

    public class TransportTests : IClassFixture<SensorFixture>
    {
        private readonly int _port;

        public TransportTests(SensorFixture fixture)
        {
            _port = fixture.Port;
        }

        [Fact]
        public void TcpTransportReadsWaveformLongerThanOneReceive()
        {
            var socket = new SocketWrapper(new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp));
            socket.Connect(new[] { IPAddress.Loopback }, _port);
            using (var transport = new ScpiTcpIpRawSocketTransport(socket))
            {
                transport.Initialize();
                Assert.True(transport.IsSynchronized());
                transport.Write("SENSE:SWEep:DELay 0\n");
                transport.Write("SENSE:SWEep:TIME 0.0003\n");
                // The point count set here, at 4 bytes per point plus a 20-byte header, fixes the
                // block size asserted after ReadBlock.
                transport.Write("TRAC:TIME:POIN:MAX 3000\n");
                Assert.Equal("3000\n", transport.Query<string>("TRAC:TIME:POIN:MAX?\n"));

                transport.Write("TRAC:TIME?\n");
                byte[] payload = transport.ReadBlock();
                var waveform = PowerWaveform.FromBuffer(payload);

                // 12020 bytes: the block arrives over several 4096-byte reads.
                Assert.Equal(20 + 4 * 3000, payload.Length);
                Assert.Equal(3000u, waveform.NumberOfSamples);
                Assert.Equal(3000, waveform.Samples.Length);
                Assert.Equal(0f, waveform.FirstSampleTime);
                // The last sample time is expected to match the 0.0003 s sweep time set above,
                // compared to 6 decimal places.
                Assert.Equal(0.0003f, waveform.LastSampleTime, 6);
                Assert.InRange(waveform.Samples.Max(), 200f, 250f);
                Assert.Equal(0f, waveform.Samples.Last());
                // The terminator was consumed with the block, so replies still match commands.
                Assert.True(transport.IsSynchronized());
            }
        }

        [Fact]
        public void VisaTransportDrainsStaleReplyAndReadsWaveform()
        {
            const string resource = "USB0::0x1422::0x7100::1001::INSTR";
            // Maps the resource name to the local sensor's address and port, so Devices is
            // expected to list exactly this one resource.
            Environment.SetEnvironmentVariable("IVI_VISA_RESOURCES", $"{resource}=127.0.0.1:{_port}");
            Assert.Equal(new[] { resource }, ScpiVisaUsbtmcTransport.Devices());

            using (var transport = new ScpiVisaUsbtmcTransport(resource))
            {
                // A reply left unread, which Initialize must discard.
                transport.Write("SYST:IDEN:MOD?\n");
                transport.Initialize();
                Assert.Equal("1001\n", transport.Query<string>("SYST:IDEN:SN?\n"));

                transport.Write("TRAC:TIME:POIN:MAX 500\n");
                transport.Write("TRAC:TIME?\n");
                var waveform = PowerWaveform.FromBuffer(transport.ReadBlock());
                Assert.Equal(500u, waveform.NumberOfSamples);
                Assert.Equal(500, waveform.Samples.Length);
            }
        }

        /// <summary>
        /// A session whose first status-byte poll times out, as a slow device's does.
        /// </summary>
        private class SlowStatusByteSession : IMessageBasedSession
        {
            /// <summary>
            /// Counts ReadStatusByte calls: the call made while Polls is 0 throws
            /// IOTimeoutException, and every later call returns MessageAvailable.
            /// </summary>
            public int Polls;
            public string ResourceName => "USB0::0x1422::0x7100::1001::INSTR";
            public int TimeoutMilliseconds { get; set; } = 2000;
            public IMessageBasedRawIO RawIO => null;
            public void Dispose() { }

            public StatusByteFlags ReadStatusByte()
            {
                if (Polls++ == 0)
                    throw new IOTimeoutException();
                return StatusByteFlags.MessageAvailable;
            }
        }

        [Fact]
        public void VisaTransportRetriesTimedOutStatusBytePoll()
        {
            var session = new SlowStatusByteSession();
            var transport = new ScpiVisaUsbtmcTransport(session);
            // One timeout followed by one success gives Polls 2, and the timeout is expected to be
            // back at its 2000 ms starting value after the retry.
            Assert.Equal((short)StatusByteFlags.MessageAvailable, transport.ReadStatusByte());
            Assert.Equal(2, session.Polls);
            Assert.Equal(2000, session.TimeoutMilliseconds);
        }
    }
}
