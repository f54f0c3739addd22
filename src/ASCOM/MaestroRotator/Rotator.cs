/*
 * Exposes a rotator through the ASCOM IRotatorV3 COM interface by forwarding calls to a socket
 * server. The constructor creates one SocketClient and hands it to CommonMembers, which handles
 * connecting, text commands and exception reporting, while this class reads typed status values
 * through the same client. MoveAbsolute and Sync turn degrees into controller steps and send them
 * as hex text commands. Deadlines held in tick fields keep IsMoving true, and make
 * MechanicalPosition report the synced angle, for dynamicStatusLatency milliseconds after a
 * command. Members that reach the device first check CommonMembers.IsConnected and throw
 * NotConnectedException when it is false.
 */
using ASCOM;
using ASCOM.DeviceInterface;
using ASCOM.Utilities;
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Net.Sockets;

using Maestro;
using Maestro.ASCOM_CommonMembers;
using SocketCom;

namespace ASCOM.MaestroRotator
{
    //
    // Your driver's DeviceID is ASCOM.MaestroRotator.Rotator
    //
    // The Guid attribute sets the CLSID for ASCOM.MaestroRotator.Rotator
    // The ClassInterface/None addribute prevents an empty interface called
    // _Maestro from being created and used as the [default] interface
    //

    [Guid( "22000a61-b952-4a12-8eef-de80ba82070d" )]
    [ClassInterface( ClassInterfaceType.None )]
    public class Rotator : IRotatorV3
    {
        // Driver ID and descriptive string that shows in the Chooser
        internal static string driverID = "ASCOM.MaestroRotator.Rotator";
        /// <summary>
        /// Besides the Chooser, this text is registered with the ASCOM Profile and built into
        /// DriverInfo.
        /// </summary>
        private static string driverDescription = "Northwind Optics rotator control via Maestro";

        private const string driverName        = "MaestroRotator";
        private const int    interfaceVersion  = 3;

        /// <summary>
        /// Shared message for every NotConnectedException thrown by this class.
        /// </summary>
        private const string notConnectedString = "Not connected to Maestro or Maestro is not connected to the rotator controller.";

        /// <summary>
        /// Set once in the constructor from the assembly's major and minor numbers; shown by
        /// SetupDialog and DriverInfo.
        /// </summary>
        private string driverVersion;           // our own local driver version string..

        /// <summary>
        /// The one client this driver uses; the same instance is passed to CommonMembers, so both
        /// sides work with one object.
        /// </summary>
        private SocketClient socketClient;

        //
        // Constructor - Must be public for COM registration!
        //
        public Rotator()
        {
            ReadProfile();      // Read device configuration from the ASCOM Profile store
            Version ver = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            driverVersion = String.Format( System.Globalization.CultureInfo.InvariantCulture, "{0}.{1}", ver.Major, ver.Minor );
            socketClient = new SocketCom.SocketClient();
            // socketClient must exist before this call, which receives it together with the device
            // kind Rotator.
            CommonMembers.InitCommon( socketClient, EnumDevices.Rotator );
        }

        //
        // PUBLIC COM INTERFACE IRotator IMPLEMENTATION
        //

        public void Dispose()
        {
            // Disconnects only when a connection is up; nothing else is released here.
            if( CommonMembers.IsConnected )
            {
                Connected = false;
            }
        }

        // uses the xCommonCode.cs/xCommonMembers class..
        // but also contains a small custom block below to check the SocketServerInterfaceVersion ..
        public bool Connected
        {
            get
            {
                return CommonMembers.IsConnected;
            }
            set
            {
                // The connect or disconnect itself happens in CommonConnectedSet; the version
                // check below follows only when a connection results.
                CommonMembers.CommonConnectedSet( value );
                if( CommonMembers.IsConnected )
                {
                    // The server's SocketServerInterfaceVersion must be at least
                    // minSocketServerInterfaceVersion (1000000); e.g. a server reporting 999999 is
                    // disconnected and a DriverException follows.
                    if( socketClient.QueryStatus_int( SocketCom.EnumRotatorStatusID_int.SocketServerInterfaceVersion )
                        < minSocketServerInterfaceVersion )
                    {
                        // Disconnects through this same setter before the exception is raised.
                        Connected = false;
                        throw new DriverException( "SocketServerInterfaceVersion is less than minSocketServerInterfaceVersion" );
                    }
                }
            }
        }

        public void SetupDialog()
        {
            // The form only displays the version; WriteProfile runs only when the dialog closes
            // with OK, which is what its single button returns.
            using( SetupDialogForm F = new SetupDialogForm( DriverVersion ) )
            {
                var result = F.ShowDialog();
                if( result == DialogResult.OK )
                {
                    WriteProfile(); // Persist device configuration values to the ASCOM Profile store
                }
            }
        }

