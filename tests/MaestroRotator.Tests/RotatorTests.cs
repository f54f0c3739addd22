using System;
using System.Threading;
using System.Windows.Forms;

using ASCOM;
using ASCOM.MaestroRotator;
using MaestroStandIn;
using Microsoft.Win32;
using Xunit;

// One static connection and one port: the tests run one at a time.
[assembly: CollectionBehavior( DisableTestParallelization = true )]

namespace MaestroRotator.Tests
{
    /// <summary>
    /// The real Rotator against the Maestro stand-in, started for each test on the driver's port.
    /// </summary>
    public class RotatorTests : IDisposable
    {
        private readonly MaestroServer server = new MaestroServer();
        private readonly Rotator rotator = new Rotator();

        public RotatorTests()
        {
            // Start binds the fixed port 10006, so the previous test's Dispose must already have
            // stopped its listener, or the bind fails.
            server.Start();
        }

        public void Dispose()
        {
            rotator.Dispose();
            server.Stop();
        }

        // A short latency keeps the latch tests quick.
        private void Connect()
        {
            rotator.Connected = true;
            // 500 is the smallest latency that LatencyAcceptsOnly500To4999 shows the driver to
            // accept.
            rotator.CommandString( "BSdl500", false );
        }

        [Fact]
        public void RegisterAndUnregisterWithTheProfile()
        {
            // This is the path the Profile stub builds for DeviceType "Rotator" and this driver
            // ID, in the real current-user registry.
            const string key = @"Software\ASCOM\Rotator Drivers\ASCOM.MaestroRotator.Rotator";

            Rotator.RegisterASCOM( typeof( Rotator ) );
            using( RegistryKey registered = Registry.CurrentUser.OpenSubKey( key ) )
            {
                Assert.Equal( "Northwind Optics rotator control via Maestro", registered.GetValue( "" ) );
            }
            Rotator.UnregisterASCOM( typeof( Rotator ) );
            // OpenSubKey gives null for a missing key, so null shows the registration was removed.
            Assert.Null( Registry.CurrentUser.OpenSubKey( key ) );
        }

        [Fact]
        public void SetupDialogShowsTheDriverVersionAndClosesOnOk()
        {
            string shown = null;
            EventHandler clickOk = null;
            // The lambda refers to clickOk itself, which is why the variable is declared as null
            // first.
            clickOk = ( sender, e ) =>
            {
                // Application.Idle is raised by the Windows Forms message loop on this thread, so
                // this runs while SetupDialog's form is up. OpenForms looks the form up by its
                // Name.
                Form form = Application.OpenForms["SetupDialogForm"];
                if( form != null )
                {
                    // Unsubscribing before the click makes the handler act only once.
                    // Controls[name] searches only the form's direct children, so the label and
                    // the button must sit directly on the form.
                    Application.Idle -= clickOk;
                    shown = form.Controls["labelDriverVersion"].Text;
                    ( (Button)form.Controls["cmdOK"] ).PerformClick();
                }
            };
            Application.Idle += clickOk;

            rotator.SetupDialog();

            // shown stays null if the form never appeared, and the assertion then fails.
            Assert.Equal( "Driver version: " + rotator.DriverVersion, shown );
        }

        [Fact]
        public void ConnectDisconnectAndDispose()
        {
            rotator.Connected = true;
            Assert.True( rotator.Connected );
            rotator.Connected = false;
            Assert.False( rotator.Connected );

            rotator.Connected = true;
            // Dispose while connected must leave Connected false, with no explicit disconnect
            // first.
            rotator.Dispose();
            Assert.False( rotator.Connected );
        }

        [Fact]
        public void IdentifiesItselfAndRefusesWhatItDoesNotImplement()
        {
            // There is no Connect here: identity, the unimplemented members and StepSize all
            // answer without a connection.
            Assert.Equal( "Northwind Optics rotator control via Maestro", rotator.Description );
            Assert.Equal( "MaestroRotator", rotator.Name );
            Assert.Equal( 3, rotator.InterfaceVersion );
            Assert.Matches( @"^\d+\.\d+$", rotator.DriverVersion );
            Assert.Contains( "v." + rotator.DriverVersion, rotator.DriverInfo );
            Assert.Empty( rotator.SupportedActions );
            Assert.Throws<MethodNotImplementedException>( () => rotator.Action( "a", "" ) );
            Assert.Throws<MethodNotImplementedException>( () => rotator.CommandBlind( "a", false ) );
            Assert.Throws<MethodNotImplementedException>( () => rotator.CommandBool( "a", false ) );
            Assert.Throws<PropertyNotImplementedException>( () => rotator.StepSize );
        }

