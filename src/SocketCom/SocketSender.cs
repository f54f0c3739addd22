/*
 * Talks to a socket server over TCP in a small binary packet protocol. SocketClient builds each
 * request with SocketUtil.BuildPacketAndInitHeader; SocketUtil.SocketSend stamps a checksum and
 * sends it, and SocketUtil.GetPacketAndParseHeader reads and checks one reply. Typed status
 * queries go through queryPacketHandler and text commands through SubmitATCL_Command; both take a
 * 16-bit sequence number and send and receive under one static lock, then reject NACKs, mismatched
 * sequence numbers, wrong packet types and malformed payloads with SocketComException.
 * CreateSocketEndPoint must run before CreateAndConnectToSenderSocket, and that before any query
 * or command.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SocketCom
{
	/// <summary>
	/// Summary description for SocketSender.
	/// </summary>
	internal class SocketClient
	{
		/// <summary>
		/// Null until CreateAndConnectToSenderSocket runs; every send and receive uses it.
		/// </summary>
		public Socket ClientSender;
		/// <summary>
		/// Text of the most recent NACK, set just before the exception is thrown and left as is
		/// afterwards.
		/// </summary>
		public string NACK_Message;
		private IPAddress ipAddress;
		private IPEndPoint networkEndPoint;
		/// <summary>
		/// Written at offset 0x0c of each request; byte 12 of each reply must match it.
		/// </summary>
		private Maestro.EnumDevices hardwareDevice;
		/// <summary>
		/// Shared by query and command packets, one number per packet, taken under _lockObject. The
		/// ushort wraps from 65535 to 0 in the default unchecked context.
		/// </summary>
		private ushort _ATCP_SequenceNum;
		public Maestro.EnumDevices HardwareDevice
		{
			get { return hardwareDevice; }
		}

        /// <summary>
        /// Static, so every SocketClient in the process shares it: it guards the sequence counter
        /// and keeps each send paired with its receive.
        /// </summary>
        static readonly object _lockObject = new object();

        /// <summary>
        /// Only stores the address and port; nothing touches the network until the connect call.
        /// </summary>
        public void CreateSocketEndPoint(int port, IPAddress _ipAddress)
        {
            ipAddress = _ipAddress;
            networkEndPoint = new IPEndPoint(ipAddress, port);
        }

        public void CreateAndConnectToSenderSocket(Maestro.EnumDevices _hardwareDevice)
        {
            hardwareDevice = _hardwareDevice;
            // The socket's address family comes from the stored address, so CreateSocketEndPoint
            // must run first; with the 1000 ms timeouts a reply slower than one second makes
            // Receive throw a SocketException.
            ClientSender = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            ClientSender.ReceiveTimeout = 1000;
            ClientSender.SendTimeout = 1000;
            ClientSender.Connect(networkEndPoint);
        }

        public void DisconnectAndCloseSenderSocket()
        {
            // ClientSender is null until the first connect, so calling this before then does
            // nothing. A socket whose connect failed is closed without a shutdown.
            if (ClientSender != null)
            {
                if (ClientSender.Connected)
                {
                    ClientSender.Shutdown(SocketShutdown.Both);
                }
                ClientSender.Close();
            }
        }

        /// <summary>
        /// Copied into bytes 6 to 9 of every outgoing header.
        /// </summary>
        public uint serverPasscode { get; set; }

        /// <summary>
        /// Each overload only casts the enum to ushort, so the numeric enum value is the status ID
        /// sent on the wire.
        /// </summary>
        public int QueryStatus_int(EnumTelescopeStatusID_int status_ID)
        {
            return CommonQueryStatus_int((ushort)status_ID);
        }

        public int QueryStatus_int(EnumDomeStatusID_int status_ID)
        {
            return CommonQueryStatus_int((ushort)status_ID);
        }

        public int QueryStatus_int(EnumFocuserStatusID_int status_ID)
        {
            return CommonQueryStatus_int((ushort)status_ID);
        }

        public int QueryStatus_int(EnumRotatorStatusID_int status_ID)
        {
            return CommonQueryStatus_int((ushort)status_ID);
        }

        public int CommonQueryStatus_int(ushort status_ID)
        {
            Byte[] Result = queryPacketHandler(StatusType.ST_int, status_ID);
            // The 4-byte payload is read by BitConverter in host byte order.
            return BitConverter.ToInt32(Result, 0);
        }

        public bool QueryStatus_bool(EnumTelescopeStatusID_bool status_ID)
        {
            return CommonQueryStatus_bool((ushort)status_ID);
        }

        public bool QueryStatus_bool(EnumDomeStatusID_bool status_ID)
        {
            return CommonQueryStatus_bool((ushort)status_ID);
        }

        public bool QueryStatus_bool(EnumFocuserStatusID_bool status_ID)
        {
            return CommonQueryStatus_bool((ushort)status_ID);
        }

        public bool QueryStatus_bool(EnumRotatorStatusID_bool status_ID)
        {
            return CommonQueryStatus_bool((ushort)status_ID);
        }

        public bool CommonQueryStatus_bool(ushort status_ID)
        {
            Byte[] Result = queryPacketHandler(StatusType.ST_bool, status_ID);
            // Any nonzero payload byte reads as true.
            return BitConverter.ToBoolean(Result, 0);
        }

        public string QueryStatus_string(EnumTelescopeStatusID_string status_ID)
        {
            return CommonQueryStatus_string((ushort)status_ID);
        }

        public string CommonQueryStatus_string(ushort status_ID)
        {
            byte[] Result = queryPacketHandler(StatusType.ST_string, status_ID);
            // The whole payload is decoded; queryPacketHandler only insists that it is not empty.
            return System.Text.Encoding.UTF8.GetString(Result);
        }

        public double QueryStatus_double(EnumTelescopeStatusID_double status_ID)
        {
            return CommonQueryStatus_double((ushort)status_ID);
        }

        public double QueryStatus_double(EnumDomeStatusID_double status_ID)
        {
            return CommonQueryStatus_double((ushort)status_ID);
        }

        public double QueryStatus_double(EnumFocuserStatusID_double status_ID)
        {
            return CommonQueryStatus_double((ushort)status_ID);
        }

        public double QueryStatus_double(EnumRotatorStatusID_double status_ID)
        {
            return CommonQueryStatus_double((ushort)status_ID);
        }

        public double CommonQueryStatus_double(ushort status_ID)
        {
            Byte[] Result = queryPacketHandler(StatusType.ST_double, status_ID);
            return BitConverter.ToDouble(Result, 0);
        }

        public byte SubmitATCL_Command(string command, Byte[] payload, out string reply)
        {
            /**** build the messages ****/
            // create all the necessary data
            reply = string.Empty;                                   // set reply to a blank string first..

            ushort arg_payload_len;
            // A null payload is treated like an empty one, giving a 71-byte packet; a 10-byte
            // payload gives 81.
            if(payload == null)
            {
                arg_payload_len = 0;
            }
            else
            {
                arg_payload_len = (ushort)payload.Length;
            }

            // Layout: command text starts at offset 19, the payload length is at 0x45 (69), and
            // the payload starts at 71. Offsets 19..68 hold 49 UTF-8 bytes plus NUL.
            ushort msg_len = (ushort)(71 + arg_payload_len);    // fixed command packet part + argument payload = variable command length..

            ushort seq_num;
            lock (_lockObject)
            {
                // Post-increment: the packet uses the current number; after 65535 the next one is
                // 0.
                seq_num = _ATCP_SequenceNum++;
            }
            ushort resp_seq_num;
            // The header is built before the length check below, so a rejected command still uses
            // up a sequence number.
            Byte[] output_packet = SocketUtil.BuildPacketAndInitHeader(msg_len, PacketTypes.CommandPacket, serverPasscode, seq_num, hardwareDevice);

            // build the rest of the output_packet (data)
            if(Encoding.UTF8.GetByteCount(command) > 49)    // need a space for a NUL termination character
            {
                // Nothing is sent and reply stays empty: a 49-byte command fits with its NUL at
                // offset 68, while a 50-byte one returns 168. Non-ASCII characters count by UTF-8
                // bytes.
                return 168;
            }

            byte[] cmd_bytes = Encoding.UTF8.GetBytes(command);
            cmd_bytes.CopyTo(output_packet, 19);

            // The remaining bytes up to offset 68 are already zero from the new array.
            output_packet[19 + cmd_bytes.Length] = 0x00;           // NUL terminate the command string

            byte[] payloadLengthBytes = BitConverter.GetBytes(arg_payload_len);
            // Two bytes at offsets 69 and 70, in host byte order.
            payloadLengthBytes.CopyTo(output_packet, 0x45);                   // more data fields

            if (arg_payload_len != 0)   // then copy the payload bytes..
            {
                payload.CopyTo(output_packet, 71);
            }

            /**** send the message to the passcode protected receiver task (via it's listening port socket) ****/
            Byte[] input_packet;
            lock (_lockObject)
            {
                // Send and receive share one lock, so a second thread cannot read this request's
                // reply.
                SocketUtil.SocketSend(ClientSender, output_packet);

                // get the receiver status response ( protected by same lock as sending process)
                input_packet = SocketUtil.GetPacketAndParseHeader(ClientSender, out msg_len,
                                                                  out resp_seq_num, hardwareDevice);
            }

            // A NACK is checked before the sequence and type tests, so it raises its own code and
            // fills NACK_Message.
            checkForNACK(input_packet);

            // Protocol mismatch errors..
            if (resp_seq_num != seq_num)
            {
                throw new SocketComException(-1879004652);
            }

            // The reply must echo the request's packet type, and byte 17 must hold 204.
            if (input_packet[3] != (byte)PacketTypes.CommandPacket)
            {
                throw new SocketComException(-1879004643);
            }

            if (input_packet[17] != 204)
            {
                throw new SocketComException(-1879004651);
            }

            byte  ATCL_status  = input_packet[18];

             // Status 59 carries NUL-terminated text from offset 19: with msg_len 25, bytes 19 to
             // 23 are the reply and byte 24 must be 0. Statuses 143 and 165 give an empty reply;
             // any other status throws.
             if (ATCL_status == 59)
             {
                 // the reply must be NUL terminated..
                 if (input_packet[msg_len - 1] != 0x00)
                 {
                     throw new SocketComException(-1879004650);
                 }
                 reply = Encoding.UTF8.GetString(input_packet, 19,
                                                 msg_len - 19 - 1);
             }
             else if (ATCL_status == 143 || ATCL_status == 165)
             {
                 reply = "";
             }
             else
             {
                 throw new SocketComException(-1879004642);
             }


            // Every reply character must be printable ASCII from 0x20 to 0x7E; a tab or any
            // non-ASCII letter throws, while an empty reply passes.
            foreach (char replyCharacter in reply)
            {
                if(replyCharacter < 0x20 || replyCharacter > 0x7e)
                {
                    throw new SocketComException(-1879004649);
                }
            }
            // The status byte is returned so the caller can tell 59, 143 and 165 apart.
            return ATCL_status;
        }

        Byte[] queryPacketHandler(StatusType status_type, ushort status_ID)
        {
            // build the query request packet
            ushort seq_num;
            ushort packet_len;
            ushort resp_seqid;
            Byte[] output_packet;
            Byte[] input_packet;
            int payload_len;
            Byte[] payload;

            lock (_lockObject)
            {
                seq_num = _ATCP_SequenceNum++;
            }

            // A query is 22 bytes: the 19-byte header, the status type at 0x13 and the two-byte
            // status ID at 0x14 and 0x15.
            output_packet = SocketUtil.BuildPacketAndInitHeader(22, PacketTypes.QueryPacket, serverPasscode, seq_num, hardwareDevice);

            output_packet[0x13] = (byte) status_type;
            BitConverter.GetBytes(status_ID).CopyTo(output_packet, 0x14);

            lock (_lockObject)
            {
                SocketUtil.SocketSend(ClientSender, output_packet);
                input_packet = SocketUtil.GetPacketAndParseHeader(ClientSender, out packet_len,
                                                                  out resp_seqid, hardwareDevice);
            }

            checkForNACK(input_packet);

            // verify request/response sequence numbers
            if (resp_seqid != seq_num)
            {
                throw new SocketComException(-1879004652);
            }
            if (input_packet[3] != (byte)PacketTypes.QueryPacket)
            {
                throw new SocketComException(-1879004648);
            }
            if (input_packet[17] != 204)
            {
                throw new SocketComException(-1879004651);
            }

            // Reply payload starts at offset 18; an int reply of 22 bytes leaves 4 payload bytes.
            payload_len = packet_len - 18;
            // Payload size must match the requested type: 4 bytes for int, 1 for bool, 8 for
            // double, and at least 1 for string.
            switch (status_type)
            {
                case StatusType.ST_int:
                    if (payload_len != 4)
                    {
                        throw new SocketComException(-1879004647);
                    }
                    break;
                case StatusType.ST_bool:
                    if (payload_len != 1)
                    {
                        throw new SocketComException(-1879004646);
                    }
                    break;
                case StatusType.ST_string:
                    if (payload_len == 0)
                    {
                        throw new SocketComException(-1879004645);
                    }
                    break;
                case StatusType.ST_double:
                    if (payload_len != 8)
                    {
                        throw new SocketComException(-1879004644);
                    }
                    break;
                default:
                    break;
            }

            // The payload is copied out so callers get only the value bytes.
            payload = new Byte[payload_len];
            Array.Copy(input_packet, 18, payload, 0, payload_len);
            return payload;
        }

        void checkForNACK(byte[] input_packet)
        {
            // Byte 3 of 99 marks a NACK; its message runs from offset 15 up to the first zero
            // byte, and the method always throws after saving it.
            if (input_packet[3] == 99)       // NACK response
            {
                int ch_ptr = 15;
                int str_len = 0;

                while (input_packet[ch_ptr] != 0x00)
                {
                    ch_ptr++;
                    str_len++;
                }

                // save NACK_Message for throw..
                NACK_Message = Encoding.UTF8.GetString(input_packet, 15, str_len);

                throw new SocketComException(-1879004641);

            }
        }
    }

    #region classes and enums
    public static class SocketUtil
    {
        /// <summary>
        /// Use GetHostEntry to locate the IP address of the local host.
        /// </summary>
        /// <returns> ip_Address </returns>
        public static IPAddress GetLocalIP_Address()
        {
            // Takes the first address the resolver lists for localhost, so whether it is IPv4 or
            // IPv6 depends on that list's order.
            return Dns.GetHostEntry("localhost").AddressList[0];
        }

        /// <summary>
        /// Creates a packet buffer of the given length and fills in its header.
        /// </summary>
        /// <returns> packet_buffer as Byte array</returns>
        public  static Byte[] BuildPacketAndInitHeader(UInt16 length, PacketTypes type, uint passcode,
                                                       ushort seq_num, Maestro.EnumDevices device)
        {

            // create buffer
            Byte[] output_pkt_buf = new Byte[length];

            // Bytes 0 and 1 hold the bitwise complement of the length: 22 (0x0016) is stored as
            // 0xFFE9. Bytes 4 and 5 stay zero until SocketSend writes the checksum.
            BitConverter.GetBytes((ushort)~length).CopyTo(output_pkt_buf, 0x00);
            // Byte 2 is fixed at 3, and GetPacketAndParseHeader rejects replies without it.
            output_pkt_buf[0x02] = 3;
            output_pkt_buf[0x03] = (Byte)type;
            BitConverter.GetBytes(passcode).CopyTo(output_pkt_buf, 0x06);
            BitConverter.GetBytes(seq_num).CopyTo(output_pkt_buf, 0x0a);
            output_pkt_buf[0x0c] = (Byte)device;

            return output_pkt_buf;
        }

        static public Byte[] GetPacketAndParseHeader(Socket receive_socket,
                                              out UInt16 packet_len, out UInt16 seq_num,
                                              Maestro.EnumDevices expected_device)
        {
            // receive packet
            Byte[] input_packet = new Byte[512];

            // One Receive call must deliver the whole reply, at most 512 bytes; a reply split
            // across reads fails the length comparison below.
            packet_len = (UInt16)receive_socket.Receive(input_packet);

            // Zero bytes means the server closed the connection.
            if (packet_len == 0)
            {
                throw new SocketComException(-1879004670);
            }

            if (input_packet[2] != 3)
            {
                throw new SocketComException(-1879004668);
            }

            // parse header
            ushort reported_packet_len;
            try
            {
                reported_packet_len = (UInt16)~(BitConverter.ToUInt16(input_packet, 0));
            }
            catch (Exception)
            {
                throw new SocketComException(-1879004667);
            }

            // The count actually received must equal the complement-decoded length in the header.
            if (packet_len != reported_packet_len)
            {
                throw new SocketComException(-1879004667);
            }

            // At least 19 bytes, offsets 0 to 18.
            if ( packet_len < 19)
            {
                throw new SocketComException(-1879004666);
            }

            // Summed over the whole 512-byte buffer; bytes past the received length are still zero
            // from allocation, so they add nothing.
            ushort calculated_checksum = packetChecksum(input_packet);

            ushort received_checksum;
            try
            {
                received_checksum = BitConverter.ToUInt16(input_packet, 4);
            }
            catch (Exception)
            {
                throw new SocketComException(-1879004665);
            }

            if (calculated_checksum != received_checksum)
            {
                throw new SocketComException(-1879004665);
            }

            seq_num = BitConverter.ToUInt16(input_packet, 10);

            if (input_packet[12] != (byte)expected_device)
            {
                throw new SocketComException(-1879004663);
            }

            // Trimmed to the reported length, so packet_len and the array length agree for the
            // callers.
            byte[] results_packet = new byte[reported_packet_len];
            Array.Copy(input_packet, results_packet, reported_packet_len);
            return results_packet;
        }

        static public void SocketSend(Socket sender_socket, Byte[] output_packet)
        {
            // Writes the checksum into bytes 4 and 5 of the caller's array; those bytes are
            // outside the sum, so filling them does not change it.
            BitConverter.GetBytes(packetChecksum(output_packet)).CopyTo(output_packet, 4);
            // A partial send throws instead of retrying.
            if (sender_socket.Send(output_packet) != output_packet.Length)
            {
                throw new SocketComException(-1879004671);
            }
        }

        /// <summary>
        /// 16-bit sum of every byte except offsets 4 and 5, wrapping modulo 65536; e.g. header
        /// bytes E9 FF 03 3E alone add up to 0x0229.
        /// </summary>
        static public UInt16 packetChecksum(Byte[] packet)
        {
            ushort result = 0x0000;
            int i;
            for (i = 0; i < 4; ++i)
            {
                result += packet[i];
            }
            for (i = 6; i < packet.Length; ++i)
            {
                result += packet[i];
            }
            return result;
        }

#region ASCOM ATCL_Command conversion utility methods
        /// <summary>
        /// Used to convert a numeric value to a 32 bit hexadecimal string that is part of some ATCL_Commands
        /// </summary>
        public static string ConvertNumToATCL_Hex(int num)
        {
            // Always eight uppercase hex digits after 0x: 500 gives "0x000001F4" and -1 gives
            // "0xFFFFFFFF".
            return "0x" + num.ToString("X8");
        }

#endregion

    }

    public class SocketComException : Exception
    {
        public SocketComException(int socket_HResult)
        {
            // The error code travels only in HResult; no message text is set.
            HResult = socket_HResult;
        }
    }

    /// <summary>
    /// The type of a queried status value, sent at 0x13 of a query packet.
    /// </summary>
    public enum StatusType : byte
    {
        /// <summary>
        /// Values 0 to 3, written as a single byte at offset 0x13 of a query.
        /// </summary>
        ST_int,
        ST_bool,
        ST_string,
        ST_double
    }

    /// <summary>
    /// Byte 3 of a packet. The server answers with the type it got; a NACK is 99.
    /// </summary>
    public enum PacketTypes : byte
    {
        QueryPacket = 62,
        CommandPacket = 64
    }

    /// <summary>
    /// Implicit values start at 0 and are the IDs sent to the server, so reordering or inserting
    /// members changes what is queried; the same holds for the other status enums.
    /// </summary>
    public enum EnumRotatorStatusID_int : ushort
    {
        SocketServerInterfaceVersion,
        MoveMode,
        StepsPerRev
    }

    public enum EnumRotatorStatusID_bool : ushort
    {
        Polarity,
        MotorEnabled
    }

    public enum EnumRotatorStatusID_double : ushort
    {
        PositionAngle
    }

    // The other devices' status IDs; this driver queries none of them.
    public enum EnumTelescopeStatusID_int : ushort { }
    public enum EnumTelescopeStatusID_bool : ushort { }
    public enum EnumTelescopeStatusID_string : ushort { }
    public enum EnumTelescopeStatusID_double : ushort { }
    public enum EnumDomeStatusID_int : ushort { }
    public enum EnumDomeStatusID_bool : ushort { }
    public enum EnumDomeStatusID_double : ushort { }
    public enum EnumFocuserStatusID_int : ushort { }
    public enum EnumFocuserStatusID_bool : ushort { }
    public enum EnumFocuserStatusID_double : ushort { }
    #endregion
}
