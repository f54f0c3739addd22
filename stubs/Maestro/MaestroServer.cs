// Stand-in for the Maestro program and the field rotator it drives, so that the driver can run:
// it listens where the driver connects, answers its packets and simulates a rotator from its own
// state. Start options: --motor-disabled, --interface-version <n>.
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using Maestro;
using Maestro.ASCOM_CommonMembers;
using SocketCom;

namespace MaestroStandIn
{
    public class MaestroServer
    {
        private const int StepsPerRev = 3600;
        private const double stepsPerSecond = 100;      // 10 degrees a second

        public bool MotorEnabled = true;
        public int InterfaceVersion = 1000000;
        public bool Polarity;
        public double PositionSteps;
        public double TargetSteps;
        private DateTime lastUpdate = DateTime.Now;
        private TcpListener listener;

        static int Main( string[] args )
        {
            MaestroServer server = new MaestroServer();
            for( int i = 0; i < args.Length; i++ )
            {
                if( args[i] == "--motor-disabled" )
                {
                    server.MotorEnabled = false;
                }
                else if( args[i] == "--interface-version" && i + 1 < args.Length )
                {
                    server.InterfaceVersion = int.Parse( args[++i] );
                }
                else
                {
                    Console.Error.WriteLine( "usage: MaestroStandIn.exe [--motor-disabled] [--interface-version <n>]" );
                    return 1;
                }
            }
            server.Start();
            Console.WriteLine( "Maestro stand-in listening on " + server.listener.LocalEndpoint );
            Thread.Sleep( Timeout.Infinite );
            return 0;
        }

        public void Start()
        {
            listener = new TcpListener( SocketUtil.GetLocalIP_Address(), CommonMembers.MaestroPort );
            listener.Start();
            new Thread( Serve ) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        // One connection after another, until the listener stops.
        private void Serve()
        {
            while( true )
            {
                Socket socket;
                try
                {
                    socket = listener.AcceptSocket();
                }
                catch( Exception )
                {
                    return;
                }
                using( socket )
                {
                    try
                    {
                        while( true )
                        {
                            ushort length, seq;
                            byte[] packet = SocketUtil.GetPacketAndParseHeader( socket, out length, out seq, EnumDevices.Rotator );
                            byte[] reply;
                            try
                            {
                                reply = Answer( packet, seq );
                            }
                            catch( Exception ex )
                            {
                                reply = Nack( ex.Message, seq );
                            }
                            SocketUtil.SocketSend( socket, reply );
                        }
                    }
                    catch( Exception )
                    {
                        // The driver disconnected or sent a bad packet: wait for the next connection.
                    }
                }
            }
        }

        private byte[] Answer( byte[] packet, ushort seq )
        {
            Update();
            if( packet[3] == (byte)PacketTypes.QueryPacket )
            {
                byte[] value = Query( (StatusType)packet[0x13], BitConverter.ToUInt16( packet, 0x14 ) );
                byte[] reply = Reply( PacketTypes.QueryPacket, seq, 18 + value.Length );
                value.CopyTo( reply, 18 );
                return reply;
            }
            if( packet[3] != (byte)PacketTypes.CommandPacket )
            {
                throw new ArgumentException( "Unknown packet type " + packet[3] );
            }
            Command( Encoding.UTF8.GetString( packet, 19, Array.IndexOf( packet, (byte)0, 19 ) - 19 ) );
            byte[] ack = Reply( PacketTypes.CommandPacket, seq, 19 );
            ack[18] = 143;
            return ack;
        }

        private byte[] Query( StatusType type, ushort id )
        {
            switch( type )
            {
                case StatusType.ST_int:
                    switch( (EnumRotatorStatusID_int)id )
                    {
                        case EnumRotatorStatusID_int.SocketServerInterfaceVersion:
                            return BitConverter.GetBytes( InterfaceVersion );
                        case EnumRotatorStatusID_int.MoveMode:
                            return BitConverter.GetBytes( PositionSteps != TargetSteps ? 1 : 0 );
                        case EnumRotatorStatusID_int.StepsPerRev:
                            return BitConverter.GetBytes( StepsPerRev );
                    }
                    break;
                case StatusType.ST_bool:
                    switch( (EnumRotatorStatusID_bool)id )
                    {
                        case EnumRotatorStatusID_bool.Polarity:
                            return BitConverter.GetBytes( Polarity );
                        case EnumRotatorStatusID_bool.MotorEnabled:
                            return BitConverter.GetBytes( MotorEnabled );
                    }
                    break;
                case StatusType.ST_double:
                    if( id == (ushort)EnumRotatorStatusID_double.PositionAngle )
                    {
                        return BitConverter.GetBytes( PositionSteps * 360.0 / StepsPerRev );
                    }
                    break;
            }
            throw new ArgumentException( "Unknown status ID " + id + " of type " + type );
        }

        private void Command( string command )
        {
            Console.WriteLine( "command: " + command );
            if( command == "ZXxx" )
            {
                TargetSteps = PositionSteps;
            }
            else if( command == "ZSrpPositive" || command == "ZSrpNegative" )
            {
                Polarity = command == "ZSrpPositive";
            }
            else if( command.StartsWith( "ZRgo" ) )
            {
                TargetSteps = Convert.ToInt32( command.Substring( 4 ), 16 );
            }
            else if( command.StartsWith( "ZScp" ) )
            {
                PositionSteps = TargetSteps = Convert.ToInt32( command.Substring( 4 ), 16 );
            }
            else
            {
                throw new ArgumentException( "Unknown command " + command );
            }
        }

        // Moves the position toward the target at the fixed rate for the time since the last packet.
        private void Update()
        {
            DateTime now = DateTime.Now;
            double step = ( now - lastUpdate ).TotalSeconds * stepsPerSecond;
            double distance = TargetSteps - PositionSteps;
            lastUpdate = now;
            PositionSteps = Math.Abs( distance ) <= step ? TargetSteps : PositionSteps + Math.Sign( distance ) * step;
        }

        private static byte[] Reply( PacketTypes type, ushort seq, int length )
        {
            byte[] reply = SocketUtil.BuildPacketAndInitHeader( (ushort)length, type, 0, seq, EnumDevices.Rotator );
            reply[17] = 204;
            return reply;
        }

        // A NACK carries its NUL-terminated text from offset 15.
        private static byte[] Nack( string text, ushort seq )
        {
            byte[] bytes = Encoding.UTF8.GetBytes( text );
            byte[] nack = SocketUtil.BuildPacketAndInitHeader( (ushort)( 16 + bytes.Length ), (PacketTypes)99, 0, seq, EnumDevices.Rotator );
            bytes.CopyTo( nack, 15 );
            return nack;
        }
    }
}