        [Fact]
        public void CommandStringKeepsTheLatencyAndPassesOtherCommandsToMaestro()
        {
            Connect();
            Assert.Equal( "500", rotator.CommandString( "BGdl", false ) );
            Assert.Equal( "", rotator.CommandString( "ZSrpPositive", false ) );
            Assert.True( server.Polarity );
        }

        [Fact]
        public void ReadsTheAngle()
        {
            // This is set before connecting, with target equal to position so nothing moves: 1234
            // steps × 360 / 3600 = 123.4 degrees.
            server.PositionSteps = server.TargetSteps = 1234;
            Connect();
            // The comparison is to 3 decimals because Position is a float.
            Assert.Equal( 123.4, rotator.Position, 3 );
            Assert.Equal( 123.4, rotator.MechanicalPosition, 3 );
        }

        [Fact]
        public void Turns()
        {
            Connect();
            // 2 degrees is 20 steps, about 0.2 s at 100 steps a second.
            rotator.MoveAbsolute( 2 );
            Assert.True( rotator.IsMoving );
            Assert.Equal( 2, rotator.TargetPosition );
            // This polls for up to 100 × 50 ms = 5 s, which covers the turn plus the 500 ms that
            // IsMoving stays true after it.
            for( int i = 0; i < 100 && rotator.IsMoving; i++ )
            {
                Thread.Sleep( 50 );
            }
            Assert.Equal( 2, rotator.Position, 3 );

            // From 2 degrees, −1.5 gives 0.5 degrees, which is 5 steps.
            rotator.Move( -1.5f );
            Assert.Equal( 5, server.TargetSteps );
            rotator.MoveMechanical( 1 );
            Assert.Equal( 10, server.TargetSteps );
        }

        [Fact]
        public void HaltStopsTheTurn()
        {
            Connect();
            // 90 degrees is 900 steps, 9 s at 10 degrees a second, so the turn is still running
            // when Halt comes.
            rotator.MoveAbsolute( 90 );
            Thread.Sleep( 300 );
            rotator.Halt();
            float halted = rotator.Position;
            Thread.Sleep( 300 );
            // About 3 degrees are expected after 300 ms. The range of 1 to 20 leaves slack for
            // timing.
            Assert.InRange( halted, 1, 20 );
            Assert.Equal( halted, rotator.Position );
        }

        [Fact]
        public void SyncIsReadAtOnce()
        {
            Connect();
            rotator.Sync( 45 );
            // The synced angle is read exactly, at once, rather than after the 500 ms latency.
            Assert.Equal( 45, rotator.Position );
        }

        [Fact]
        public void Reverses()
        {
            Connect();
            Assert.True( rotator.CanReverse );
            rotator.Reverse = true;
            Assert.True( rotator.Reverse );
            rotator.Reverse = false;
            Assert.False( rotator.Reverse );
        }

        [Fact]
        public void EveryDeviceMemberNeedsAConnection()
        {
            Assert.Throws<NotConnectedException>( () => rotator.CommandString( "BGdl", false ) );
            Assert.Throws<NotConnectedException>( () => rotator.CanReverse );
            Assert.Throws<NotConnectedException>( () => rotator.IsMoving );
            Assert.Throws<NotConnectedException>( () => rotator.MechanicalPosition );
            Assert.Throws<NotConnectedException>( () => rotator.Position );
            Assert.Throws<NotConnectedException>( () => rotator.Reverse );
            Assert.Throws<NotConnectedException>( () => rotator.Reverse = true );
            Assert.Throws<NotConnectedException>( () => rotator.TargetPosition );
            Assert.Throws<NotConnectedException>( () => rotator.Halt() );
            Assert.Throws<NotConnectedException>( () => rotator.Move( 1 ) );
            Assert.Throws<NotConnectedException>( () => rotator.MoveAbsolute( 1 ) );
            Assert.Throws<NotConnectedException>( () => rotator.MoveMechanical( 1 ) );
            Assert.Throws<NotConnectedException>( () => rotator.Sync( 1 ) );
        }

        [Fact]
        public void RefusesValuesOutOfRange()
        {
            Connect();
            // Move accepts offsets up to ±360, and 360.5 in either direction is refused.
            Assert.Throws<InvalidValueException>( () => rotator.Move( 360.5f ) );
            Assert.Throws<InvalidValueException>( () => rotator.Move( -360.5f ) );
            // MoveAbsolute, MoveMechanical and Sync refuse angles below 0 and above 360.
            Assert.Throws<InvalidValueException>( () => rotator.MoveAbsolute( -0.5f ) );
            Assert.Throws<InvalidValueException>( () => rotator.MoveAbsolute( 360.5f ) );
            Assert.Throws<InvalidValueException>( () => rotator.MoveMechanical( 360.5f ) );
            Assert.Throws<InvalidValueException>( () => rotator.Sync( -0.5f ) );
            Assert.Equal( 0, server.TargetSteps );
        }

