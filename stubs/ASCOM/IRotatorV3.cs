// Stand-in for the ASCOM Platform's Rotator interface, version 3: the members the driver implements.
using System.Collections;

namespace ASCOM.DeviceInterface
{
    /// <summary>
    /// This stub has no Guid or ComVisible attribute, unlike the ASCOM Platform's COM-visible
    /// interface.
    /// </summary>
    public interface IRotatorV3
    {
        bool Connected { get; set; }
        string Description { get; }
        string DriverInfo { get; }
        string DriverVersion { get; }
        short InterfaceVersion { get; }
        string Name { get; }
        ArrayList SupportedActions { get; }
        bool CanReverse { get; }
        bool IsMoving { get; }
        float MechanicalPosition { get; }
        float Position { get; }
        bool Reverse { get; set; }
        float StepSize { get; }
        float TargetPosition { get; }

        void Dispose();
        void SetupDialog();
        string Action( string actionName, string actionParameters );
        void CommandBlind( string command, bool raw );
        bool CommandBool( string command, bool raw );
        string CommandString( string command, bool raw );
        void Halt();
        void Move( float offset );
        void MoveAbsolute( float position );
        void MoveMechanical( float position );
        void Sync( float position );
    }
}