        public string Action( string actionName, string actionParameters )
        {
            // Throws whether or not a connection is up; CommandBlind and CommandBool behave the
            // same way.
            throw new MethodNotImplementedException( "Action()" );
        }

        public void CommandBlind( string command, bool raw )
        {
            throw new MethodNotImplementedException( "CommandBlind()" );
        }

        public bool CommandBool( string command, bool raw )
        {
            throw new MethodNotImplementedException( "CommandBool()" );
        }

        public string CommandString( string command, bool raw )
        {
            if( !CommonMembers.IsConnected )
            {
                throw new NotConnectedException( notConnectedString );
            }

            // Only "BGdl" and "BSdl" are answered locally, without going to Maestro. Every other
            // command, including other 'B' commands and any shorter than four characters, falls
            // through to CommonCommandString.
            if( command.Length >= 4 && command[0] == 'B' )
            {
                switch( command.Substring( 0, 4 ))
                {
                    case "BGdl":
                        // Get DynamicStatusLatency
                        return dynamicStatusLatency.ToString();
                    case "BSdl":
                        // Set DynamicStatusLatency
                        int newValue;
                        // Values from 500 to 4999 are accepted: "BSdl2000" sets 2000 ms, while
                        // "BSdl5000", "BSdl300" or "BSdlx" leave the latency unchanged; either way
                        // the reply is empty.
                        if(    int.TryParse( command.Substring( 4 ), out newValue )
                            && newValue >= 500
                            && newValue < 5000 )
                        {
                            dynamicStatusLatency = newValue;
                        }
                        return string.Empty;
                }
            }

            return CommonMembers.CommonCommandString( command );
        }

        public string Description
        {
            get
            {
                return driverDescription;
            }
        }

        public string DriverInfo
        {
            get
            {
                return "ASCOM driver: " + driverDescription + " - v." + DriverVersion + ". Copyright Northwind Optics Ltd.";
            }
        }

        public string DriverVersion
        {
            get
            {
                return driverVersion;
            }
        }

        public short InterfaceVersion
        {
            // set by the driver wizard
            get
            {
                // Returns the constant 3, matching the IRotatorV3 interface this class implements.
                return Convert.ToInt16( interfaceVersion );
            }
        }

        public string Name
        {
            get
            {
                return driverName;
            }
        }

        public System.Collections.ArrayList SupportedActions
        {
            get
            {
                // A new empty list on each call: no custom actions are offered, and Action throws
                // for any name.
                return new System.Collections.ArrayList();
            }
        }

        public bool CanReverse
        {
            get
            {
                // Reversal is always supported, but the answer is still refused while
                // disconnected.
                if( !CommonMembers.IsConnected )
                {
                    throw new NotConnectedException( notConnectedString );
                }
                return true;
            }
        }

        /// <summary>
        ///  More than one method in this class may keep IsMoving=true for a short period of time after completion of mechanical movement.
        ///  IsMoving stays true for dynamicStatusLatency ms ( 1500ms by default ) after a move command and after the movement completes.
        /// </summary>
        public bool IsMoving
        {
            get
            {
                bool isMoving = false;
                if( !CommonMembers.IsConnected )
                {
                    // Disconnecting clears the remembered moving state, so a later connection does
                    // not begin with a stale moving-to-stopped transition.
                    isMovingWas = false;
                    throw new NotConnectedException( notConnectedString );
                }
                try
                {
                    // Ticks are 100 ns units; while the deadline set by MoveAbsolute or by the
                    // stop transition below lies ahead, true is returned without asking the
                    // server.
                    if( isMovingLatchTimeout > DateTime.Now.Ticks )
                    {
                        return true;
                    }
                    else
                    {
                        // A nonzero MoveMode is taken as moving, zero as stopped.
                        if( socketClient.QueryStatus_int( EnumRotatorStatusID_int.MoveMode ) != 0 )
                        {
                            isMoving = true;
                        }
                    }
                }
                catch( Exception ex )
                {
                    // After a query failure the moving history is dropped; if
                    // SocketsExceptionHandler returns, the method answers false without starting a
                    // latch.
                    isMovingWas = false;
                    CommonMembers.SocketsExceptionHandler( ex, "IsMoving" );
                }
                // On the first poll that sees the stop, a fresh latch begins and true is still
                // returned: with the default 1500 ms the deadline is now plus 15,000,000 ticks, so
                // IsMoving only reads false on polls after that.
                if( isMoving == false && isMovingWas == true )
                {
                    isMovingLatchTimeout = ( DateTime.Now.Ticks + ( dynamicStatusLatency * clockTicksPerMillisecond ) );
                    isMovingWas = false;
                    return true;
                }
                else
                {
                    // Records this poll's answer so the next poll can detect the moving-to-stopped
                    // transition.
                    isMovingWas = isMoving;
               }
               return isMoving;
            }
        }