        [Fact]
        public void RefusesToTurnWhileTheMotorIsDisabled()
        {
            server.MotorEnabled = false;
            Connect();
            // 400 is out of range for Move, yet InvalidOperationException comes, so the motor
            // check is made before the range check.
            Assert.Throws<ASCOM.InvalidOperationException>( () => rotator.Move( 400 ) );
            Assert.Throws<ASCOM.InvalidOperationException>( () => rotator.MoveAbsolute( 10 ) );
            Assert.Throws<ASCOM.InvalidOperationException>( () => rotator.MoveMechanical( 10 ) );
        }

        [Fact]
        public void RefusesAnOldServerAndStaysDisconnected()
        {
            server.InterfaceVersion = 999999;
            Assert.Throws<DriverException>( () => rotator.Connected = true );
            Assert.False( rotator.Connected );

            // A failed connect leaves nothing behind, so the next attempt against a current
            // version succeeds.
            server.InterfaceVersion = 1000000;
            rotator.Connected = true;
            Assert.True( rotator.Connected );
        }

        [Fact]
        public void MoveWrapsPast360AndBelow0()
        {
            Connect();
            rotator.Sync( 350 );
            // 350 + 20 = 370, which wraps to 10 degrees, or 100 steps.
            rotator.Move( 20 );
            Assert.Equal( 100, server.TargetSteps );
            rotator.Sync( 10 );
            // 10 − 20 = −10, which wraps to 350 degrees, or 3500 steps.
            rotator.Move( -20 );
            Assert.Equal( 3500, server.TargetSteps );
        }

        [Fact]
        public void MoveAbsoluteRoundsToStepsAndAFullTurnIsStep0()
        {
            Connect();
            rotator.MoveAbsolute( 12.36f );
            // 12.36 degrees is 123.6 steps, which rounds up to 124 rather than truncating to 123.
            Assert.Equal( 124, server.TargetSteps );
            rotator.MoveAbsolute( 359.99f );
            // 3599.9 steps rounds to 3600, a full turn, which is sent as step 0.
            Assert.Equal( 0, server.TargetSteps );
        }

        [Fact]
        public void IsMovingStaysTrueForTheLatencyAfterTheTurnEnds()
        {
            Connect();
            // 20 degrees is 200 steps, about 2 s of turning.
            rotator.MoveAbsolute( 20 );
            Thread.Sleep( 700 );
            // At 700 ms the turn is only about a third done.
            Assert.True( rotator.IsMoving );
            // The loop waits, for at most 5 s, until the read angle reaches the target.
            for( int i = 0; i < 100 && rotator.Position < 20; i++ )
            {
                Thread.Sleep( 50 );
            }
            Assert.True( rotator.IsMoving );        // the first poll that sees the stop
            Assert.True( rotator.IsMoving );        // held by the latch
            // 600 ms is longer than the 500 ms latency that Connect set.
            Thread.Sleep( 600 );
            Assert.False( rotator.IsMoving );
        }

        [Fact]
        public void SyncHoldsItsAngleForTheLatencyThenReadsTheRoundedStep()
        {
            Connect();
            rotator.Sync( 12.34f );
            Assert.Equal( 12.34f, rotator.Position );
            Thread.Sleep( 600 );
            // 12.34 degrees is 123.4 steps, which rounds to 123 and reads back as 12.3.
            Assert.Equal( 12.3, rotator.Position, 3 );

            rotator.Sync( 359.99f );
            Thread.Sleep( 600 );
            // 359.99 degrees is 3599.9 steps, which rounds to 3600, step 0, and reads back as 0.
            Assert.Equal( 0, rotator.Position );
        }

        [Fact]
        public void LatencyAcceptsOnly500To4999()
        {
            Connect();
            // 499 and 5000 are out of range, and abc is not a number. None of them throws, and
            // each leaves 500 in place.
            rotator.CommandString( "BSdl499", false );
            rotator.CommandString( "BSdl5000", false );
            rotator.CommandString( "BSdlabc", false );
            Assert.Equal( "500", rotator.CommandString( "BGdl", false ) );
            rotator.CommandString( "BSdl4999", false );
            Assert.Equal( "4999", rotator.CommandString( "BGdl", false ) );
        }

        [Fact]
        public void MaestroErrorsBecomeDriverExceptions()
        {
            Connect();
            DriverException nack = Assert.Throws<DriverException>( () => rotator.CommandString( "XYZ", false ) );
            Assert.Contains( "Unknown command XYZ", nack.Message );
            // Too long to send: the driver's own DriverException passes the handler unwrapped.
            DriverException tooLong = Assert.Throws<DriverException>( () => rotator.CommandString( new string( 'Z', 50 ), false ) );
            // 50 characters is one byte over the 49 that SendATCL_Command's message names.
            Assert.Null( tooLong.InnerException );
        }
    }
}
