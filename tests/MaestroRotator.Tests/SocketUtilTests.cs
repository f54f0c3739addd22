/*
 * Tests SocketUtil's packet format directly: the 13-byte header layout, the 16-bit checksum, the
 * hex text of numbers, and a send and parse round trip over a local TCP connection in which an
 * altered packet is refused.
 */
using System.Linq;
using System.Net.Sockets;

using Maestro;
using SocketCom;
using Xunit;

namespace MaestroRotator.Tests
{
    public class SocketUtilTests
    {
        [Fact]
        public void HeaderHoldsComplementedLengthProtocolTypePasscodeSequenceAndDevice()
        {
            // The passcode and sequence are chosen with distinct bytes, so their byte order shows
            // in the result.
            byte[] packet = SocketUtil.BuildPacketAndInitHeader( 22, PacketTypes.QueryPacket, 0x01020304, 0x0506, EnumDevices.Rotator );

            // The length 22 is stored complemented, 0xFFE9, low byte first. The passcode is at
            // bytes 6 to 9 and the sequence at bytes 10 and 11, both low byte first, and the
            // device is at byte 12.
            Assert.Equal( new byte[] { 0xE9, 0xFF, 3, 62, 0, 0, 4, 3, 2, 1, 6, 5, (byte)EnumDevices.Rotator }, packet.Take( 13 ) );
            Assert.Equal( 22, packet.Length );
        }

        [Fact]
        public void ChecksumSkipsItsOwnFieldAndWrapsAt16Bits()
        {
            byte[] packet = Enumerable.Repeat( (byte)0xFF, 300 ).ToArray();

            // Two of the 300 bytes are the checksum's own field. 298 × 255 = 75990, which wraps to
            // 10454.
            Assert.Equal( 298 * 255 % 65536, SocketUtil.packetChecksum( packet ) );
        }

        [Fact]
        public void HexIsEightUppercaseDigits()
        {
            // 255 is written as 0x followed by eight uppercase hex digits, zero-padded.
            Assert.Equal( "0x000000FF", SocketUtil.ConvertNumToATCL_Hex( 255 ) );
        }

        [Fact]
        public void ReceivedPacketIsParsedAndABadChecksumRefused()
        {
            // Port 0 lets the system pick a free port, so this test never clashes with Maestro's
            // 10006.
            TcpListener listener = new TcpListener( SocketUtil.GetLocalIP_Address(), 0 );
            listener.Start();
            using( Socket sender = new Socket( listener.LocalEndpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp ) )
            {
                sender.Connect( listener.LocalEndpoint );
                using( Socket receiver = listener.AcceptSocket() )
                {
                    ushort length, seq;
                    SocketUtil.SocketSend( sender, SocketUtil.BuildPacketAndInitHeader( 19, PacketTypes.CommandPacket, 0, 7, EnumDevices.Rotator ) );
                    // The whole 19-byte packet is returned, header included, and the sequence
                    // comes back through the out parameter.
                    Assert.Equal( 19, SocketUtil.GetPacketAndParseHeader( receiver, out length, out seq, EnumDevices.Rotator ).Length );
                    Assert.Equal( 7, seq );

                    byte[] corrupt = SocketUtil.BuildPacketAndInitHeader( 19, PacketTypes.CommandPacket, 0, 8, EnumDevices.Rotator );
                    // This packet is sent raw with Socket.Send rather than through SocketSend, and
                    // byte 4 is set to 1.
                    corrupt[4] = 1;
                    sender.Send( corrupt );
                    SocketComException ex = Assert.Throws<SocketComException>( () => SocketUtil.GetPacketAndParseHeader( receiver, out length, out seq, EnumDevices.Rotator ) );
                    // The receiver refuses it with SocketComException, and the test checks for
                    // this exact HResult.
                    Assert.Equal( -1879004665, ex.HResult );
                }
            }
            listener.Stop();
        }
    }
}