        /// <summary>
        ///  The MechanicalPosition property returns rotator sensor values by ASCOM definition.
        /// </summary>
        public float MechanicalPosition
        {
            get
            {
                if( !CommonMembers.IsConnected )
                {
                    throw new NotConnectedException( notConnectedString );
                }
                try
                {
                    // For dynamicStatusLatency ms after Sync the synced angle is returned instead
                    // of the server's reading, e.g. Sync(45) makes this read 45 for 1500 ms.
                    if( positionSyncLatchTimeout > DateTime.Now.Ticks )
                    {
                        return positionSync;
                    }
                    // PositionAngle arrives as a double and is narrowed to float.
                    return (float)socketClient.QueryStatus_double( SocketCom.EnumRotatorStatusID_double.PositionAngle );
                }
                catch( Exception ex )
                {
                    CommonMembers.SocketsExceptionHandler( ex, "MechanicalPosition" );
                }
                // Reached only if SocketsExceptionHandler returns instead of throwing.
                return 0;
            }
        }

        /// <summary>
        /// Returns the rotator's current  position angle, in degrees.
        /// This property and Move()[and MoveAbsolute()] use same reference frame.
        /// </summary>
        public float Position
        {
            get
            {
                if( !CommonMembers.IsConnected )
                {
                    throw new NotConnectedException( notConnectedString );
                }
                try
                {
                    // Position is the same value as MechanicalPosition, including the post-Sync
                    // latch, so Move and MoveAbsolute share one frame with it.
                    return MechanicalPosition;
                }
                catch( Exception ex )
                {
                    CommonMembers.SocketsExceptionHandler( ex, "Position" );
                }
                return 0;
             }
        }

        public bool Reverse
        {
            get
            {
                if( !CommonMembers.IsConnected )
                {
                    throw new NotConnectedException( notConnectedString );
                }
                try
                {
                    // The Polarity flag read from the server is reported directly as the reverse
                    // state.
                    return socketClient.QueryStatus_bool( SocketCom.EnumRotatorStatusID_bool.Polarity );
                }
                catch( Exception ex )
                {
                    CommonMembers.SocketsExceptionHandler( ex, "Reverse/get" );
               }
                return false;
            }
            set
            {
                if( !CommonMembers.IsConnected )
                {
                    throw new NotConnectedException( notConnectedString );
                }
                try
                {
                    // Reversal is set by one of two text commands, while the getter reads the
                    // Polarity flag.
                    if( value == true )
                    {
                        CommonMembers.SendATCL_Command( "ZSrpPositive" );
                    }
                    else
                    {
                        CommonMembers.SendATCL_Command( "ZSrpNegative" );
                    }
                }
                catch( Exception ex )
                {
                    CommonMembers.SocketsExceptionHandler( ex, "Reverse/set" );
                }
            }
        }

        public float StepSize
        {
            get
            {
                throw new PropertyNotImplementedException( "StepSize" );
            }
        }

        /// <summary>
        /// Return the target position of the rotator
        /// </summary>
        public float TargetPosition
        {
            get
            {
                if( !CommonMembers.IsConnected )
                {
                    throw new NotConnectedException( notConnectedString );
                }
                try
                {
                    // The value last accepted by MoveAbsolute, held locally; it is the field
                    // default 0 until the first move, and Sync leaves it unchanged.
                    return PersistentTargetPosition;
                }
                catch( Exception ex )
                {
                    CommonMembers.SocketsExceptionHandler( ex, "TargetPosition" );
                }
                return 0;
            }
        }

        /// <summary>
        /// Immediately stops any rotator motion and causes IsMoving to become false.
        /// </summary>
        public void Halt()
        {
            if( !CommonMembers.IsConnected )
            {
                throw new NotConnectedException( notConnectedString );
            }
            try
            {
                // Stopping is a single text command sent through CommonMembers.
                CommonMembers.SendATCL_Command( "ZXxx" );     // stop the rotator
            }
            catch( Exception ex )
            {
                CommonMembers.SocketsExceptionHandler( ex, "Halt" );
            }
        }

