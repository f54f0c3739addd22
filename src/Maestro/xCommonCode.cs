using ASCOM;
using System;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;

using SocketCom;

namespace Maestro
{
    /// <summary>
    /// The device a packet is for, byte 12 of each packet.
    /// </summary>
    public enum EnumDevices : byte
    {
        Rotator
    }
}

namespace Maestro.ASCOM_CommonMembers
{
    /// <summary>
    /// Connect, disconnect and command traffic to Maestro through the SocketClient that the driver
    /// hands in with InitCommon.
    /// </summary>
    internal static class CommonMembers
    {
        /// <summary>
        /// The TCP port that Maestro listens on, on this machine.
        /// </summary>
        internal const int MaestroPort = 10006;

        private const int nackHResult = -1879004641;

        private static SocketClient socketClient;
        private static EnumDevices device;

        internal static bool IsConnected { get; private set; }

        internal static void InitCommon( SocketClient client, EnumDevices hardwareDevice )
        {
            socketClient = client;
            device = hardwareDevice;
        }

        internal static void CommonConnectedSet( bool value )
        {
            if( value == IsConnected )
            {
                return;
            }
            if( value )
            {
                try
                {
                    socketClient.CreateSocketEndPoint( MaestroPort, SocketUtil.GetLocalIP_Address() );
                    socketClient.CreateAndConnectToSenderSocket( device );
                }
                catch( SocketException ex )
                {
                    throw new NotConnectedException( "Maestro could not be reached on port " + MaestroPort + ": " + ex.Message );
                }
                IsConnected = true;
            }
            else
            {
                IsConnected = false;
                socketClient.DisconnectAndCloseSenderSocket();
            }
        }

        /// <summary>
        /// Sends a command with no payload and returns Maestro's reply.
        /// </summary>
        internal static string SendATCL_Command( string command )
        {
            string reply;
            if( socketClient.SubmitATCL_Command( command, null, out reply ) == 168 )
            {
                throw new DriverException( "Command is longer than 49 bytes, not sent: " + command );
            }
            return reply;
        }

        internal static string CommonCommandString( string command )
        {
            try
            {
                return SendATCL_Command( command );
            }
            catch( Exception ex )
            {
                SocketsExceptionHandler( ex, "CommandString" );
                return null;
            }
        }

        /// <summary>
        /// Always throws: an ASCOM exception as it is, anything else as a DriverException that names where it happened.
        /// </summary>
        internal static void SocketsExceptionHandler( Exception ex, string where )
        {
            if( ex is DriverException )
            {
                ExceptionDispatchInfo.Capture( ex ).Throw();
            }
            if( ex is SocketComException )
            {
                string message = where + ": socket error 0x" + ex.HResult.ToString( "X8" );
                if( ex.HResult == nackHResult )
                {
                    message += ", Maestro refused: " + socketClient.NACK_Message;
                }
                throw new DriverException( message, ex );
            }
            throw new DriverException( where + ": " + ex.Message, ex );
        }
    }
}