        public void Move( float offset )
        {
            if( !CommonMembers.IsConnected )
            {
                throw new NotConnectedException( notConnectedString );
            }

            // This query sits outside the try block, so a socket failure here reaches the caller
            // directly rather than through SocketsExceptionHandler; the same holds in MoveAbsolute
            // and MoveMechanical.
            if( socketClient.QueryStatus_bool( SocketCom.EnumRotatorStatusID_bool.MotorEnabled ) == false )
            {
                throw new InvalidOperationException( "Move not allowed when motor drive in fault or disabled" );
            }

            // Offsets of exactly 360 or -360 are allowed and land back on the starting angle after
            // folding.
            if( offset > 360.0 || offset < -360.0 )
            {
                throw new InvalidValueException( "Move offset value was > 360.0 or < -360.0" );
            }

            // The sum can lie between -360 and 720, e.g. 350 + 20 = 370 or 10 - 30 = -20, before
            // range_360 folds it to 10 or 340.
            float absPos = ( Position + offset );

            absPos = range_360( absPos );

            try
            {
                MoveAbsolute( absPos );
             }
            catch( Exception ex )
            {
                CommonMembers.SocketsExceptionHandler( ex, "Move" );
            }
        }

        /// <summary>
        /// Folds an angle into 0..360 by whole turns; only values above 360 are reduced, so 360
        /// itself is kept and MoveAbsolute maps it to step 0. Examples: 370 gives 10, -20 gives
        /// 340, -360 gives 0.
        /// </summary>
        private float range_360( float val )
        {
            while( val > 360.0 )
            {
                val -= 360.0f;
            }

            while( val < 0.0f )
            {
                val += 360.0f;
            }

            return val;
        }

        public void MoveAbsolute( float position )
        {
            if( !CommonMembers.IsConnected )
            {
                throw new NotConnectedException( notConnectedString );
            }

            if( socketClient.QueryStatus_bool( SocketCom.EnumRotatorStatusID_bool.MotorEnabled ) == false )
            {
                throw new InvalidOperationException( "MoveAbsolute not allowed when motor drive in fault or disabled" );
            }

            if( position < 0.0f || position > 360.0f )
            {
                throw new InvalidValueException( "MoveAbsolute position value was > 360.0 or < 0.0" );
            }
            try
            {
                // Steps per revolution are fetched on every call, so a change on the server side
                // applies to the next move.
                int stepsPerRev = socketClient.QueryStatus_int( SocketCom.EnumRotatorStatusID_int.StepsPerRev );

                // Degrees to the nearest step: with 2000 steps per revolution, 90 degrees gives
                // 500 and 359.9 gives 1999.44, rounded to 1999.
                int stepsAngle = (int)Math.Round( ((position / 360.0f) * stepsPerRev) );

                // 360 degrees rounds to exactly stepsPerRev, which is folded to 0 so the step
                // value always stays below one full turn.
                if( stepsAngle >= stepsPerRev )
                {
                    stepsAngle = 0;
                }

                // With 500 steps the command is "ZRgo0x000001F4".
                CommonMembers.SendATCL_Command( "ZRgo" + SocketUtil.ConvertNumToATCL_Hex( stepsAngle ) );
                // Starts the IsMoving latch at the moment the command is sent, so polls right
                // after a move read true even before the server's MoveMode changes.
                isMovingLatchTimeout = ( DateTime.Now.Ticks + ( dynamicStatusLatency * clockTicksPerMillisecond ) );
                // Stored only after the command was sent; if sending throws, TargetPosition keeps
                // its earlier value.
                PersistentTargetPosition = position;
            }
            catch( Exception ex )
            {
                CommonMembers.SocketsExceptionHandler( ex, "Move" );
            }
        }

        public void MoveMechanical( float position )
        {
            if( !CommonMembers.IsConnected )
            {
                throw new NotConnectedException( notConnectedString );
            }

            if( socketClient.QueryStatus_bool( SocketCom.EnumRotatorStatusID_bool.MotorEnabled ) == false )
            {
                throw new InvalidOperationException( "MoveMechanical not allowed when motor drive in fault or disabled" );
            }

            if( position < 0.0f || position > 360.0f )
            {
                throw new InvalidValueException( "MoveMechanical position value was > 360.0 or < 0.0" );
            }

            try
            {
                // After its own checks this is the same move as MoveAbsolute, so the mechanical
                // and position frames coincide in this driver.
                MoveAbsolute( position );
            }
            catch( Exception ex )
            {
                CommonMembers.SocketsExceptionHandler( ex, "MoveMechanical" );
            }
        }

        /// <summary>
        ///  Sync() method description from ASCOM specification - Causes the rotator to sync to the position specified by the user.
        ///  A synchronization is a profile offset correction so there is no profile immediate change and IsMoving will be False after this method returns.
        ///  Calling the Sync() method does not change the current TargetPosition.
        /// </summary>
        public void Sync( float position )
        {
            if( !CommonMembers.IsConnected )
            {
                throw new NotConnectedException( notConnectedString );
            }

            if( position > 360.0 || position < 0.0 )
            {
                throw new InvalidValueException( "Sync position was > 360.0 or < 0.0" );
            }

            try
            {
                int stepsPerRev = socketClient.QueryStatus_int( SocketCom.EnumRotatorStatusID_int.StepsPerRev );

                // Same degree-to-step conversion and full-turn folding as MoveAbsolute.
                int stepsAngle = (int)Math.Round( ((position / 360.0f) * stepsPerRev) );

                if( stepsAngle >= stepsPerRev )
                {
                    stepsAngle = 0;
                }

                // The sync command carries the step count; no move latch is started, so IsMoving
                // is unaffected.
                CommonMembers.SendATCL_Command( "ZScp" + SocketUtil.ConvertNumToATCL_Hex( stepsAngle ) );
                positionSync = position;
                // MechanicalPosition and Position report positionSync until this deadline passes.
                positionSyncLatchTimeout = ( DateTime.Now.Ticks + ( dynamicStatusLatency * clockTicksPerMillisecond ) );
            }
            catch( Exception ex )
            {
                CommonMembers.SocketsExceptionHandler( ex, "Sync" );
            }
        }

        #region ASCOM Registration

        /// <summary>
        /// Adds or removes the driver ID under the Rotator device type in the ASCOM Profile.
        /// </summary>
        private static void RegUnregASCOM( bool bRegister )
        {
            using( var P = new ASCOM.Utilities.Profile() )
            {
                P.DeviceType = "Rotator";
                if( bRegister )
                {
                    P.Register( driverID, driverDescription );
                }
                else
                {
                    P.Unregister( driverID );
                }
            }
        }

        /// <summary>
        /// Invoked by COM registration of the assembly; registers the driver with ASCOM as well.
        /// </summary>
        [ComRegisterFunction]
        public static void RegisterASCOM( Type t )
        {
            RegUnregASCOM( true );
        }

        [ComUnregisterFunction]
        public static void UnregisterASCOM( Type t )
        {
            RegUnregASCOM( false );
        }

        #endregion

        #region xCommonMembers Region

        /// <summary>
        /// 10,000 ticks per millisecond, so the default 1500 ms latency becomes 15,000,000 ticks.
        /// </summary>
        const long clockTicksPerMillisecond = TimeSpan.TicksPerMillisecond;

        #region Private properties and methods only

        /// <summary>
        /// Lowest SocketServerInterfaceVersion the Connected setter accepts.
        /// </summary>
        private int minSocketServerInterfaceVersion = 1000000;

        // called in the driver class constructor..
        internal void ReadProfile()
        {
            // Opens the Profile under the Rotator device type; no values are read into this class.
            using( ASCOM.Utilities.Profile driverProfile = new ASCOM.Utilities.Profile() )
            {
                driverProfile.DeviceType = "Rotator";
            }
        }

        // called from SetupDialog()
        internal void WriteProfile()
        {
            using( ASCOM.Utilities.Profile driverProfile = new ASCOM.Utilities.Profile() )
            {
                driverProfile.DeviceType = "Rotator";
            }
        }
        #endregion

        #region IsMoving and Position & MechanicalPosition latch and local variables

        /// <summary>
        /// DateTime.Now.Ticks deadline before which IsMoving answers true without a query; set by
        /// MoveAbsolute and by the stop transition.
        /// </summary>
        private long isMovingLatchTimeout;
        /// <summary>
        /// IsMoving's answer from the previous poll, used to catch the moving-to-stopped
        /// transition.
        /// </summary>
        private bool isMovingWas;
        /// <summary>
        /// Deadline for reporting positionSync, set by Sync.
        /// </summary>
        private long positionSyncLatchTimeout;
        /// <summary>
        /// Angle passed to the last Sync.
        /// </summary>
        private float positionSync;
        /// <summary>
        /// Last angle accepted by MoveAbsolute, returned by TargetPosition.
        /// </summary>
        private float PersistentTargetPosition;

        /// <summary>
        /// Milliseconds for both latches; the BSdl command can change it to a value from 500 to
        /// 4999, and BGdl reads it.
        /// </summary>
        private int dynamicStatusLatency = 1500;

        #endregion

        #endregion
    }
}
